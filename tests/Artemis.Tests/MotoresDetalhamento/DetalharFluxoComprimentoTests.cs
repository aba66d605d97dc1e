/*
 * Checks the flow-direction and pipe-length detailing commands on a plan view. Each test writes
 * the family and type preferences, resets BatchMetrics, builds pipes of one piping system and runs
 * the same command twice. The second run must add nothing: the view-owned IndependentTag count and
 * the BatchMetrics totals must still equal one tag per expected pipe. The tests also read back the
 * chosen tag type and position to check placement.
 */
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static Artemis.Tests.MotoresDetalhamento.ModeloDetalhamento;

namespace Artemis.Tests.MotoresDetalhamento
{
    [Collection("Preferencias")]
    public class DetalharFluxoComprimentoTests
    {
        [Fact]
        public void Sentido_de_fluxo_pela_direcao_do_tubo_e_so_nos_tubos_horizontais_sem_tag()
        {
            // fluxo_tipos holds two type names separated by '|'. The family below creates its
            // types in the same order, and the test reads them back by index from
            // GetFamilySymbolIds.
            PrepararPreferencias("fluxo_familia=Seta Fluxo", "fluxo_tipos=Direita|Esquerda");
            // BatchMetrics is reset through a static call so counts from earlier runs do not leak
            // into the totals asserted below.
            BatchMetrics.Reiniciar();
            var doc = new Document();
            var vista = Planta(doc);
            var seta = FamiliaTag(doc, BuiltInCategory.OST_PipeTags, "Seta Fluxo", "Direita", "Esquerda");
            var sis = Sistema(doc, "Esgoto");
            var tipo = TipoTubo(doc, "PVC");
            // paraDireita runs +X from 0 to 10 ft and paraEsquerda runs -X along y = 5. vertical
            // changes only Z, and curto is 0.5 ft long. Only the first two are expected to get a
            // tag.
            var paraDireita = Tubo(doc, sis, tipo, P(0, 0, 0), P(10, 0, 0));
            var paraEsquerda = Tubo(doc, sis, tipo, P(10, 5, 0), P(0, 5, 0));
            var vertical = Tubo(doc, sis, tipo, P(3, 3, 0), P(3, 3, 10));
            var curto = Tubo(doc, sis, tipo, P(20, 0, 0), P(20.5, 0, 0));

            string msg = "";
            var cmd = new DetalharSentidoDeFluxo.Detalhamento();
            Assert.Equal(Result.Succeeded, cmd.Execute(Comando(doc, vista), ref msg, new ElementSet()));
            // A second run on the same document must not tag a pipe that already has a tag.
            Assert.Equal(Result.Succeeded, cmd.Execute(Comando(doc, vista), ref msg, new ElementSet()));

            var tags = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            Assert.Equal(2, tags.Count);
            var tipos = seta.GetFamilySymbolIds().ToList();
            IndependentTag TagDe(Element el) => tags.Single(t => t.GetTaggedLocalElementIds().Contains(el.Id));
            Assert.Equal(tipos[0], TagDe(paraDireita).GetTypeId());
            Assert.Equal(tipos[1], TagDe(paraEsquerda).GetTypeId());
            // The head sits at the midpoint of paraDireita: (0 + 10) / 2 = 5 on X and 0 on Y.
            Assert.True(TagDe(paraDireita).TagHeadPosition.IsAlmostEqualTo(P(5, 0, 0), 1e-9));
            // Two runs still give a total of 2, so the skipped second pass adds nothing to the
            // metrics.
            Assert.Equal(2, BatchMetrics.TotalTags());
        }

        [Fact]
        public void Comprimento_de_tubo_etiqueta_cada_tubo_horizontal_uma_vez()
        {
            PrepararPreferencias("comprimento_familia=Comprimento", "comprimento_tipos=Padrão");
            BatchMetrics.Reiniciar();
            var doc = new Document();
            var vista = Planta(doc);
            // The type box is 20 x 4 mm on paper, so half its height is 2 mm.
            FamiliaTag(doc, BuiltInCategory.OST_PipeTags, "Comprimento", 20, 4, "Padrão");
            var sis = Sistema(doc, "Água Fria");
            var tipo = TipoTubo(doc, "PVC");
            // a lies along X and b along Y, both in the plan; vertical rises in Z and must stay
            // untagged.
            var a = Tubo(doc, sis, tipo, P(0, 0, 0), P(10, 0, 0));
            var b = Tubo(doc, sis, tipo, P(0, 3, 0), P(0, 13, 0));
            var vertical = Tubo(doc, sis, tipo, P(3, 3, 0), P(3, 3, 10));

            string msg = "";
            var cmd = new DetalharComprimentoDeTubo.Detalhamento();
            Assert.Equal(Result.Succeeded, cmd.Execute(Comando(doc, vista), ref msg, new ElementSet()));
            Assert.Equal(Result.Succeeded, cmd.Execute(Comando(doc, vista), ref msg, new ElementSet()));

            var tags = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            Assert.Equal(new[] { a.Id, b.Id }, tags.SelectMany(t => t.GetTaggedLocalElementIds()).OrderBy(i => i.Value));
            // The metric is keyed by the string "Comprimento" and counts 2 after both runs.
            Assert.Equal(2, BatchMetrics.SnapshotTags()["Comprimento"]);
            // Encostada acima do meio do tubo: raio (50 mm) + meia altura da tag (2 mm x 1:50).
            var caixa = tags.Single(t => t.GetTaggedLocalElementIds().Contains(a.Id)).get_BoundingBox(vista);
            // Worked value: the default 100 mm diameter gives a 50 mm radius, and 2 mm x 50 = 100
            // mm, so the box centre is 150 mm above y = 0. On X the centre is at 5 ft, the middle
            // of 0..10.
            Assert.True(((caixa.Min + caixa.Max) / 2).IsAlmostEqualTo(P(5, 150 * MM, 0), 1e-6));
        }
    }
}
