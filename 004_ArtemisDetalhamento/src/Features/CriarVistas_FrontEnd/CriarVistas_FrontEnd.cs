using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.Acesso;
using Artemis.FrontEnd.CriarVistas;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CriarVistas_FrontEnd
{
    /// <summary>
    /// Botão "Criar Vistas": abre a MainWindowCV; quando ela pede a criação (Configurar → Prosseguir),
    /// cria as vistas e a reabre na seção Detalhamento com as vistas criadas e o estado dos pavimentos;
    /// "Cancelar" ali desfaz as vistas criadas; "Criar Vistas e Detalhar" detalha as vistas escolhidas
    /// com a configuração da execução, como o Detalhar Vistas.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CriarVistas_FrontEnd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AcessoManager.EhPlanoDev())
            {
                new TaskDialog("ArtemisX")
                {
                    TitleAutoPrefix = false,
                    MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin.example"
                }.Show();
                return Result.Cancelled;
            }
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            var document = uidoc.Document;

            var criadas = new List<ElementId>();
            var janela = new MainWindowCV(document, uidoc);
            janela.ShowDialog();

            // Cada "Prosseguir" na Configuração fecha a janela pedindo as vistas; reabre no Detalhamento.
            while (janela.PedirCriacaoVistas)
            {
                janela._CriarVistasNoRevit();
                criadas.AddRange(janela.VistasJaCriadas.Where(id => !criadas.Contains(id)));
                janela = new MainWindowCV(document, uidoc, criadas, janela.SecaoInicial ?? "Detalhamento",
                    janela.Areas, janela.HidChecks, janela.SanChecks, janela.SubHidChecks, janela.SubSanChecks,
                    janela.DetHidChecks, janela.DetSanChecks, janela.EstadosPorNivel);
                janela.ShowDialog();
            }

            if (janela.CancelarVistas)
                return CancelarVistas(document, criadas);

            if (!janela.PedirDetalhamento)
                return Result.Succeeded;

            List<ElementId> vistas = janela.VistasSelecionadasParaDetalhar;
            if (vistas == null || vistas.Count == 0) return Result.Succeeded;

            bool configAplicada = false;
            try
            {
                if (janela.ConfigTemporaria != null)
                {
                    janela.ConfigTemporaria.AplicarTemporariamente();
                    configAplicada = true;
                }

                // Modelos de vista que a configuração importada nomeia, trazidos do .rvt que veio com ela.
                if (!string.IsNullOrEmpty(janela.RvtSidecarImportado) && System.IO.File.Exists(janela.RvtSidecarImportado))
                {
                    try
                    {
                        Artemis.FrontEnd.Familias.Actions.ImportarTemplatesAction.Execute(document, janela.RvtSidecarImportado, new[]
                        {
                            ArtemisConfig.TemplateHidPrancha, ArtemisConfig.TemplateEsgPrancha, ArtemisConfig.TemplateHidCorte,
                            ArtemisConfig.TemplateEsgCorte, ArtemisConfig.TemplateHid3D, ArtemisConfig.TemplateEsg3D
                        });
                    }
                    catch (Exception) { /* best-effort, como no Detalhar Vistas */ }
                }

                return new DetalharVistas.Detalhamento { VistasParaDetalhar = vistas }.Execute(commandData, ref message, elements);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("ArtemisX - Criar Vistas", "Erro ao detalhar: " + ex.Message);
                return Result.Failed;
            }
            finally
            {
                if (configAplicada)
                {
                    try { janela.ConfigTemporaria.Restaurar(); } catch { }
                }
                janela.LimparTmpImportado();
            }
        }

        /// <summary>"Cancelar" no Detalhamento: apaga as vistas que este comando criou (as dependentes vão junto no Revit).</summary>
        internal static Result CancelarVistas(Document document, List<ElementId> criadas)
        {
            var existentes = criadas.Where(id => document.GetElement(id) != null).ToList();
            if (existentes.Count == 0) return Result.Cancelled;
            using (var t = new Transaction(document, "ArtemisX — Cancelar Vistas"))
            {
                t.Start();
                document.Delete(existentes);
                t.Commit();
            }
            return Result.Cancelled;
        }
    }
}
