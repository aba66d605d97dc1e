/*
 * Adds the sizing tools to a Revit ribbon tab. RegistrarRibbon finds or creates one panel, then
 * adds a large water-supply button, two stacks of three small buttons and a final large button,
 * each pointing to a command class by its full name. Every resulting ribbon item is passed to
 * AcessoManager.Registrar with its own key string. Icons come from the caller's img callback,
 * which receives the dark-theme flag and an icon name.
 */
using Autodesk.Revit.UI;
using Artemis.Acesso;
using DimensionamentoArtemis;
using System;
using System.Windows.Media;

namespace Artemis.Dimensionamento
{
    public class DimensionamentoModule
    {
        // Chamado pelo painel do hub via reflexão: RegistrarRibbon(app, tab, dll, isDark, fnImg)
        public void RegistrarRibbon(UIControlledApplication app, string tab, string dll, bool isDark, Func<bool, string, ImageSource> img)
        {
            // Reusa o painel visível do hub (Ralnebex / Sol) para não criar um grupo separado com
            // mesmo nome em duas abas — o WPF achata os itens de tema in-place e o painel
            // aninhado viraria "Hidráulica > Hidráulica".
            RibbonPanel panel = _GetOrCreate(app, tab, "Dimensionamento");
            // Every button loads its command class from this module's own assembly file, so each
            // class name given below must be found in that file.
            string asm = typeof(DimensionamentoModule).Assembly.Location;

            // Dimensionamento de água fria
            PushButtonData b1 = new PushButtonData(
                "cmdDimensionamento", "  Hidráulica  \n ", asm,
                "DimensionamentoHidraulico_FrontEnd.DimensionamentoHidraulico_FrontEnd");
            b1.ToolTip = "Realize o dimensionamento hidráulico (agua fria) do projeto.";
            b1.Image = img(isDark, "DimensionamentoIcon16");
            // Only this button and the last one set LargeImage, since they are added singly with
            // AddItem; the stacked buttons get only the small image.
            b1.LargeImage = img(isDark, "DimensionamentoIcon32");
            // AddItem returns the created ribbon item, and that item, not the PushButtonData, is
            // what gets registered under the key.
            AcessoManager.Registrar(panel.AddItem(b1), "botao_hidraulica");

            // Res (3) — empilhados depois de Dimensionamento no mesmo painel.
            PushButtonData b2 = new PushButtonData(
                "cmdEsgoto", "Esgoto", asm, "DimensionamentoArtemis.EsgotoCommand");
            b2.ToolTip = "Dimensionamento de esgoto sanitario — UHC por aparelho (NBR 8160).";
            b2.Image = img(isDark, "EsgotoIcon16");

            PushButtonData b3 = new PushButtonData(
                "cmdPluvial", "Pluvial", asm, "DimensionamentoArtemis.PluvialCommand");
            b3.ToolTip = "Calcula a intensidade pluviometrica conforme NBR 10844 — IDF por cidade.";
            b3.Image = img(isDark, "PluvialIcon16");

            PushButtonData b4 = new PushButtonData(
                "cmdPiscina", "Piscina", asm, "DimensionamentoArtemis.PiscinaCommand");
            b4.ToolTip = "Dimensionamento de piscina — volume, vazao de recirculacao (NBR 10339), filtragem, bomba e aquecimento.";
            b4.Image = img(isDark, "PiscinaIcon16");

            // With three arguments, AddStackedItems returns the items in argument order, so
            // indices 0, 1 and 2 are b2, b3 and b4. Reordering the arguments without updating the
            // keys below would attach the wrong key to a button.
            var resItems = panel.AddStackedItems(b2, b3, b4);
            AcessoManager.Registrar(resItems[0], "botao_esgoto");
            AcessoManager.Registrar(resItems[1], "botao_pluvial");
            AcessoManager.Registrar(resItems[2], "botao_piscina");

            // Linha extra: Água Quente | Mem. Descritivo | Mem. Cálc.
            PushButtonData b5 = new PushButtonData(
                "cmdAguaQuente", "Água Quente", asm, "DimensionamentoArtemis.AguaQuenteCommand");
            b5.ToolTip = "Dimensionamento de agua quente — boiler, trocador, vaso de expansao (NBR 7198).";
            b5.Image = img(isDark, "AguaQuenteIcon16");

            PushButtonData b6 = new PushButtonData(
                "cmdMemorialDescritivo", "Mem. Desc.", asm, "DimensionamentoArtemis.MemorialDescritivoCommand");
            b6.ToolTip = "Gera o memorial descritivo (RTF/Word) descrevendo sistemas e metodos.";
            b6.Image = img(isDark, "MemorialDescritivoIcon16");

            PushButtonData b7 = new PushButtonData(
                "cmdMemorialCalculo", "Mem. Cálc.", asm, "DimensionamentoArtemis.MemorialCalculoCommand");
            b7.ToolTip = "Gera o memorial de calculo (RTF/Word) com reservatorio, consumo, metodo e tabelas.";
            b7.Image = img(isDark, "MemorialCalculoIcon16");

            // Second stack, placed after the first in the panel. The same index-to-argument
            // matching applies: 0 is b5, 1 is b6 and 2 is b7.
            var extraItems = panel.AddStackedItems(b5, b6, b7);
            AcessoManager.Registrar(extraItems[0], "botao_agua_quente");
            AcessoManager.Registrar(extraItems[1], "botao_mem_descritivo");
            AcessoManager.Registrar(extraItems[2], "botao_mem_calculo");

            // Equivalencia pluvial (D^8/3) — botao proprio depois das pilhas.
            PushButtonData b8 = new PushButtonData(
                "cmdEquivalencia", "Equivalência", asm, "DimensionamentoArtemis.EquivalenciaCommand");
            b8.ToolTip = "Equivalencia entre descidas pluviais — quantos tubos de um DN equivalem a outro (Manning, D^8/3).";
            b8.Image = img(isDark, "EquivalenciaIcon16");
            b8.LargeImage = img(isDark, "EquivalenciaIcon32");
            // Added after both stacks, so it appears as the last item in the panel.
            AcessoManager.Registrar(panel.AddItem(b8), "botao_equivalencia");
        }

        /// <summary>
        /// Returns the first panel on the tab whose name matches exactly. A new panel is created
        /// only when none matches, so repeated registration on the same tab reuses the existing
        /// panel instead of adding a second one with the same name.
        /// </summary>
        private static RibbonPanel _GetOrCreate(UIControlledApplication app, string tab, string name)
        {
            foreach (RibbonPanel p in app.GetRibbonPanels(tab))
                if (p.Name == name) return p;
            return app.CreateRibbonPanel(tab, name);
        }
    }
}
