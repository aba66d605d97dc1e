/*
 * Runs a Revit command that checks plan access, gathers the model's levels sorted by elevation and
 * opens a modeless cart window. The window gets a request handler and an external event, so its
 * later actions can run back inside Revit's API context.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.FrontEnd.CriarCarrinhoFE;

namespace ComprasDoMeuJeito
{
    public enum AcaoCarrinho { Nenhuma = 0, GerarRelatorios = 1, Isolar3D = 2 }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class OrcarPorPavimento : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // --- VERIFICACAO DE ACESSO ---

            if (!AcessoManager.EhPlanoDev())
            {
                new TaskDialog("ArtemisX")
                {
                    TitleAutoPrefix = false,
                    MainContent = "Para utilizar as funções deste add-in, por favor atualize a versão do plugin em https://plugin-update.example"
                }.Show();
                // When the access check fails, the command cancels before it reads the document.
                return Result.Cancelled;
            }

            // --- COLETA DE DADOS ---
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Levels sorted ascending by elevation, so the window receives floors from lowest to
            // highest.
            List<Level> niveis = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();

            // With no levels there is nothing to list, so the window is never opened.
            if (niveis.Count == 0)
            {
                TaskDialog.Show("ArtemisX", "Nenhum nivel encontrado no modelo.");
                return Result.Cancelled;
            }

            // Handler e evento para ações da janela
            ArtemisRequestHandler handler = new ArtemisRequestHandler();
            // The external event is created here while the command still has API context.
            ExternalEvent externalEvent = ExternalEvent.Create(handler);

            // Abre a tela de criar carrinho (janela)
            MainWindowCC window = new MainWindowCC(doc, uidoc, niveis, handler, externalEvent, commandData.Application);
            // Show is non-blocking, so the window stays open after the command returns Succeeded.
            window.Show();

            return Result.Succeeded;
        }
    }
}
