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
            var ralo = new CondicaoPeca { Nome = "Ralos", TagFamiliaNome = "Tag Ralo", TagTipoNome = "Ralo",
                Regras = { new RegraPeca { Parametro = "Nome da familia", Operador = "contem", Valor = "ralo" } } };
            PrepararPreferencias("peca_condicao=" + ralo.Serializar());
            BatchMetrics.Reiniciar();
            var doc = new Document();
            var vista = Planta(doc);
            var padrao = FamiliaTag(doc, BuiltInCategory.OST_PlumbingFixtureTags, "BeltanoBIM_Descrição - Peças", "BeltanoBIM_Descrição");
            var tagRalo = FamiliaTag(doc, BuiltInCategory.OST_PlumbingFixtureTags, "Tag Ralo", "Ralo");
            var bacia = Instancia(doc, BuiltInCategory.OST_PlumbingFixtures, "Bacia Sanitária", "Caixa acoplada", P(0, 0, 0));
            var sifonado = Instancia(doc, BuiltInCategory.OST_PlumbingFixtures, "Ralo Sifonado", "100mm", P(6, 0, 0), 0.2);

            string msg = "";
            var r = new DetalharPecasHidrossanitarias.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet());

            Assert.Equal(Result.Succeeded, r);
            var tags = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            Assert.Equal(2, tags.Count);
            IndependentTag TagDe(Element el) => tags.Single(t => t.GetTaggedLocalElementIds().Contains(el.Id));
            Assert.Equal(padrao.GetFamilySymbolIds().Single(), TagDe(bacia).GetTypeId());
            Assert.Equal(tagRalo.GetFamilySymbolIds().Single(), TagDe(sifonado).GetTypeId());
            Assert.Equal(2, BatchMetrics.SnapshotTags()["Peças"]);
            Assert.NotNull(bacia.LookupParameter("Descricao 1 - Artemis"));
        }
    }
}
