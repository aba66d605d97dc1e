/*
 * Runs the hydraulic and mechanical equipment detailing commands straight through Execute on an
 * in-memory Document. Each test builds a plan view, one tag family per equipment category, and one
 * pump and one heater instance, setting preferences before every run. The preferences are shared
 * state, so the class sits in the Preferencias xUnit collection, whose tests do not run in
 * parallel with each other. The tests then read the IndependentTag elements owned by the view to
 * check three things: which equipment was tagged, that each tag's box stays clear of its
 * equipment, and that a rerun where every equipment name matches a skip keyword leaves no tags and
 * prints one warning per command.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using static Artemis.Tests.MotoresDetalhamento.ModeloDetalhamento;

namespace Artemis.Tests.MotoresDetalhamento
{
    // DetalharEqHidr e DetalharEqMec não têm chamador (nenhum botão nem etapa os chama): rodam direto.
    [Collection("Preferencias")]
    public class DetalharEquipamentosTests
    {
        [Fact]
        public void Equipamentos_hidraulicos_e_mecanicos_recebem_a_tag_das_suas_familias()
        {
            PrepararPreferencias("poluicao_equiphidr=100", "poluicao_equipmec=100");
            var doc = new Document();
            var vista = Planta(doc);
            FamiliaTag(doc, DetalharEqHidr.CompatCat.OST_PlumbingEquipmentTags, "Tag Eq Hidr", 20, 6, "BeltanoBIM_Descrição");
            FamiliaTag(doc, (BuiltInCategory)(-2005022L), "Tag Eq Mec", 20, 6, "BeltanoBIM_Descrição");
            var bomba = Instancia(doc, BuiltInCategory.OST_PlumbingEquipment, "Bomba Recalque", "1cv", P(0, 0, 0));
            var aquecedor = Instancia(doc, BuiltInCategory.OST_MechanicalEquipment, "Aquecedor", "Gás", P(20, 0, 0));

            string msg = "";
            Assert.Equal(Result.Succeeded, new DetalharEqHidr.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet()));
            Assert.Equal(Result.Succeeded, new DetalharEqMec.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet()));

            var tags = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            // OrderBy on the id value makes the check independent of the order the tags come back
            // in; since the expected array lists the pump first, the pump's id must have the
            // smaller value.
            Assert.Equal(new[] { bomba.Id, aquecedor.Id }, tags.SelectMany(t => t.GetTaggedLocalElementIds()).OrderBy(i => i.Value));
        }

        [Fact]
        public void Tag_com_a_cabeca_fora_do_centro_da_caixa_nao_cobre_o_equipamento()
        {
            PrepararPreferencias("poluicao_equiphidr=100", "poluicao_equipmec=100");
            var doc = new Document();
            var vista = Planta(doc);
            // Cabeça no canto de cima à direita da caixa (20 x 6 mm do papel).
            var caixaTag = new BoundingBoxXYZ { Min = P(-20 * MM, -6 * MM, 0), Max = P(0, 0, 0) };
            // The box goes on the family's only symbol, and Single throws if FamiliaTag ever makes
            // more than one; Element.get_BoundingBox returns CaixaEnvolvente as given whenever it
            // is set.
            doc.GetElement(FamiliaTag(doc, DetalharEqHidr.CompatCat.OST_PlumbingEquipmentTags, "Tag Eq Hidr", "BeltanoBIM_Descrição").GetFamilySymbolIds().Single()).CaixaEnvolvente = caixaTag;
            doc.GetElement(FamiliaTag(doc, (BuiltInCategory)(-2005022L), "Tag Eq Mec", "BeltanoBIM_Descrição").GetFamilySymbolIds().Single()).CaixaEnvolvente = caixaTag;
            var bomba = Instancia(doc, BuiltInCategory.OST_PlumbingEquipment, "Bomba Recalque", "1cv", P(0, 0, 0));
            var aquecedor = Instancia(doc, BuiltInCategory.OST_MechanicalEquipment, "Aquecedor", "Gás", P(20, 0, 0));

            string msg = "";
            Assert.Equal(Result.Succeeded, new DetalharEqHidr.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet()));
            Assert.Equal(Result.Succeeded, new DetalharEqMec.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet()));

            foreach (var t in new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            {
                var c = t.get_BoundingBox(vista);
                var e = doc.GetElement(t.GetTaggedLocalElementIds().Single()).get_BoundingBox(vista);
                // Each axis is an open-interval overlap test, so boxes that only share an edge
                // pass: with a tag Max.X of 0 and an equipment Min.X of 0, 0 > 0 is false and the
                // tag counts as not covering.
                Assert.False(c.Min.X < e.Max.X && c.Max.X > e.Min.X && c.Min.Y < e.Max.Y && c.Max.Y > e.Min.Y);
            }
        }

        [Fact]
        public void Equipamentos_todos_nas_palavras_de_exclusao_nao_sao_dados_como_ja_tagueados()
        {
            PrepararPreferencias("poluicao_equiphidr=100", "poluicao_equipmec=100");
            var doc = new Document();
            var vista = Planta(doc);
            FamiliaTag(doc, DetalharEqHidr.CompatCat.OST_PlumbingEquipmentTags, "Tag Eq Hidr", 20, 6, "BeltanoBIM_Descrição");
            FamiliaTag(doc, (BuiltInCategory)(-2005022L), "Tag Eq Mec", 20, 6, "BeltanoBIM_Descrição");
            Instancia(doc, BuiltInCategory.OST_PlumbingEquipment, "Bomba Recalque", "1cv", P(0, 0, 0));
            Instancia(doc, BuiltInCategory.OST_MechanicalEquipment, "Aquecedor", "Gás", P(20, 0, 0));
            string msg = "";
            // This first pass only creates the tags the second pass has to remove, so its results
            // are not asserted.
            new DetalharEqHidr.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet());
            new DetalharEqMec.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet());

            // As tags existentes são apagadas; com todos os equipamentos excluídos, nenhuma volta.
            PrepararPreferencias("poluicao_equiphidr=100", "poluicao_equipmec=100", "equiphidr_skip_keywords=bomba", "equipmec_skip_keywords=aquecedor");
            // Console output is captured because the empty case shows up there as a warning, while
            // the Result still has to be Succeeded.
            var saida = new StringWriter();
            var console = Console.Out;
            Console.SetOut(saida);
            // Console.Out is restored in finally so that a failing assertion does not leave the
            // process-wide console redirected for later tests.
            try
            {
                Assert.Equal(Result.Succeeded, new DetalharEqHidr.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet()));
                Assert.Equal(Result.Succeeded, new DetalharEqMec.Detalhamento().Execute(Comando(doc, vista), ref msg, new ElementSet()));
            }
            finally { Console.SetOut(console); }

            Assert.Empty(new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)));
            Assert.Contains("[Aviso] Nenhum eq. hidráulico elegivel para tag.", saida.ToString());
            Assert.Contains("[Aviso] Nenhum eq. mecânico elegivel para tag.", saida.ToString());
        }
    }
}
