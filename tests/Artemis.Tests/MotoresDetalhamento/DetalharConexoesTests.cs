/*
 * Runs the DetalharConexoes command on a plan view of a small model and checks the fitting tags it
 * places. PrepararPreferencias sets the saved options before each run, and the command is executed
 * through Comando like an external command. The first test expects each fitting to get one tag
 * whose box stays off the pipe. The second connects each elbow to a pipe of its own system and
 * expects a per-system family override to decide the tag type.
 */
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static Artemis.Tests.MotoresDetalhamento.ModeloDetalhamento;

namespace Artemis.Tests.MotoresDetalhamento
{
    /// <summary>
    /// Shares the Preferencias collection so no other test changes the saved preferences during a
    /// run.
    /// </summary>
    [Collection("Preferencias")]
    public class DetalharConexoesTests
    {
        [Fact]
        public void Conexoes_sao_etiquetadas_em_volta_sem_cair_sobre_os_tubos()
        {
            PrepararPreferencias("poluicao_conexao=100");
            BatchMetrics.Reiniciar();
            var doc = new Document();
            var vista = Planta(doc);
            FamiliaTag(doc, BuiltInCategory.OST_PipeFittingTags, "ID.CONEXÃO - ARTEMIS", 15, 5, "G");
            var sis = Sistema(doc, "Água Fria");
            var tipo = TipoTubo(doc, "PVC");
            var tubo = Tubo(doc, sis, tipo, P(0, 0, 0), P(10, 0, 0));
            var joelho = Instancia(doc, BuiltInCategory.OST_PipeFitting, "Joelho 90", "50mm", P(10, 0, 0), 0.1);
            var te = Instancia(doc, BuiltInCategory.OST_PipeFitting, "Tê", "50mm", P(0, 0, 0), 0.1);
            // Only the elbow gets a parameter bound to ALL_MODEL_INSTANCE_COMMENTS, yet the te is
            // expected to be tagged too.
            joelho.AdicionarParametro("Comentários", StorageType.String, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);

            string msg = "";
            var r = new DetalharConexoes.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet());

            Assert.Equal(Result.Succeeded, r);
            var tags = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            Assert.Equal(new[] { joelho.Id, te.Id }, tags.SelectMany(t => t.GetTaggedLocalElementIds()).OrderBy(i => i.Value));
            // After Reiniciar, the snapshot counts exactly the two tags of this run under
            // "Conexões".
            Assert.Equal(2, BatchMetrics.SnapshotTags()["Conexões"]);
            // A cabeça não fica sobre o tubo (a caixa do tubo é obstáculo).
            var caixaTubo = tubo.get_BoundingBox(vista);
            foreach (var t in tags)
            {
                var c = t.get_BoundingBox(vista);
                // Overlap test on X and Y. The comparisons are strict, so a tag box that only
                // touches the edge of the pipe's box does not count as crossing.
                bool cruza = c.Min.X < caixaTubo.Max.X && c.Max.X > caixaTubo.Min.X && c.Min.Y < caixaTubo.Max.Y && c.Max.Y > caixaTubo.Min.Y;
                Assert.False(cruza);
            }
        }

        [Fact]
        public void Familia_forcada_na_linha_do_sistema_da_a_tag_da_conexao()
        {
            // selfam sets the default fitting tag family, and the seldisc key overrides it with
            // "Tag Quente" for the Água Quente system.
            PrepararPreferencias("poluicao_conexao=100", "selfam_conexao=ID.CONEXÃO - ARTEMIS", "seldisc_conexao_famov_Água Quente=Tag Quente");
            var doc = new Document();
            var vista = Planta(doc);
            var padrao = FamiliaTag(doc, BuiltInCategory.OST_PipeFittingTags, "ID.CONEXÃO - ARTEMIS", 15, 5, "G");
            var quente = FamiliaTag(doc, BuiltInCategory.OST_PipeFittingTags, "Tag Quente", 15, 5, "AQ");
            var tipo = TipoTubo(doc, "PVC");
            var tuboFrio = Tubo(doc, Sistema(doc, "Água Fria"), tipo, P(0, 0, 0), P(10, 0, 0));
            var tuboQuente = Tubo(doc, Sistema(doc, "Água Quente"), tipo, P(0, 20, 0), P(10, 20, 0));
            var joelhoFrio = Instancia(doc, BuiltInCategory.OST_PipeFitting, "Joelho 90", "50mm", P(10, 0, 0), 0.1);
            var joelhoQuente = Instancia(doc, BuiltInCategory.OST_PipeFitting, "Joelho 90", "50mm", P(10, 20, 0), 0.1);
            // Joins each elbow's single connector to the nearer end of its pipe, linking the hot
            // elbow to the Água Quente pipe. Only that elbow is expected to take the overridden
            // family.
            foreach (var (j, t) in new[] { (joelhoFrio, tuboFrio), (joelhoQuente, tuboQuente) })
            {
                var cj = j.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Single();
                cj.ConnectTo(t.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Origin.DistanceTo(cj.Origin)).First());
            }

            string msg = "";
            Assert.Equal(Result.Succeeded, new DetalharConexoes.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet()));

            var tags = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            ElementId TipoDe(Element el) => tags.Single(t => t.GetTaggedLocalElementIds().Contains(el.Id)).GetTypeId();
            // The cold elbow keeps the selfam default. Each tag family has a single symbol, so
            // that symbol's id is the expected tag type.
            Assert.Equal(padrao.GetFamilySymbolIds().Single(), TipoDe(joelhoFrio));
            Assert.Equal(quente.GetFamilySymbolIds().Single(), TipoDe(joelhoQuente));
        }
    }
}
