/*
 * Adds a "Produtividade e Segurança" panel to the given Ribbon tab, reusing a panel of that name
 * if one exists. It fills the panel with four stacks of three small buttons and one large
 * Colorizar button. Each button loads its command by path from Artemis.Produtividade.dll in the
 * same folder as this assembly, with the class name prefixed by ProdutividadeArtemis. Each created
 * item is passed to AcessoManager.Registrar with a botao_* key, which enables it only when the
 * session plan releases that key.
 */
using System;
using System.IO;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Artemis.Acesso;

namespace Artemis.Produtividade
{
    /// <summary>
    /// Registra o painel "Produtividade e Segurança" no Ribbon. Os comandos ficam em
    /// Artemis.Produtividade.dll, apontada só pelo caminho (como no ClashesModule).
    /// </summary>
    public class ProdutividadeModule
    {
        public void RegistrarRibbon(UIControlledApplication app, string tab, string dll,
                                     bool isDark, Func<bool, string, ImageSource> img)
        {
            // Looking the panel up first means a second registration under the same tab adds to
            // the existing panel instead of creating a twin.
            var panel = _GetOrCreate(app, tab, "Produtividade e Segurança");
            string coreDll = typeof(ProdutividadeModule).Assembly.Location;
            // The commands DLL is resolved from this assembly's folder, so if this assembly loads
            // from folder X, every button points to X\Artemis.Produtividade.dll.
            string prodDll = Path.Combine(Path.GetDirectoryName(coreDll), "Artemis.Produtividade.dll");

            // The full class name is built from the short one, e.g. "VersoesCommand" becomes
            // "ProdutividadeArtemis.VersoesCommand"; the 16-pixel icon comes from img, chosen by
            // the theme flag and icon name.
            PushButtonData Botao(string id, string texto, string comando, string dica, string icone) =>
                new PushButtonData(id, texto, prodDll, "ProdutividadeArtemis." + comando)
                {
                    ToolTip = dica,
                    Image = img(isDark, icone)
                };

            // AddStackedItems returns the created items in argument order, so indices 0 to 2 must
            // match the keys registered below; reordering buttons without reordering keys would
            // gate a button by the wrong plan resource.
            var linha1 = panel.AddStackedItems(
                Botao("cmdVersoes", "Versões", "VersoesCommand", "Salve e consulte versões do modelo.", "VersoesIcon16"),
                Botao("cmdVarreduraFinal", "Varredura Final", "VarreduraFinalCommand", "Verifica o modelo antes da entrega.", "VarreduraFinalIcon16"),
                Botao("cmdBuscarSubstituir", "Buscar/Substituir", "BuscarSubstituirCommand", "Busca elementos por condições de parâmetros e substitui valores.", "BuscarSubstituirIcon16"));
            // Registrar sets Enabled at once from the current session, and AcessoManager.Atualizar
            // reapplies it whenever the session changes.
            AcessoManager.Registrar(linha1[0], "botao_versoes");
            AcessoManager.Registrar(linha1[1], "botao_varredura_final");
            AcessoManager.Registrar(linha1[2], "botao_buscar_substituir");

            var linha2 = panel.AddStackedItems(
                Botao("cmdLuvas", "Luvas", "LuvasCommand", "Insere luvas nos tubos.", "LuvasIcon16"),
                Botao("cmdTransicoes", "Transições", "TransicoesCommand", "Troca as conexões entre materiais diferentes por um adaptador de transição.", "TransicoesIcon16"),
                Botao("cmdCorrigirInclinacao", "Corrigir Inclinação", "CorrigirInclinacaoCommand", "Corrige a inclinação dos tubos.", "CorrigirInclinacaoIcon16"));
            AcessoManager.Registrar(linha2[0], "botao_luvas");
            AcessoManager.Registrar(linha2[1], "botao_transicoes");
            AcessoManager.Registrar(linha2[2], "botao_corrigir_inclinacao");

            var linha3 = panel.AddStackedItems(
                Botao("cmdBuchaLatao", "Bucha Latão", "BuchaLatraoCommand", "Insere buchas de latão nos pontos de consumo.", "BuchaLatraoIcon16"),
                Botao("cmdRenomear", "Renomear", "RenomearCommand", "Renomeia vistas, pranchas e detalhes em lote a partir de um modelo.", "RenomearIcon16"),
                Botao("cmdCorrigirInexistentes", "Corrigir Inexistentes", "CorrigirInexistentesCommand", "Encontra e corrige referências inexistentes no modelo.", "CorrigirInexistentesIcon16"));
            AcessoManager.Registrar(linha3[0], "botao_bucha_latao");
            AcessoManager.Registrar(linha3[1], "botao_renomear");
            AcessoManager.Registrar(linha3[2], "botao_corrigir_inexistentes");

            var linha4 = panel.AddStackedItems(
                Botao("cmdModoProtecao", "Modo Proteção", "ModoProtecaoCommand", "Salva cópias de segurança do modelo enquanto você trabalha.", "ModoProtecaoIcon16"),
                Botao("cmdBiblioteca", "Biblioteca", "BibliotecaCommand", "Abre a biblioteca de famílias do Artemis.", "BibliotecaIcon16"),
                Botao("cmdTracejarTubos", "Tracejar Tubos", "TracejarTubosCommand", "Aplica o tracejado dos tubos na vista.", "TracejarTubosIcon16"));
            AcessoManager.Registrar(linha4[0], "botao_modo_protecao");
            AcessoManager.Registrar(linha4[1], "botao_biblioteca");
            AcessoManager.Registrar(linha4[2], "botao_tracejar_tubos");

            // Colorizar is added on its own, not stacked, so it is shown large and needs the
            // 32-pixel LargeImage besides the small one.
            var colorizar = Botao("cmdColorizar", "Colorizar", "ColorizarCommand", "Colore os tubos por sistema nos templates de vista.", "ColorizarIcon16");
            colorizar.LargeImage = img(isDark, "ColorizarIcon32");
            // AddItem returns the RibbonItem that must be registered; the PushButtonData alone
            // cannot be enabled or disabled.
            AcessoManager.Registrar(panel.AddItem(colorizar), "botao_colorizar");
        }

        /// <summary>
        /// Matches the panel name exactly and creates a new panel only when no panel of the tab has
        /// that name.
        /// </summary>
        private static RibbonPanel _GetOrCreate(UIControlledApplication app, string tab, string name)
        {
            foreach (var p in app.GetRibbonPanels(tab))
                if (p.Name == name) return p;
            return app.CreateRibbonPanel(tab, name);
        }
    }
}
