/*
 * Turns collected model items into a material list, written as a PDF and/or a SpreadsheetML 2003
 * .xls. GerarArquivos collects the items through CarrinhoBackend.ColetarItens using
 * caller-supplied mapping, warning and status callbacks. It loads the list config and PDF style,
 * splits the items into sections with MontarSecoes, and writes the chosen formats into the target
 * folder. Both writers format numbers through TextoQuantidade and TextoTotal, so the PDF and the
 * spreadsheet show the same figures. The PDF is laid out by a private paginator over a background
 * page, opening new pages whenever rows run out of room. GerarLista is the UI entry point: it
 * supplies dialogs and a status label as callbacks and then opens the written files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ComprasDoMeuJeito;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace ListaMateriaisCore
{
    /// <summary>
    /// Gera a Lista de Materiais (PDF sobre o papel timbrado e Excel SpreadsheetML) dos pavimentos
    /// marcados em MainWindowLM. A coleta e a nomenclatura são as do Carrinho (CarrinhoBackend.ColetarItens);
    /// aqui entram as preferências da LM: tubos em metros/barras, seções, layout, faixa de categoria e o estilo do PDF.
    /// </summary>
    public static class ListaMateriaisBackend
    {
        /// <summary>
        /// Key of the all-pavements section; it is also printed as that section's heading.
        /// </summary>
        public const string TOTAL_GERAL = "TOTAL GERAL";
        /// <summary>
        /// Formats list numbers with a comma decimal, e.g. "6,10".
        /// </summary>
        private static readonly CultureInfo _ptBR = CultureInfo.GetCultureInfo("pt-BR");

        // Chamado pelo ExternalEvent da janela: a janela só repassa; diálogos e abrir os arquivos ficam aqui.
        public static void GerarLista(UIApplication app,
                                      List<NivelNode> nodesAtivos,
                                      BuiltInCategory[] cats,
                                      bool pdf, bool excel,
                                      bool totalGeral,
                                      string pasta, string nomeBase,
                                      Window ownerWindow,
                                      TextBlock lblStatus)
        {
            // The status callback marshals onto the owner window's dispatcher. With no owner
            // window, the ?. skips the call and status text is dropped.
            List<string> arquivos = GerarArquivos(app.ActiveUIDocument.Document, nodesAtivos, cats, pdf, excel, totalGeral, pasta, nomeBase,
                pendentes => CarrinhoBackend._PerguntarMapeamento(pendentes, ownerWindow),
                aviso => MessageBox.Show(aviso, "ArtemisX - Lista de Materiais", MessageBoxButton.OK, MessageBoxImage.Information),
                texto => ownerWindow?.Dispatcher.Invoke(() => { if (lblStatus != null) lblStatus.Text = texto; }));

            // Opens each written file with its associated application through the shell. An empty
            // list opens nothing.
            foreach (string arquivo in arquivos)
                Process.Start(new ProcessStartInfo(arquivo) { UseShellExecute = true });
        }

        /// <summary>
        /// Coleta, agrupa pelas preferências e grava pasta\nomeBase.pdf e/ou .xls.
        /// Devolve os arquivos gravados (vazio quando não há elementos ou o mapeamento foi cancelado).
        /// totalGeral acrescenta o TOTAL GERAL mesmo no modo "Apenas por pavimento".
        /// </summary>
        public static List<string> GerarArquivos(Document doc,
                                      List<NivelNode> nodesAtivos,
                                      BuiltInCategory[] cats,
                                      bool pdf, bool excel,
                                      bool totalGeral,
                                      string pasta, string nomeBase,
                                      Func<List<SugestaoNome>, List<SugestaoNome>> mapear,
                                      Action<string> avisar,
                                      Action<string> status)
        {
            var arquivos = new List<string>();
            // A null result returns before any config is loaded or the folder is created, so
            // nothing is written.
            List<_Item> itens = CarrinhoBackend.ColetarItens(doc, nodesAtivos, cats, mapear, avisar, status);
            if (itens == null) return arquivos;

            var cfg = ListaMateriaisConfigManager.Carregar();
            var estilo = PdfEstiloManager.Carregar();
            // Sections follow the order of the marked level nodes' names.
            var secoes = MontarSecoes(itens, nodesAtivos.Select(n => n.Name).ToList(), cfg, totalGeral);
            string titulo = doc.Title ?? "Modelo";
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(pasta);

            if (pdf)
            {
                status("Gerando PDF...");
                string arq = Path.Combine(pasta, nomeBase + ".pdf");
                // An exception here propagates, so the spreadsheet is not written either.
                GerarPdf(arq, titulo, secoes, cfg, estilo);
                arquivos.Add(arq);
            }
            if (excel)
            {
                status("Gerando Excel...");
                string arq = Path.Combine(pasta, nomeBase + ".xls");
                GerarXmlExcel(arq, titulo, secoes, cfg, estilo);
                arquivos.Add(arq);
            }

            status("Lista de Materiais gerada!");
            return arquivos;
        }

        // ─────────────── Agrupamento ───────────────

        /// <summary>Seções na ordem dos pavimentos marcados (e o TOTAL GERAL por último), conforme ModoSecoes.</summary>
        public static List<KeyValuePair<string, List<ResumoLM>>> MontarSecoes(List<_Item> itens, List<string> ordemPavimentos,
                                                                              ListaMateriaisConfig cfg, bool totalGeral)
        {
            var secoes = new List<KeyValuePair<string, List<ResumoLM>>>();
            // ApenasTotal skips the per-pavement sections, and ApenasPavimento skips the total
            // unless totalGeral is set. Any other mode produces both. Duplicate pavement names
            // yield one section, and pavements with no items are left out.
            if (cfg.ModoSecoes != ModoSecoes.ApenasTotal)
            {
                foreach (string pav in ordemPavimentos.Distinct())
                {
                    // Items belong to a section only when their Pavimento string equals the node
                    // name exactly.
                    var doPav = itens.Where(i => i.Pavimento == pav).ToList();
                    if (doPav.Count > 0) secoes.Add(new KeyValuePair<string, List<ResumoLM>>(pav, Agrupar(doPav, cfg)));
                }
            }
            if (cfg.ModoSecoes != ModoSecoes.ApenasPavimento || totalGeral)
                secoes.Add(new KeyValuePair<string, List<ResumoLM>>(TOTAL_GERAL, Agrupar(itens, cfg)));
            return secoes;
        }

        private static List<ResumoLM> Agrupar(IEnumerable<_Item> itens, ListaMateriaisConfig cfg)
        {
            // Lines merge only when description, unit and category all match, so the same
            // description in two units stays as two lines. A null category is grouped as "Outros".
            // Sorting by category happens only when categories are shown, which keeps each
            // category's lines contiguous for the category bands. Then lines sort by trimmed
            // description.
            return itens.GroupBy(i => new { i.Descricao, i.Unidade, Categoria = i.Categoria ?? "Outros" })
                        .Select(g => new ResumoLM
                        {
                            Descricao = g.Key.Descricao,
                            Unidade = g.Key.Unidade,
                            Categoria = g.Key.Categoria,
                            Quantidade = g.Sum(x => x.Quantidade)
                        })
                        .OrderBy(r => cfg.MostrarCategoria ? r.Categoria : "")
                        .ThenBy(r => r.Descricao.Trim())
                        .ToList();
        }

        /// <summary>Barras de TamanhoBarra metros para cobrir o comprimento (sem o resíduo binário da divisão).</summary>
        public static int Barras(double metros, double tamanhoBarra)
        {
            // Rounding the quotient to 6 decimals before Ceiling keeps a result like
            // 2.0000000000000004 at 2 bars instead of 3. A real excess still rounds up, e.g. 6.2 m
            // with 6.1 m bars gives 1.0164, which becomes 2.
            return (int)Math.Ceiling(Math.Round(metros / tamanhoBarra, 6));
        }

        /// <summary>Quantidade como a lista mostra: tubos em "6,10m", "1 Barra" ou "6,10m / 1 Barra"; peças inteiras.</summary>
        public static string TextoQuantidade(ResumoLM r, ListaMateriaisConfig cfg)
        {
            // Non-metre units show a whole number. Math.Round rounds half to even, so 3.6 shows
            // "4" and 2.5 shows "2".
            if (r.Unidade != "m") return Math.Round(r.Quantidade).ToString("0", _ptBR);
            string metros = r.Quantidade.ToString("0.00", _ptBR) + "m";
            string barras = _TextoBarras(Barras(r.Quantidade, cfg.TamanhoBarra));
            // Example with 6 m bars: 12.5 m shows "12,50m", "3 Barras", or, in the default mode,
            // "12,50m / 3 Barras".
            switch (cfg.ModoTubos)
            {
                case ModoTubos.Metros: return metros;
                case ModoTubos.Barras: return barras;
                default: return metros + " / " + barras;
            }
        }

        public static string TextoTotal(List<ResumoLM> linhas, ListaMateriaisConfig cfg)
        {
            // Pieces are summed after rounding each line, matching what the rows show. Bars are
            // counted per line and then summed, so two 1.0 m lines give 2 bars, not 1.
            double pecas = linhas.Where(r => r.Unidade != "m").Sum(r => Math.Round(r.Quantidade));
            double metros = linhas.Where(r => r.Unidade == "m").Sum(r => r.Quantidade);
            int barras = linhas.Where(r => r.Unidade == "m").Sum(r => Barras(r.Quantidade, cfg.TamanhoBarra));
            // Example with both units shown: "5 pecas | 12,50m | 3 Barras".
            string txt = pecas.ToString("0", _ptBR) + " pecas";
            if (cfg.ModoTubos != ModoTubos.Barras) txt += " | " + metros.ToString("0.00", _ptBR) + "m";
            if (cfg.ModoTubos != ModoTubos.Metros) txt += " | " + _TextoBarras(barras);
            return txt;
        }

        private static string _TextoBarras(int n) => n + (n == 1 ? " Barra" : " Barras");

        // ─────────────── Excel (SpreadsheetML 2003, como CarrinhoBackend.GerarXmlExcel) ───────────────

        public static void GerarXmlExcel(string path, string titulo, List<KeyValuePair<string, List<ResumoLM>>> secoes,
                                         ListaMateriaisConfig cfg, PdfEstilo estilo)
        {
            // The font name is escaped for use in an XML attribute. Sizes use the invariant
            // culture so decimals keep a dot inside the XML.
            string fonte = CarrinhoBackend._Esc(estilo.FonteFamilia);
            string tam = estilo.FonteTamanhoLinhas.ToString("0.#", CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
            sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\"");
            sb.AppendLine(" xmlns:o=\"urn:schemas-microsoft-com:office:office\"");
            sb.AppendLine(" xmlns:x=\"urn:schemas-microsoft-com:office:excel\"");
            sb.AppendLine(" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
            sb.AppendLine(" <Styles>");
            sb.AppendLine($"  <Style ss:ID=\"Default\" ss:Name=\"Normal\"><Font ss:FontName=\"{fonte}\" ss:Size=\"{tam}\"/></Style>");
            sb.AppendLine($"  <Style ss:ID=\"Titulo\"><Font ss:FontName=\"{fonte}\" ss:Bold=\"1\" ss:Size=\"{estilo.TamanhoTitulo.ToString("0.#", CultureInfo.InvariantCulture)}\" ss:Color=\"#FFFFFF\"/><Interior ss:Color=\"{estilo.CorTitulo}\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine($"  <Style ss:ID=\"Secao\"><Font ss:FontName=\"{fonte}\" ss:Bold=\"1\" ss:Size=\"{estilo.TamanhoSecao.ToString("0.#", CultureInfo.InvariantCulture)}\" ss:Color=\"#FFFFFF\"/><Interior ss:Color=\"{estilo.CorTitulo}\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine($"  <Style ss:ID=\"Header\"><Alignment ss:Horizontal=\"Center\" ss:Vertical=\"Center\"/><Font ss:FontName=\"{fonte}\" ss:Bold=\"1\" ss:Color=\"#FFFFFF\"/><Interior ss:Color=\"{estilo.CorHeader}\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine($"  <Style ss:ID=\"Categoria\"><Font ss:FontName=\"{fonte}\" ss:Bold=\"1\" ss:Color=\"#FFFFFF\"/><Interior ss:Color=\"{estilo.CorCategoria}\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine("  <Style ss:ID=\"Center\"><Alignment ss:Horizontal=\"Center\" ss:Vertical=\"Center\"/></Style>");
            sb.AppendLine($"  <Style ss:ID=\"TotalRow\"><Alignment ss:Horizontal=\"Center\" ss:Vertical=\"Center\" ss:WrapText=\"1\"/><Font ss:FontName=\"{fonte}\" ss:Bold=\"1\"/><Interior ss:Color=\"{estilo.CorTotal}\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine($"  <Style ss:ID=\"TotalRowLeft\"><Alignment ss:Horizontal=\"Left\" ss:Vertical=\"Center\"/><Font ss:FontName=\"{fonte}\" ss:Bold=\"1\"/><Interior ss:Color=\"{estilo.CorTotal}\" ss:Pattern=\"Solid\"/></Style>");
            sb.AppendLine(" </Styles>");

            // Separado gives each section its own worksheet and title band. Otherwise one
            // worksheet holds all sections, each under its own band and followed by a blank row.
            if (cfg.ModoLayoutPavimentos == ModoLayoutPavimentos.Separado)
            {
                // Names are compared ignoring case, so sections that differ only in case still get
                // distinct tab names.
                var nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var secao in secoes)
                {
                    _AbrirPlanilha(sb, _NomeAba(secao.Key, nomes));
                    _LinhaFaixa(sb, "Titulo", "Lista de Materiais - " + titulo + " - " + secao.Key);
                    _TabelaExcel(sb, secao, cfg);
                    sb.AppendLine("  </Table></Worksheet>");
                }
            }
            else
            {
                _AbrirPlanilha(sb, "Lista de Materiais");
                _LinhaFaixa(sb, "Titulo", "Lista de Materiais - " + titulo);
                foreach (var secao in secoes)
                {
                    _LinhaFaixa(sb, "Secao", secao.Key);
                    _TabelaExcel(sb, secao, cfg);
                    sb.AppendLine("   <Row/>");
                }
                sb.AppendLine("  </Table></Worksheet>");
            }
            sb.AppendLine("</Workbook>");
            // UTF8Encoding(true) writes a byte-order mark, matching the utf-8 declaration in the
            // header.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static string _NomeAba(string nome, HashSet<string> usados)
        {
            // Strips : / \ ? * [ ] and cuts the name to 31 characters, the limits on worksheet
            // names.
            string seguro = nome.Replace(":", "").Replace("/", "").Replace("\\", "").Replace("?", "").Replace("*", "").Replace("[", "").Replace("]", "");
            if (seguro.Length > 31) seguro = seguro.Substring(0, 31);
            string unico = seguro;
            // Add returns false for a name already used, so the loop tries " (2)", " (3)" and so
            // on. The base is cut to 27 characters so a one-digit suffix still fits in 31.
            // Example: "Térreo" twice gives "Térreo" and "Térreo (2)".
            for (int n = 2; !usados.Add(unico); n++)
                unico = (seguro.Length > 27 ? seguro.Substring(0, 27) : seguro) + " (" + n + ")";
            return unico;
        }

        private static void _AbrirPlanilha(StringBuilder sb, string nome)
        {
            sb.AppendLine($" <Worksheet ss:Name=\"{CarrinhoBackend._Esc(nome)}\"><Table>");
            // Three column widths, matching the three cells written in every row.
            sb.AppendLine("   <Column ss:Width=\"320\"/><Column ss:Width=\"60\"/><Column ss:Width=\"170\"/>");
        }

        private static void _LinhaFaixa(StringBuilder sb, string estiloId, string texto)
        {
            // MergeAcross="2" makes the band span all three columns.
            sb.AppendLine($"   <Row ss:Height=\"22\"><Cell ss:MergeAcross=\"2\" ss:StyleID=\"{estiloId}\"><Data ss:Type=\"String\">{CarrinhoBackend._Esc(texto)}</Data></Cell></Row>");
        }

        private static void _TabelaExcel(StringBuilder sb, KeyValuePair<string, List<ResumoLM>> secao, ListaMateriaisConfig cfg)
        {
            sb.AppendLine("   <Row ss:Height=\"20\">");
            sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Material / Peca</Data></Cell>");
            sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Un.</Data></Cell>");
            sb.AppendLine("    <Cell ss:StyleID=\"Header\"><Data ss:Type=\"String\">Quantidade</Data></Cell>");
            sb.AppendLine("   </Row>");
            string catAtual = null;
            foreach (var r in secao.Value)
            {
                // Writes a category band each time the category changes. This relies on Agrupar
                // having sorted lines by category when categories are shown.
                if (cfg.MostrarCategoria && r.Categoria != catAtual)
                {
                    catAtual = r.Categoria;
                    _LinhaFaixa(sb, "Categoria", catAtual);
                }
                sb.AppendLine("   <Row>");
                sb.AppendLine($"    <Cell><Data ss:Type=\"String\">{CarrinhoBackend._Esc(r.Descricao)}</Data></Cell>");
                sb.AppendLine($"    <Cell ss:StyleID=\"Center\"><Data ss:Type=\"String\">{r.Unidade}</Data></Cell>");
                sb.AppendLine($"    <Cell ss:StyleID=\"Center\"><Data ss:Type=\"String\">{TextoQuantidade(r, cfg)}</Data></Cell>");
                sb.AppendLine("   </Row>");
            }
            sb.AppendLine("   <Row ss:Height=\"24\">");
            // Total row: section name on the left and the combined pieces/metres/bars text in the
            // quantity column.
            sb.AppendLine($"    <Cell ss:StyleID=\"TotalRowLeft\"><Data ss:Type=\"String\">TOTAL: {CarrinhoBackend._Esc(secao.Key)}</Data></Cell>");
            sb.AppendLine("    <Cell ss:StyleID=\"TotalRow\"><Data ss:Type=\"String\">-</Data></Cell>");
            sb.AppendLine($"    <Cell ss:StyleID=\"TotalRow\"><Data ss:Type=\"String\">{TextoTotal(secao.Value, cfg)}</Data></Cell>");
            sb.AppendLine("   </Row>");
        }

        // ─────────────── PDF (PDFsharp, sobre o fundo do FundoPdfManager) ───────────────

        private const double MARGEM_X = 40, TOPO = 80, BASE = 60;
        /// <summary>
        /// GlobalFontSettings are process-wide and can be set only once, so setup runs a single
        /// time under this lock.
        /// </summary>
        private static readonly object _travaFontes = new object();
        private static bool _fontesConfiguradas;

        public static void GerarPdf(string path, string titulo, List<KeyValuePair<string, List<ResumoLM>>> secoes,
                                    ListaMateriaisConfig cfg, PdfEstilo estilo)
        {
            // Must run before the paginator creates its first XFont.
            _ConfigurarFontes();
            // The background form stays open until after Save, because every page draws it.
            using (var fundoStream = FundoPdfManager.AbrirFundoStream())
            using (var fundo = XPdfForm.FromStream(fundoStream))
            using (var documento = new PdfDocument())
            {
                documento.Info.Title = "Lista de Materiais - " + titulo;
                documento.Info.Creator = "ArtemisX";
                new _PaginadorPdf(documento, fundo, titulo, secoes, cfg, estilo).Desenhar();
                documento.Save(path);
            }
        }

        // PDFsharp (build Core) usa as fontes do Windows; onde a fonte do estilo não existe, cai na Segoe WP do pacote.
        private static void _ConfigurarFontes()
        {
            lock (_travaFontes)
            {
                if (_fontesConfiguradas) return;
                GlobalFontSettings.UseWindowsFontsUnderWindows = true;
                GlobalFontSettings.FallbackFontResolver = new _FonteReservaPdf();
                _fontesConfiguradas = true;
            }
        }

        private sealed class _FonteReservaPdf : IFontResolver
        {
            /// <summary>
            /// Maps any family to the bundled face, choosing the bold face for bold text. Italic is
            /// passed as a simulation flag because no italic face is supplied.
            /// </summary>
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
                => new FontResolverInfo(isBold ? "SegoeWP-Bold" : "SegoeWP", false, isItalic);

            /// <summary>
            /// Returns the bundled font bytes for the face name chosen above.
            /// </summary>
            public byte[] GetFont(string faceName)
                => faceName == "SegoeWP-Bold" ? PdfSharp.WPFonts.FontDataHelper.SegoeWPBold : PdfSharp.WPFonts.FontDataHelper.SegoeWP;
        }

        /// <summary>
        /// Keeps the current page, its graphics and a vertical cursor _y in points. Each draw
        /// helper paints at _y and moves it down, and _Garantir opens a page when the next block
        /// would cross the bottom margin.
        /// </summary>
        private sealed class _PaginadorPdf
        {
            private readonly PdfDocument _doc;
            private readonly XPdfForm _fundo;
            private readonly string _titulo;
            private readonly List<KeyValuePair<string, List<ResumoLM>>> _secoes;
            private readonly ListaMateriaisConfig _cfg;
            private readonly XFont _fTitulo, _fSecao, _fHeader, _fLinha, _fLinhaNegrito, _fRodape;
            private readonly XBrush _corTitulo, _corHeader, _corTotal, _corCategoria;
            /// <summary>
            /// Row height is twice the line font size, e.g. a 9 pt font gives 18 pt rows.
            /// </summary>
            private readonly double _altLinha;
            private XGraphics _gfx;
            private PdfPage _pagina;
            private double _y;

            public _PaginadorPdf(PdfDocument doc, XPdfForm fundo, string titulo, List<KeyValuePair<string, List<ResumoLM>>> secoes,
                                 ListaMateriaisConfig cfg, PdfEstilo estilo)
            {
                _doc = doc; _fundo = fundo; _titulo = titulo; _secoes = secoes; _cfg = cfg;
                _fTitulo = new XFont(estilo.FonteFamilia, estilo.TamanhoTitulo, XFontStyleEx.Bold);
                _fSecao = new XFont(estilo.FonteFamilia, estilo.TamanhoSecao, XFontStyleEx.Bold);
                _fHeader = new XFont(estilo.FonteFamilia, estilo.TamanhoHeader, XFontStyleEx.Bold);
                _fLinha = new XFont(estilo.FonteFamilia, estilo.FonteTamanhoLinhas, XFontStyleEx.Regular);
                _fLinhaNegrito = new XFont(estilo.FonteFamilia, estilo.FonteTamanhoLinhas, XFontStyleEx.Bold);
                _fRodape = new XFont(estilo.FonteFamilia, estilo.TamanhoRodape, XFontStyleEx.Regular);
                _corTitulo = new XSolidBrush(_Cor(estilo.CorTitulo));
                _corHeader = new XSolidBrush(_Cor(estilo.CorHeader));
                _corTotal = new XSolidBrush(_Cor(estilo.CorTotal));
                _corCategoria = new XSolidBrush(_Cor(estilo.CorCategoria));
                _altLinha = estilo.FonteTamanhoLinhas * 2.0;
            }

            private double Largura => _pagina.Width.Point;
            private double Altura => _pagina.Height.Point;
            private double LarguraUtil => Largura - 2 * MARGEM_X;

            public void Desenhar()
            {
                _NovaPagina(true);
                bool primeira = true;
                foreach (var secao in _secoes)
                {
                    // In Separado layout, every section after the first starts on a new page.
                    // Otherwise sections follow each other on the same page.
                    if (!primeira && _cfg.ModoLayoutPavimentos == ModoLayoutPavimentos.Separado) _NovaPagina(false);
                    primeira = false;
                    // Reserves four rows so a section band and table header are not left alone at
                    // the foot of a page.
                    _Garantir(_altLinha * 4);
                    _Faixa(secao.Key, _fSecao, _corTitulo, XBrushes.White, _fSecao.Size * 1.9);
                    _CabecalhoTabela();
                    string catAtual = null;
                    int i = 0;
                    foreach (var r in secao.Value)
                    {
                        if (_cfg.MostrarCategoria && r.Categoria != catAtual)
                        {
                            catAtual = r.Categoria;
                            // If the category band forces a new page, the table header is repeated
                            // at its top first.
                            if (_Garantir(_altLinha * 2)) _CabecalhoTabela();
                            _Faixa(catAtual, _fLinhaNegrito, _corCategoria, XBrushes.White, _altLinha);
                        }
                        if (_Garantir(_altLinha)) _CabecalhoTabela();
                        // Shades every second row, drawn before the text so the text stays on top.
                        if (i++ % 2 == 1) _gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(248, 250, 252)), MARGEM_X, _y, LarguraUtil, _altLinha);
                        _Linha(r.Descricao, r.Unidade, TextoQuantidade(r, _cfg), _fLinha, XBrushes.Black);
                    }
                    if (_Garantir(_altLinha)) _CabecalhoTabela();
                    _gfx.DrawRectangle(_corTotal, MARGEM_X, _y, LarguraUtil, _altLinha);
                    _Linha("TOTAL: " + secao.Key, "-", TextoTotal(secao.Value, _cfg), _fLinhaNegrito, XBrushes.Black);
                    _y += _altLinha;
                }
                // Disposes the last page's graphics. Earlier ones are disposed when _NovaPagina
                // opens the next page.
                _gfx.Dispose();
            }

            private void _NovaPagina(bool comTitulo)
            {
                // Disposes the previous page's graphics before drawing on the new page.
                _gfx?.Dispose();
                _pagina = _doc.AddPage();
                _pagina.Size = PdfSharp.PageSize.A4;
                _gfx = XGraphics.FromPdfPage(_pagina);
                // The background is stretched over the whole page.
                _gfx.DrawImage(_fundo, 0, 0, Largura, Altura);
                // PageCount already includes the page just added, so it is this page's number. The
                // time is taken fresh for each page.
                _gfx.DrawString("Gerado por ArtemisX em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", _ptBR) + "  -  pagina " + _doc.PageCount,
                    _fRodape, XBrushes.Gray, new XRect(MARGEM_X, Altura - BASE + 20, LarguraUtil, _fRodape.Size * 1.5), XStringFormats.CenterRight);
                _y = TOPO;
                if (comTitulo)
                {
                    _Faixa("Lista de Materiais - " + _titulo, _fTitulo, _corTitulo, XBrushes.White, _fTitulo.Size * 1.8);
                    _y += 6;
                }
            }

            /// <summary>Abre página nova se não couber a altura pedida; true quando abriu.</summary>
            private bool _Garantir(double altura)
            {
                // Content must end by page height minus BASE, e.g. by 782 pt on an A4 page 842 pt
                // tall.
                if (_y + altura <= Altura - BASE) return false;
                _NovaPagina(false);
                return true;
            }

            private void _Faixa(string texto, XFont fonte, XBrush fundo, XBrush cor, double altura)
            {
                _gfx.DrawRectangle(fundo, MARGEM_X, _y, LarguraUtil, altura);
                _gfx.DrawString(_Cortar(texto, fonte, LarguraUtil - 16), fonte, cor, new XRect(MARGEM_X + 8, _y, LarguraUtil - 16, altura), XStringFormats.CenterLeft);
                _y += altura;
            }

            private void _CabecalhoTabela()
            {
                _gfx.DrawRectangle(_corHeader, MARGEM_X, _y, LarguraUtil, _altLinha * 1.1);
                double h = _altLinha * 1.1;
                // Columns take 60/12/28% of the usable width. On A4 (595 pt wide, 515 usable) that
                // is about 309, 62 and 144 pt.
                double c1 = LarguraUtil * 0.60, c2 = LarguraUtil * 0.12, c3 = LarguraUtil * 0.28;
                _gfx.DrawString("Material / Peca", _fHeader, XBrushes.White, new XRect(MARGEM_X + 6, _y, c1 - 6, h), XStringFormats.CenterLeft);
                _gfx.DrawString("Un.", _fHeader, XBrushes.White, new XRect(MARGEM_X + c1, _y, c2, h), XStringFormats.Center);
                _gfx.DrawString("Quantidade", _fHeader, XBrushes.White, new XRect(MARGEM_X + c1 + c2, _y, c3, h), XStringFormats.Center);
                _y += h;
            }

            private void _Linha(string desc, string un, string qtd, XFont fonte, XBrush cor)
            {
                double c1 = LarguraUtil * 0.60, c2 = LarguraUtil * 0.12, c3 = LarguraUtil * 0.28;
                _gfx.DrawString(_Cortar(desc, fonte, c1 - 10), fonte, cor, new XRect(MARGEM_X + 6, _y, c1 - 6, _altLinha), XStringFormats.CenterLeft);
                _gfx.DrawString(un, fonte, cor, new XRect(MARGEM_X + c1, _y, c2, _altLinha), XStringFormats.Center);
                _gfx.DrawString(_Cortar(qtd, fonte, c3 - 4), fonte, cor, new XRect(MARGEM_X + c1 + c2, _y, c3, _altLinha), XStringFormats.Center);
                _gfx.DrawLine(new XPen(XColor.FromArgb(224, 228, 236), 0.5), MARGEM_X, _y + _altLinha, MARGEM_X + LarguraUtil, _y + _altLinha);
                _y += _altLinha;
            }

            private string _Cortar(string texto, XFont fonte, double largura)
            {
                texto = texto ?? "";
                if (_gfx.MeasureString(texto, fonte).Width <= largura) return texto;
                // Drops one character at a time until the text plus "..." fits, always keeping at
                // least one character, so a very narrow column can still overflow.
                while (texto.Length > 1 && _gfx.MeasureString(texto + "...", fonte).Width > largura)
                    texto = texto.Substring(0, texto.Length - 1);
                return texto + "...";
            }

            private static XColor _Cor(string hex)
            {
                // Reads "#RRGGBB" as one hex number and splits it into red, green and blue bytes.
                // Alpha stays opaque.
                int v = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber);
                return XColor.FromArgb((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
            }
        }
    }
}
