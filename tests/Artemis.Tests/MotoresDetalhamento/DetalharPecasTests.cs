/*
 * Exercises the plumbing fixture detailing command. A fixture that matches a CondicaoPeca stored
 * in the preferences gets that condition's tag family and type; a fixture that matches none gets
 * the default family. The condition is serialised into the peca_condicao line, then the document,
 * view, tag families and fixtures are built, and the command runs once. The second test gives the
 * default tag type an off-centre box and checks two things: the placed box stays clear of the
 * fixture, and the leader elbow sits at the box's mid-height.
 */
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Familias.TagPeca;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static Artemis.Tests.MotoresDetalhamento.ModeloDetalhamento;

namespace Artemis.Tests.MotoresDetalhamento
{
    [Collection("Preferencias")]
    public class DetalharPecasTests
    {
        [Fact]
        public void Pecas_da_vista_sao_etiquetadas_com_a_tag_da_condicao_que_casa()
        {
            // The rule looks for "ralo" in the family name, but the fixture family is "Ralo
            // Sifonado" with a capital R. The test still expects it to match.
            var ralo = new CondicaoPeca { Nome = "Ralos", TagFamiliaNome = "Tag Ralo", TagTipoNome = "Ralo",
                Regras = { new RegraPeca { Parametro = "Nome da familia", Operador = "contem", Valor = "ralo" } } };
            PrepararPreferencias("peca_condicao=" + ralo.Serializar());
            BatchMetrics.Reiniciar();
            var doc = new Document();
            var vista = Planta(doc);
            // No condition points at this family, yet the bacia, which matches no rule, is
            // expected to get its only type.
            var padrao = FamiliaTag(doc, BuiltInCategory.OST_PlumbingFixtureTags, "BeltanoBIM_Descrição - Peças", "BeltanoBIM_Descrição");
            var tagRalo = FamiliaTag(doc, BuiltInCategory.OST_PlumbingFixtureTags, "Tag Ralo", "Ralo");
            var bacia = Instancia(doc, BuiltInCategory.OST_PlumbingFixtures, "Bacia Sanitária", "Caixa acoplada", P(0, 0, 0));
            // meiaLargura 0.2 gives the ralo a 0.4 ft box, 6 ft from the bacia.
            var sifonado = Instancia(doc, BuiltInCategory.OST_PlumbingFixtures, "Ralo Sifonado", "100mm", P(6, 0, 0), 0.2);

            string msg = "";
            var r = new DetalharPecasHidrossanitarias.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet());

            Assert.Equal(Result.Succeeded, r);
            var tags = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            Assert.Equal(2, tags.Count);
            IndependentTag TagDe(Element el) => tags.Single(t => t.GetTaggedLocalElementIds().Contains(el.Id));
            Assert.Equal(padrao.GetFamilySymbolIds().Single(), TagDe(bacia).GetTypeId());
            Assert.Equal(tagRalo.GetFamilySymbolIds().Single(), TagDe(sifonado).GetTypeId());
            // Both tags count under the "Peças" key, whichever family they came from.
            Assert.Equal(2, BatchMetrics.SnapshotTags()["Peças"]);
            // After the run, the processed fixture is expected to carry a "Descricao 1 - Artemis"
            // parameter.
            Assert.NotNull(bacia.LookupParameter("Descricao 1 - Artemis"));
        }

        [Fact]
        public void Tag_com_a_cabeca_fora_do_centro_da_caixa_fica_no_lugar_planejado_sem_cobrir_a_peca()
        {
            // With no lines the preferences file is written empty, so no peça condition is
            // configured.
            PrepararPreferencias();
            var doc = new Document();
            var vista = Planta(doc);
            // Cabeça no canto de cima à direita da caixa (20 x 5 mm do papel).
            var familia = FamiliaTag(doc, BuiltInCategory.OST_PlumbingFixtureTags, "BeltanoBIM_Descrição - Peças", "BeltanoBIM_Descrição");
            // The box max is at the head (0, 0) and the min is 20 x 5 mm down-left of it. A
            // placement that assumed the box is centred on the head would be off by half a box on
            // each axis.
            doc.GetElement(familia.GetFamilySymbolIds().Single()).CaixaEnvolvente =
                new BoundingBoxXYZ { Min = P(-20 * MM, -5 * MM, 0), Max = P(0, 0, 0) };
            var bacia = Instancia(doc, BuiltInCategory.OST_PlumbingFixtures, "Bacia Sanitária", "Caixa acoplada", P(0, 0, 0));

            string msg = "";
            Assert.Equal(Result.Succeeded, new DetalharPecasHidrossanitarias.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet()));

            var tag = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().Single();
            var caixa = tag.get_BoundingBox(vista);
            var caixaBacia = bacia.get_BoundingBox(vista);
            // Strict comparisons: touching edges do not count as crossing.
            bool cruza = caixa.Min.X < caixaBacia.Max.X && caixa.Max.X > caixaBacia.Min.X && caixa.Min.Y < caixaBacia.Max.Y && caixa.Max.Y > caixaBacia.Min.Y;
            Assert.False(cruza);
            // A chamada dobra na altura do centro da caixa.
            Assert.True(System.Math.Abs(tag.GetLeaderElbow(new Reference(bacia)).Y - (caixa.Min.Y + caixa.Max.Y) / 2) < 1 * MM);
        }
    }
}
