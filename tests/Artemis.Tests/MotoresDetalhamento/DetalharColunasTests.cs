using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static Artemis.Tests.MotoresDetalhamento.ModeloDetalhamento;

namespace Artemis.Tests.MotoresDetalhamento
{
    [Collection("Preferencias")]
    public class DetalharColunasTests
    {
        [Fact]
        public void Colunas_de_uma_planta_sao_detectadas_e_etiquetadas()
        {
            PrepararPreferencias();
            BatchMetrics.Reiniciar();
            var doc = new Document();
            var vista = Planta(doc);
            FamiliaTag(doc, BuiltInCategory.OST_PipeTags, "Anotacao_Coluna_Norvovio",
                "Coluna - Esgoto - Sobe", "Coluna - Esgoto - Desce");
            var sis = Sistema(doc, "Esgoto Sanitário");
            var tipo = TipoTubo(doc, "PVC Esgoto");
            var c1 = Tubo(doc, sis, tipo, P(0, 0, -1), P(0, 0, 12));
            var c2 = Tubo(doc, sis, tipo, P(0.6, 0.2, -1), P(0.6, 0.2, 12));

            string msg = "";
            var cmd = new DetalharColunas.Detalhamento();
            var r = cmd.Execute(Comando(doc, vista), ref msg, new ElementSet());

            Assert.True(r == Result.Succeeded, msg);
            var tags = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            Assert.Equal(2, cmd.TagsInseridas);
            Assert.Equal(2, tags.Count);
        }
    }
}
