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
            // Fresh preferences and a metrics reset, so the counts and the log read below belong
            // to this run only.
            PrepararPreferencias();
            BatchMetrics.Reiniciar();
            var doc = new Document();
            var vista = Planta(doc);
            FamiliaTag(doc, BuiltInCategory.OST_PipeTags, "Anotacao_Coluna_Norvovio",
                "Coluna - Esgoto - Sobe", "Coluna - Esgoto - Desce", "Coluna - Agua Fria - Sobe", "Coluna - Agua Fria - Desce");
            var tipo = TipoTubo(doc, "PVC");
            // Duas colunas que atravessam a faixa da planta e um tubo horizontal (não é coluna).
            var c1 = Tubo(doc, Sistema(doc, "Esgoto Sanitário"), tipo, P(0, 0, -1), P(0, 0, 12));
            // This column sits 0.6 ft and 0.2 ft from c1, close enough for both to be handled as
            // one group.
            var c2 = Tubo(doc, Sistema(doc, "Água Fria"), tipo, P(0.6, 0.2, -1), P(0.6, 0.2, 12));
            Tubo(doc, Sistema(doc, "Água Fria"), tipo, P(5, 5, 1), P(15, 5, 1));

            string msg = "";
            var cmd = new DetalharColunas.Detalhamento();
            var r = cmd.Execute(Comando(doc, vista), ref msg, new ElementSet());

            Assert.True(r == Result.Succeeded, msg);
            var tags = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            Assert.Equal(2, cmd.TagsInseridas);
            // Ordering by id value makes the check independent of collector order; c1 is created
            // before c2.
            Assert.Equal(new[] { c1.Id, c2.Id }, tags.SelectMany(t => t.GetTaggedLocalElementIds()).OrderBy(i => i.Value));
            // O tipo da tag segue a disciplina do sistema; a cabeça, com chamada, fica fora das colunas.
            string TipoDe(Element c) => doc.GetElement(tags.Single(t => t.GetTaggedLocalElementIds().Contains(c.Id)).GetTypeId()).Name;
            Assert.StartsWith("Coluna - Esgoto - ", TipoDe(c1));
            Assert.StartsWith("Coluna - Agua Fria - ", TipoDe(c2));
            foreach (var t in tags)
                foreach (var c in new[] { P(0, 0, 0), P(0.6, 0.2, 0) })
                    Assert.True(t.HasLeader && new XYZ(t.TagHeadPosition.X, t.TagHeadPosition.Y, 0).DistanceTo(c) > 2 * 50 * MM);
            // Um grupo de duas colunas, nove disposições pontuadas; o log do lote registra as etapas.
            Assert.Equal(9, BatchMetrics.CombinacoesTestadas);
            // The batch log file must exist after the run and contain the end marker of step
            // ET.06.
            Assert.Contains("ET.06 InserirTags -- fim", System.IO.File.ReadAllText(BatchLog.Caminho));

            // De novo na mesma vista: as colunas já etiquetadas ficam como estão.
            Assert.Equal(Result.Succeeded, new DetalharColunas.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet()));
            // The second run must add nothing: the count stays at the two tags from the first run.
            Assert.Equal(2, new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).GetElementCount());
        }
    }
}
