using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Suporte;

namespace Suporte
{
    /// <summary>
    /// Botão Suporte (cmdSuporte): abre a Central de Suporte (início, biblioteca, tour,
    /// FAQ, novidades, progresso e contato), com o conteúdo da pasta Conteudo.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Comando : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            new CentralSuporteWindow().ShowDialog();
            return Result.Succeeded;
        }
    }
}
