/*
 * Runs ListaMateriaisBackend on small in-memory Revit models and reads back the PDF and Excel
 * files it writes. It checks sections, pipe quantities in metres and bars, fitting counts and the
 * effect of saved preferences. Modelo builds two levels and a pipe type, with level bands ordered
 * top to bottom, and Tubo and Conexao place elements at a height in metres. Gerar calls the
 * backend with a callback that picks the first suggestion for every pending name, and LerPlanilhas
 * parses the Excel output as SpreadsheetML XML. Each instance gets its own temporary HOME, so
 * config, style and background settings stay separate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ComprasDoMeuJeito;
using ListaMateriaisCore;
using Xunit;

namespace Artemis.Tests.ListaMateriais
{
    // HOME vale para o processo todo: mesma coleção dos outros testes que o trocam.
    [Collection("Sessao")]
    public class ListaMateriaisTests
    {
        /// <summary>
        /// Only pipes and pipe fittings are passed to the backend for collection.
        /// </summary>
        private static readonly BuiltInCategory[] CATS = { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting };
        private readonly string _home;
        private readonly string _pasta;

        public ListaMateriaisTests()
        {
            _home = Path.Combine(Path.GetTempPath(), "artemis-lm-" + Guid.NewGuid().ToString("N"));
            _pasta = Path.Combine(_home, "saida");
            Directory.CreateDirectory(Path.Combine(_home, ".config")); // ApplicationData só resolve se a pasta existe
            Environment.SetEnvironmentVariable("HOME", _home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_home, ".config"));
        }

        /// <summary>
        /// Model coordinates are in feet; for example 3 m becomes 3 / 0.3048 ≈ 9.84252 ft.
        /// </summary>
        private static double Pes(double metros) => metros / 0.3048;

        /// <summary>Dois níveis (Terreo 0 m, Superior 3 m) com as faixas que MainWindowLM monta, topo → base.</summary>
        private static (Document doc, List<NivelNode> nodos, ElementType tubo) Modelo()
        {
            var doc = new Document("Casa Teste.rvt");
            var terreo = Level.Create(doc, 0); terreo.Name = "Terreo";
            var superior = Level.Create(doc, Pes(3)); superior.Name = "Superior";
            var tubo = doc.Adicionar(new ElementType(doc) { Name = "PVC Soldavel", FamilyName = "Tubo" });
            var niveis = new List<Level> { terreo, superior };
            var nodos = new List<NivelNode>();
            // Walks from the highest level down, so the nodes come out Superior then Terreo, the
            // sheet order the tests expect.
            for (int i = niveis.Count - 1; i >= 0; i--)
            {
                double z = niveis[i].Elevation;
                // A band runs from a level's elevation to the next level's elevation. The top
                // level has no level above it, so its band gets 9.84252 ft, which is Pes(3).
                // Terreo covers 0–9.84 ft and Superior 9.84–19.69 ft.
                double ztop = (i + 1 < niveis.Count) ? niveis[i + 1].Elevation : z + 9.84252;
                nodos.Add(new NivelNode { Name = niveis[i].Name, Bounds = new List<NativeBound> { new NativeBound { Level = niveis[i], ZMin = z, ZMax = ztop } } });
            }
            return (doc, nodos, tubo);
        }

        private static void Tubo(Document doc, ElementType tipo, double zMetros, double comprimentoMetros)
        {
            var p = Pipe.Create(doc, ElementId.InvalidElementId, tipo.Id, ElementId.InvalidElementId,
                new XYZ(0, 0, Pes(zMetros)), new XYZ(Pes(comprimentoMetros), 0, Pes(zMetros)));
            // Every pipe gets the size text "50 mm", which ends its description line in the
            // sheets.
            p.AdicionarParametro("Tamanho", StorageType.String).Set("50 mm");
        }

        private static void Conexao(Document doc, ElementType tipo, double zMetros)
        {
            var c = doc.Adicionar(new FamilyInstance(doc) { Category = new Category(BuiltInCategory.OST_PipeFitting, "Conexoes de tubo") });
            c.ChangeTypeId(tipo.Id);
            // The fitting's box starts at the given height. The assertions expect the fitting at 1
            // m under Terreo and those at 4 and 4.2 m under Superior.
            c.CaixaEnvolvente = new BoundingBoxXYZ { Min = new XYZ(0, 0, Pes(zMetros)), Max = new XYZ(0.1, 0.1, Pes(zMetros) + 0.1) };
        }

        private static Dictionary<string, List<string[]>> LerPlanilhas(string xls)
        {
            // Each Worksheet's Name attribute becomes a key, and each Row becomes an array of its
            // cell texts in order.
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            return XDocument.Load(xls).Root.Elements(ss + "Worksheet").ToDictionary(
                w => (string)w.Attribute(ss + "Name"),
                w => w.Descendants(ss + "Row").Select(r => r.Elements(ss + "Cell").Select(c => c.Value).ToArray()).ToList());
        }

        /// <summary>
        /// Resolves every pending mapping by taking its first suggestion, fails the test on any
        /// warning, and collects status messages only when a list is passed.
        /// </summary>
        private List<string> Gerar(Document doc, List<NivelNode> nodos, List<string> status = null) =>
            ListaMateriaisBackend.GerarArquivos(doc, nodos, CATS, true, true, false, _pasta, "Lista_Casa",
                pendentes => { pendentes.ForEach(p => p.NomeEscolhido = p.Sugestoes[0]); return pendentes; },
                aviso => throw new Exception(aviso), s => status?.Add(s));

        [Fact]
        public void Lista_por_pavimento_com_total_grava_pdf_e_excel_com_metros_barras_e_pecas()
        {
            var (doc, nodos, pvc) = Modelo();
            var te = doc.Adicionar(new ElementType(doc) { Name = "Te PVC", FamilyName = "Conexao" });
            // Pipes at 1 and 1.5 m (3 + 4 = 7 m) fall in Terreo, and the 5 m pipe at 4 m falls in
            // Superior. One te lands in Terreo and two in Superior, three in all.
            Tubo(doc, pvc, 1.0, 3);
            Tubo(doc, pvc, 1.5, 4);
            Tubo(doc, pvc, 4.0, 5);
            Conexao(doc, te, 1.0);
            Conexao(doc, te, 4.0);
            Conexao(doc, te, 4.2);
            ListaMateriaisConfigManager.Salvar(new ListaMateriaisConfig { ModoSecoes = ModoSecoes.PavimentoComTotal });
            var status = new List<string>();

            List<string> arquivos = Gerar(doc, nodos, status);

            Assert.Equal(new[] { Path.Combine(_pasta, "Lista_Casa.pdf"), Path.Combine(_pasta, "Lista_Casa.xls") }, arquivos);
            Assert.Equal("Lista de Materiais gerada!", status.Last());

            // PDF: páginas reais sobre o fundo embarcado, uma por seção (layout Separado)
            byte[] pdf = File.ReadAllBytes(arquivos[0]);
            Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(pdf, 0, 8));
            string pdfTexto = Encoding.ASCII.GetString(pdf);
            // Three pages: one for each of the two floors plus one for the total.
            Assert.Contains("/Count 3", pdfTexto);
            Assert.Contains("Lista de Materiais - Casa Teste.rvt", pdfTexto);

            // Excel: uma aba por seção, pavimentos na ordem da janela e o TOTAL GERAL por último
            var abas = LerPlanilhas(arquivos[1]);
            Assert.Equal(new[] { "Superior", "Terreo", "TOTAL GERAL" }, abas.Keys.ToArray());
            string[] Linha(string aba, string desc) => abas[aba].Single(r => r[0] == desc);
            // With the 6 m default bar (see the last test), 7 m needs 2 bars and 5 m needs 1. The
            // total of 12 m is rounded up on its own to 2 bars, not summed to 3.
            Assert.Equal(new[] { "Tubo - PVC Soldavel - 50 mm", "m", "7,00m / 2 Barras" }, Linha("Terreo", "Tubo - PVC Soldavel - 50 mm"));
            Assert.Equal(new[] { "Tubo - PVC Soldavel - 50 mm", "m", "5,00m / 1 Barra" }, Linha("Superior", "Tubo - PVC Soldavel - 50 mm"));
            Assert.Equal(new[] { "Conexao - Te PVC", "un", "2" }, Linha("Superior", "Conexao - Te PVC"));
            Assert.Equal(new[] { "Tubo - PVC Soldavel - 50 mm", "m", "12,00m / 2 Barras" }, Linha("TOTAL GERAL", "Tubo - PVC Soldavel - 50 mm"));
            Assert.Equal(new[] { "Conexao - Te PVC", "un", "3" }, Linha("TOTAL GERAL", "Conexao - Te PVC"));
            // The total row's third cell counts only fittings as pieces (3), then the metres and
            // bars.
            Assert.Equal("3 pecas | 12,00m | 2 Barras", Linha("TOTAL GERAL", "TOTAL: TOTAL GERAL")[2]);
        }

        [Fact]
        public void Preferencias_mudam_secoes_tubos_e_layout_continuo_com_faixa_de_categoria()
        {
            var (doc, nodos, pvc) = Modelo();
            Tubo(doc, pvc, 1.0, 7);
            Tubo(doc, pvc, 4.0, 5);
            // The category colour and font size saved here are checked later in the Excel styles.
            PdfEstiloManager.Salvar(new PdfEstilo { CorCategoria = "#112233", FonteTamanhoLinhas = 11 });

            // Apenas o total, tubos em barras de 4 m
            ListaMateriaisConfigManager.Salvar(new ListaMateriaisConfig { ModoSecoes = ModoSecoes.ApenasTotal, ModoTubos = ModoTubos.Barras, TamanhoBarra = 4 });
            // With 4 m bars and Barras only, the 12 m total becomes 12 / 4 = 3 bars with no metres
            // part.
            var abas = LerPlanilhas(Gerar(doc, nodos)[1]);
            Assert.Equal(new[] { "TOTAL GERAL" }, abas.Keys.ToArray());
            Assert.Equal("3 Barras", abas["TOTAL GERAL"].Single(r => r[0].StartsWith("Tubo"))[2]);

            // Por pavimento, em metros, tudo numa aba com faixa de pavimento e de categoria
            ListaMateriaisConfigManager.Salvar(new ListaMateriaisConfig
            {
                ModoSecoes = ModoSecoes.ApenasPavimento, ModoTubos = ModoTubos.Metros,
                ModoLayoutPavimentos = ModoLayoutPavimentos.Continuo, MostrarCategoria = true
            });
            List<string> arquivos = Gerar(doc, nodos);
            var unica = LerPlanilhas(arquivos[1]);
            Assert.Equal(new[] { "Lista de Materiais" }, unica.Keys.ToArray());
            var col0 = unica["Lista de Materiais"].Select(r => r.FirstOrDefault()).ToList();
            // Continuous layout: the title, then for each floor a floor band, the header, the
            // "Tubulações" category band, the item, the floor total, and an empty row that
            // FirstOrDefault turns into null.
            Assert.Equal(new[] { "Lista de Materiais - Casa Teste.rvt", "Superior", "Material / Peca", "Tubulações", "Tubo - PVC Soldavel - 50 mm", "TOTAL: Superior", null,
                                 "Terreo", "Material / Peca", "Tubulações", "Tubo - PVC Soldavel - 50 mm", "TOTAL: Terreo", null }, col0);
            Assert.Contains(unica["Lista de Materiais"], r => r.Length == 3 && r[2] == "7,00m");
            string xml = File.ReadAllText(arquivos[1]);
            // The category colour saved in PdfEstilo is reused by the Excel "Categoria" style.
            Assert.Contains("<Style ss:ID=\"Categoria\"><Font ss:FontName=\"Segoe UI\" ss:Bold=\"1\" ss:Color=\"#FFFFFF\"/><Interior ss:Color=\"#112233\"", xml);
            Assert.Contains("ss:Size=\"11\"", xml);
            // Contínuo: o PDF fica numa página só
            Assert.Contains("/Count 1", Encoding.ASCII.GetString(File.ReadAllBytes(arquivos[0])));
        }

        [Fact]
        public void Cancelar_o_mapeamento_nao_grava_nada()
        {
            var (doc, nodos, pvc) = Modelo();
            Tubo(doc, pvc, 1.0, 3);

            // A mapping callback that returns null cancels the run: the returned list is empty and
            // the output folder is never created.
            var arquivos = ListaMateriaisBackend.GerarArquivos(doc, nodos, CATS, true, true, false, _pasta, "Lista",
                pendentes => null, aviso => throw new Exception(aviso), s => { });

            Assert.Empty(arquivos);
            Assert.False(Directory.Exists(_pasta));
        }

        [Fact]
        public void Fundo_customizado_vale_enquanto_existe_e_o_padrao_vem_embarcado()
        {
            // With no custom path saved, the stream comes from the embedded default, which begins
            // with the PDF header.
            using (var s = FundoPdfManager.AbrirFundoStream())
                Assert.Equal("%PDF", Encoding.ASCII.GetString(new BinaryReader(s).ReadBytes(4)));
            Assert.StartsWith("Padrao", FundoPdfManager.DescricaoFundoAtual());

            string custom = Path.Combine(_home, "timbrado.pdf");
            FundoPdfManager.SalvarCaminhoCustomizado(custom);
            // A saved path whose file does not exist yet is reported as missing. Writing the file
            // makes it valid, and its content is then the stream returned.
            Assert.StartsWith("Customizado nao encontrado", FundoPdfManager.DescricaoFundoAtual());
            File.WriteAllText(custom, "%PDF-custom");
            Assert.True(FundoPdfManager.TemCustomizadoValido());
            using (var s = FundoPdfManager.AbrirFundoStream())
                Assert.Equal("%PDF-custom", new StreamReader(s).ReadToEnd());

            // Resetting removes the saved custom path, so loading it returns null.
            FundoPdfManager.ResetarParaPadrao();
            Assert.Null(FundoPdfManager.CarregarCaminhoCustomizado());
        }

        [Fact]
        public void Config_e_estilo_voltam_como_foram_salvos_e_valores_invalidos_ficam_no_padrao()
        {
            ListaMateriaisConfigManager.Salvar(new ListaMateriaisConfig
            {
                ModoTubos = ModoTubos.Metros, TamanhoBarra = 3.5, ModoSecoes = ModoSecoes.ApenasTotal,
                ModoLayoutPavimentos = ModoLayoutPavimentos.Continuo, MostrarCategoria = true
            });
            var cfg = ListaMateriaisConfigManager.Carregar();
            Assert.Equal((ModoTubos.Metros, 3.5, ModoSecoes.ApenasTotal, ModoLayoutPavimentos.Continuo, true),
                         (cfg.ModoTubos, cfg.TamanhoBarra, cfg.ModoSecoes, cfg.ModoLayoutPavimentos, cfg.MostrarCategoria));

            PdfEstiloManager.Salvar(new PdfEstilo { CorHeader = "#abcdef", FonteFamilia = "Arial", FonteTamanhoLinhas = 12 });
            var e = PdfEstiloManager.Carregar();
            // CorHeader comes back in upper case. TamanhoTitulo was not set, so the 24 is a
            // default.
            Assert.Equal(("#ABCDEF", "Arial", 12.0, 24.0), (e.CorHeader, e.FonteFamilia, e.FonteTamanhoLinhas, e.TamanhoTitulo));

            // Overwrites both files with bad values: a non-hex colour, font and bar sizes that are
            // not accepted, and an unknown enum name. Each bad key falls back to its default while
            // the valid CorTitulo is kept.
            File.WriteAllLines(PdfEstiloManager.GetConfigPath(), new[] { "CorTotal=verde", "CorTitulo=123456", "FonteTamanhoLinhas=40" });
            File.WriteAllLines(ListaMateriaisConfigManager.GetConfigPath(), new[] { "TamanhoBarra=30", "ModoTubos=Nenhum" });
            e = PdfEstiloManager.Carregar();
            cfg = ListaMateriaisConfigManager.Carregar();
            Assert.Equal(("#E8F5E8", "#123456", 9.0), (e.CorTotal, e.CorTitulo, e.FonteTamanhoLinhas));
            Assert.Equal((6.0, ModoTubos.Ambos), (cfg.TamanhoBarra, cfg.ModoTubos));
        }
    }
}
