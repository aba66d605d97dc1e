/*
 * Turns a finished hydraulic sizing result into two report files, and writes selected per-segment
 * values back onto Revit elements. Both report methods check the path and create a missing folder.
 * They then build the whole text in a StringBuilder, walking the result's segment list in order
 * with rows numbered from 1, and write it in one call. The CSV report also summarises the node
 * list given to the constructor, while the HTML report relies on the CSS, escaping and cell-colour
 * helpers below. Notes set through the property before a report call are appended to that report.
 * The model write runs in its own transaction and skips segments that have no resolvable element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Geracao de relatorios de dimensionamento hidraulico
    /// nos formatos CSV (para Excel) e HTML (para impressao/PDF).
    /// </summary>
    public class ReportGenerator
    {
        #region Fields

        /// <summary>
        /// Required and never replaced; every report and the model write read their segments and
        /// totals from it.
        /// </summary>
        private readonly DimensionamentoResult _result;
        /// <summary>
        /// Never null after construction, because a null argument becomes an empty list; an empty
        /// list just makes GenerateExcel skip its network section.
        /// </summary>
        private readonly List<NetworkNode> _allNodes;
        /// <summary>
        /// May be null; the reports fall back to placeholder titles through null-conditional
        /// access, while WriteParametersToModel takes its own document instead.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Null or empty means neither report gets a notes section.
        /// </summary>
        private string? _notes;

        #endregion

        #region Public Properties

        /// <summary>
        /// Observacoes livres que serao incluidas no relatorio
        /// (NBRs consultadas, parametros de calculo, etc).
        /// </summary>
        public string? Notes
        {
            get => _notes;
            set => _notes = value;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Cria um novo gerador de relatorios.
        /// </summary>
        /// <param name="result">Resultado do dimensionamento hidraulico (nao-nulo).</param>
        /// <param name="allNodes">Todos os nos da rede hidraulica.</param>
        /// <param name="doc">Documento Revit do projeto.</param>
        /// <exception cref="ArgumentNullException">Se result for nulo.</exception>
        public ReportGenerator(DimensionamentoResult result, List<NetworkNode> allNodes, Document doc)
        {
            // Only result is mandatory; a null node list is replaced and a null document is kept
            // as is.
            _result = result ?? throw new ArgumentNullException(nameof(result));
            _allNodes = allNodes ?? new List<NetworkNode>();
            _doc = doc;
            _notes = null;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gera um relatorio CSV (compativel com Excel) com o detalhamento
        /// completo dos trechos do dimensionamento hidraulico.
        /// </summary>
        /// <param name="filePath">Caminho do arquivo CSV a ser gerado.</param>
        /// <exception cref="ArgumentException">Se o caminho do arquivo for vazio.</exception>
        /// <exception cref="IOException">Se houver erro ao escrever o arquivo.</exception>
        public void GenerateExcel(string filePath)
        {
            // Whitespace-only paths are rejected before any folder is touched.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("Caminho do arquivo nao pode ser vazio.");
            }

            // GetDirectoryName gives an empty string for a bare file name such as "rel.csv", so no
            // folder is created and the file lands in the current working directory.
            string? directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var sb = new StringBuilder();

            // --- Cabecalho ---
            sb.AppendLine("RELATORIO DE DIMENSIONAMENTO HIDRAULICO");
            // Semicolon is the field separator throughout the CSV, and header lines are key;value
            // pairs.
            sb.AppendLine($"Projeto;{_doc?.Title ?? "N/A"}");
            sb.AppendLine($"Data;{DateTime.Now:dd/MM/yyyy HH:mm}");
            sb.AppendLine($"Metodo;{_MethodToString(_result.Method)}");
            // No format provider is passed here or in the rows, so numbers use the current thread
            // culture's decimal mark.
            sb.AppendLine($"Pressao Inicial;{_result.InitialPressure:F2} mca");
            sb.AppendLine();

            // --- Detalhamento dos trechos ---
            sb.AppendLine(string.Join(";",
                "Trecho", "Elemento", "Categoria", "Material",
                "Diametro (mm)", "Comprimento (m)", "Vazao (L/s)",
                "Peso Acumulado", "Velocidade (m/s)",
                "Perda Distribuida (mca)", "Perda Localizada (mca)",
                "Perda Total (mca)", "Pressao (mca)", "Critico"));

            // Row numbers follow the order of _result.Segments, not any element or node id.
            int trecho = 1;
            foreach (var seg in _result.Segments)
            {
                string elemento = seg.Node?.ElementName ?? "N/A";
                string categoria = seg.Node?.Category ?? "";
                string material = seg.Material ?? "";
                // Reference comparison, so only the exact object stored as CriticalPoint is
                // flagged, never an equal-valued copy.
                bool critico = _result.CriticalPoint != null && ReferenceEquals(seg, _result.CriticalPoint);
                // A segment without a node shows N/A, an empty category and a weight of 0 instead
                // of failing.
                double accumWeight = seg.Node?.AccumulatedWeight ?? 0;

                // Fourteen fields in the same order as the header line above; text fields pass
                // through _CsvSafe so an embedded semicolon cannot shift columns. Diameter uses
                // one decimal, flow and losses four.
                sb.AppendLine(string.Join(";",
                    trecho,
                    _CsvSafe(elemento),
                    _CsvSafe(categoria),
                    _CsvSafe(material),
                    seg.Diameter.ToString("F1"),
                    seg.Length.ToString("F2"),
                    seg.FlowRate.ToString("F4"),
                    accumWeight.ToString("F2"),
                    seg.Velocity.ToString("F2"),
                    seg.HeadLoss.ToString("F4"),
                    seg.LocalLosses.ToString("F4"),
                    seg.TotalLoss.ToString("F4"),
                    seg.Pressure.ToString("F2"),
                    critico ? "SIM" : ""));

                trecho++;
            }

            // --- Resumo ---
            sb.AppendLine();
            sb.AppendLine("RESUMO");
            // Totals come from the result's own properties, not from re-summing the rows written
            // above.
            sb.AppendLine($"Total de trechos;{_result.Segments.Count}");
            sb.AppendLine($"Perda de carga total;{_result.TotalHeadLoss:F2} mca");
            sb.AppendLine($"Pressao minima;{_result.MinPressure:F2} mca");
            sb.AppendLine($"Velocidade maxima;{_result.MaxVelocity:F2} m/s");
            // Stays N/A when there is no critical point or when it has no node.
            string? criticalName = "N/A";
            if (_result.CriticalPoint != null && _result.CriticalPoint.Node != null)
            {
                criticalName = _result.CriticalPoint.Node.ElementName ?? "N/A";
            }
            sb.AppendLine($"Ponto critico;{criticalName}");
            // With no critical point this line prints 0.00 rather than leaving the cell empty.
            sb.AppendLine($"Pressao no ponto critico;{(_result.CriticalPoint?.Pressure ?? 0):F2} mca");

            // --- Detalhamento extra: classificacao da rede ---
            if (_allNodes.Count > 0)
            {
                // This section appears only when at least one node was supplied.
                sb.AppendLine();
                sb.AppendLine("DETALHAMENTO DA REDE");
                sb.AppendLine($"Total de nos;{_allNodes.Count}");
                // IsEndpoint and IsSource are counted separately, so a node can add to both counts
                // or to neither.
                sb.AppendLine($"Endpoints;{_allNodes.Count(n => n.IsEndpoint)}");
                sb.AppendLine($"Sources;{_allNodes.Count(n => n.IsSource)}");

                // Collects the distinct non-empty classifications in sorted order. Nodes with a
                // null or empty classification count in the total above but get no per-system
                // line.
                var classGroups = _allNodes
                    .Where(n => !string.IsNullOrEmpty(n.SystemClassification))
                    .Select(n => n.SystemClassification)
                    .Distinct()
                    .OrderBy(s => s);

                foreach (var sys in classGroups)
                {
                    // Recounts the full node list once per classification, so the cost grows with
                    // nodes times systems.
                    int count = _allNodes.Count(n => n.SystemClassification == sys);
                    sb.AppendLine($"Sistema {sys};{count} elementos");
                }
            }

            if (!string.IsNullOrEmpty(_notes))
            {
                // The notes become a single line; _CsvSafe turns line breaks into spaces and
                // semicolons into commas so the text stays in one cell.
                sb.AppendLine();
                sb.AppendLine("NOTAS");
                sb.AppendLine(_CsvSafe(_notes));
            }

            // Escrever com BOM UTF-8 para compatibilidade com Excel
            var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
            // Overwrites any existing file at the path.
            File.WriteAllText(filePath, sb.ToString(), encoding);
        }

        /// <summary>
        /// Gera um relatorio HTML formatado para impressao e conversao em PDF.
        /// O arquivo HTML inclui CSS para estilizacao adequada em impressoras.
        /// </summary>
        /// <param name="filePath">Caminho do arquivo HTML a ser gerado.</param>
        /// <exception cref="ArgumentException">Se o caminho do arquivo for vazio.</exception>
        /// <exception cref="IOException">Se houver erro ao escrever o arquivo.</exception>
        public void GenerateHtmlReport(string filePath)
        {
            // Same path validation and folder creation as GenerateExcel.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("Caminho do arquivo nao pode ser vazio.");
            }

            string? directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var sb = new StringBuilder();

            // The page is built top to bottom: head with inline CSS, header bar, project info,
            // summary cards, segment table, optional notes and footer.
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"pt-BR\">");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset=\"UTF-8\" />");
            sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" />");
            // Every value taken from the model or from Notes goes through _EscapeHtml, while
            // numbers and fixed text are inserted directly.
            sb.AppendLine($"<title>Dimensionamento Hidraulico - {_EscapeHtml(_doc?.Title ?? "Projeto")}</title>");
            sb.AppendLine("<style>");
            sb.AppendLine(_GetCssStyles());
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");

            // --- Cabecalho ---
            sb.AppendLine("<header>");
            sb.AppendLine("  <div class=\"header-bar\">");
            sb.AppendLine("    <h1>Dimensionamento Hidraulico</h1>");
            sb.AppendLine("    <span class=\"brand\">ArtemisX Studio BIM</span>");
            sb.AppendLine("  </div>");
            sb.AppendLine("</header>");

            // --- Informacoes do Projeto ---
            sb.AppendLine("<section class=\"project-info\">");
            sb.AppendLine("  <h2>Informacoes do Projeto</h2>");
            sb.AppendLine("  <table class=\"info-table\">");
            sb.AppendLine($"    <tr><td class=\"label\">Projeto:</td><td>{_EscapeHtml(_doc?.Title ?? "N/A")}</td></tr>");
            // Uses its own DateTime.Now call, separate from the one captured for the footer.
            sb.AppendLine($"    <tr><td class=\"label\">Data do Calculo:</td><td>{DateTime.Now:dd/MM/yyyy HH:mm}</td></tr>");
            sb.AppendLine($"    <tr><td class=\"label\">Metodo:</td><td>{_EscapeHtml(_MethodToString(_result.Method))}</td></tr>");
            sb.AppendLine($"    <tr><td class=\"label\">Pressao Inicial:</td><td>{_result.InitialPressure:F2} mca</td></tr>");
            sb.AppendLine($"    <tr><td class=\"label\">Total de Trechos:</td><td>{_result.Segments.Count}</td></tr>");
            sb.AppendLine("  </table>");
            sb.AppendLine("</section>");

            // --- Resumo ---
            sb.AppendLine("<section class=\"summary\">");
            sb.AppendLine("  <h2>Resumo</h2>");
            sb.AppendLine("  <div class=\"summary-cards\">");
            sb.AppendLine($"    <div class=\"card\"><span class=\"card-value\">{_result.TotalHeadLoss:F2}</span><span class=\"card-label\">Perda Total (mca)</span></div>");
            // The warning style is added below 5 mca of minimum pressure or above 3 m/s of maximum
            // velocity. For example, 4.80 gets "card card-warning" and 5.00 does not. These limits
            // match the lower bound in _FormatPressureCell and the limit in _FormatVelocityCell.
            sb.AppendLine($"    <div class=\"card{(_result.MinPressure < 5 ? " card-warning" : "")}\"><span class=\"card-value\">{_result.MinPressure:F2}</span><span class=\"card-label\">Pressao Minima (mca)</span></div>");
            sb.AppendLine($"    <div class=\"card{(_result.MaxVelocity > 3 ? " card-warning" : "")}\"><span class=\"card-value\">{_result.MaxVelocity:F2}</span><span class=\"card-label\">Velocidade Maxima (m/s)</span></div>");

            // Same fallback as the CSV summary: N/A when there is no critical point or it has no
            // node.
            string? criticalNameCard = "N/A";
            if (_result.CriticalPoint != null && _result.CriticalPoint.Node != null)
            {
                criticalNameCard = _result.CriticalPoint.Node.ElementName ?? "N/A";
            }
            // The critical card always uses the red style, even when it only shows N/A.
            sb.AppendLine($"    <div class=\"card card-critical\"><span class=\"card-value\">{_EscapeHtml(criticalNameCard)}</span><span class=\"card-label\">Ponto Critico</span></div>");

            sb.AppendLine("  </div>");
            sb.AppendLine("</section>");

            // --- Tabela de Trechos ---
            sb.AppendLine("<section class=\"data-section\">");
            sb.AppendLine("  <h2>Detalhamento por Trecho</h2>");
            // Eleven columns; the CSV's category, accumulated weight and critical-flag columns are
            // dropped, and the critical segment is marked through the row class instead.
            sb.AppendLine("  <table class=\"data-table\">");
            sb.AppendLine("    <thead>");
            sb.AppendLine("      <tr>");
            sb.AppendLine("        <th>#</th>");
            sb.AppendLine("        <th>Elemento</th>");
            sb.AppendLine("        <th>Material</th>");
            sb.AppendLine("        <th>DN (mm)</th>");
            sb.AppendLine("        <th>Comp. (m)</th>");
            sb.AppendLine("        <th>Vazao (L/s)</th>");
            sb.AppendLine("        <th>Vel. (m/s)</th>");
            sb.AppendLine("        <th>hf (mca)</th>");
            sb.AppendLine("        <th>hk (mca)</th>");
            sb.AppendLine("        <th>hT (mca)</th>");
            sb.AppendLine("        <th>P (mca)</th>");
            sb.AppendLine("      </tr>");
            sb.AppendLine("    </thead>");
            sb.AppendLine("    <tbody>");

            int trecho = 1;
            foreach (var seg in _result.Segments)
            {
                string elemento = seg.Node?.ElementName ?? "N/A";
                string material = seg.Material ?? "";
                // Reference comparison as in the CSV, so at most one row gets the critical-row
                // class.
                string critRow = _result.CriticalPoint != null && ReferenceEquals(seg, _result.CriticalPoint) ? " class=\"critical-row\"" : "";

                sb.AppendLine($"      <tr{critRow}>");
                sb.AppendLine($"        <td>{trecho}</td>");
                sb.AppendLine($"        <td class=\"elem-name\">{_EscapeHtml(elemento)}</td>");
                sb.AppendLine($"        <td>{_EscapeHtml(material)}</td>");
                sb.AppendLine($"        <td>{seg.Diameter:F1}</td>");
                sb.AppendLine($"        <td>{seg.Length:F2}</td>");
                sb.AppendLine($"        <td>{seg.FlowRate:F4}</td>");
                // Velocity and pressure cells are wrapped in spans whose classes are defined in
                // _GetCssStyles, so renaming a class means changing both places.
                sb.AppendLine($"        <td>{_FormatVelocityCell(seg.Velocity)}</td>");
                sb.AppendLine($"        <td>{seg.HeadLoss:F4}</td>");
                sb.AppendLine($"        <td>{seg.LocalLosses:F4}</td>");
                sb.AppendLine($"        <td>{seg.TotalLoss:F4}</td>");
                sb.AppendLine($"        <td>{_FormatPressureCell(seg.Pressure)}</td>");
                sb.AppendLine("      </tr>");

                trecho++;
            }

            sb.AppendLine("    </tbody>");
            sb.AppendLine("  </table>");
            sb.AppendLine("</section>");

            // --- Notas ---
            if (!string.IsNullOrEmpty(_notes))
            {
                sb.AppendLine("<section class=\"notes\">");
                sb.AppendLine("  <h2>Observacoes</h2>");
                // The whole note goes into one paragraph; line breaks in the text are not turned
                // into HTML breaks.
                sb.AppendLine($"  <p>{_EscapeHtml(_notes)}</p>");
                sb.AppendLine("</section>");
            }

            // --- Rodape ---
            sb.AppendLine("<footer>");
            // Captured once so the footer's date and time come from the same instant.
            DateTime now = DateTime.Now;
            sb.AppendLine($"  <p>Relatorio gerado em {now:dd/MM/yyyy} as {now:HH:mm} por <strong>ArtemisX Studio BIM</strong></p>");
            sb.AppendLine("  <p class=\"disclaimer\">Os resultados devem ser verificados por profissional habilitado conforme NBR 5626.</p>");
            sb.AppendLine("</footer>");

            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            // Overwrites any existing file at the path.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Grava os resultados do dimensionamento (vazao, peso, perda de carga, pressao)
        /// como parametros dos elementos Revit correspondentes.
        /// A gravacao ocorre dentro de uma Transaction propria.
        /// </summary>
        /// <param name="doc">Documento Revit onde os parametros serao gravados.</param>
        /// <exception cref="ArgumentNullException">Se doc for nulo.</exception>
        public void WriteParametersToModel(Document doc)
        {
            // Writes to the document passed here, not the one given to the constructor.
            if (doc == null)
            {
                throw new ArgumentNullException(nameof(doc));
            }

            // With nothing to write, returns without opening a transaction, so the model is
            // untouched.
            if (_result.Segments == null || _result.Segments.Count == 0)
            {
                return;
            }

            // Revit only allows model changes inside a started transaction; disposing it at the
            // end of the using block closes it either way.
            using (var trans = new Transaction(doc, "ArtemisX - Gravar Dimensionamento"))
            {
                trans.Start();

                try
                {
                    int saved = 0;

                    foreach (var seg in _result.Segments)
                    {
                        // Segments without a node or with a null or invalid element id are skipped
                        // silently.
                        if (seg.Node == null || seg.Node.ElementId == null
                            || seg.Node.ElementId == ElementId.InvalidElementId)
                        {
                            continue;
                        }

                        // GetElement gives null for an id that no longer resolves in this
                        // document, and such segments are skipped too.
                        Element? elem = doc.GetElement(seg.Node.ElementId);
                        if (elem == null)
                        {
                            continue;
                        }

                        // The four parameters are set independently, so a missing or read-only one
                        // returns false without stopping the others. The weight written is the
                        // node's HydraulicWeight, not the AccumulatedWeight shown in the CSV.
                        bool s1 = _TrySetParameter(elem, "Vazao_Dimensionada", seg.FlowRate);
                        bool s2 = _TrySetParameter(elem, "Peso_Hidraulico", seg.Node.HydraulicWeight);
                        bool s3 = _TrySetParameter(elem, "Perda_de_Carga", seg.TotalLoss);
                        bool s4 = _TrySetParameter(elem, "Pressao", seg.Pressure);

                        // An element counts as soon as at least one of its four parameters was
                        // set.
                        if (s1 || s2 || s3 || s4)
                        {
                            saved++;
                        }
                    }

                    // Commits even when no element accepted any value.
                    trans.Commit();
                }
                catch (Exception)
                {
                    // Any exception in the loop undoes every parameter change made so far in this
                    // transaction, then is rethrown to the caller.
                    if (trans.HasStarted() && !trans.HasEnded())
                    {
                        trans.RollBack();
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Tenta definir um parametro de um elemento Revit pelo nome.
        /// Suporta parametros do tipo Double e String.
        /// Nao lanca excecao - retorna false se o parametro nao existir
        /// ou for somente leitura.
        /// </summary>
        /// <param name="elem">Elemento Revit alvo.</param>
        /// <param name="paramName">Nome do parametro.</param>
        /// <param name="value">Valor numerico a ser gravado.</param>
        /// <returns>True se o parametro foi encontrado e definido; false caso contrario.</returns>
        private bool _TrySetParameter(Element elem, string paramName, double value)
        {
            // Guard for a null element or an empty name, returning false the same way as a missing
            // parameter.
            if (elem == null || string.IsNullOrEmpty(paramName))
            {
                return false;
            }

            try
            {
                // Lookup is by name on the element; null when no parameter has that name.
                Parameter? param = elem.LookupParameter(paramName);
                if (param == null)
                {
                    return false;
                }

                if (param.IsReadOnly)
                {
                    return false;
                }

                // Double parameters receive the value as given, with no unit conversion here.
                // String parameters get four decimals in invariant culture, so 1.5 becomes
                // "1.5000" regardless of the user's locale.
                if (param.StorageType == StorageType.Double)
                {
                    param.Set(value);
                    return true;
                }
                else if (param.StorageType == StorageType.String)
                {
                    param.Set(value.ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                }
            }
            catch (Exception)
            {
                // Parametro nao existe, eh somente leitura, ou formato incompativel - ignora.
            }

            // Reached for other storage types such as Integer or ElementId, and when Set threw.
            return false;
        }

        #endregion

        #region Private Helpers - Formatacao HTML

        /// <summary>
        /// Retorna os estilos CSS para o relatorio HTML.
        /// Layout otimizado para impressao.
        /// </summary>
        private string _GetCssStyles()
        {
            // Inserted verbatim into the style element; class names here must match those emitted
            // by GenerateHtmlReport and the cell formatters. The print block forces the header and
            // table-head background colours to print.
            return @"
            * { margin: 0; padding: 0; box-sizing: border-box; }
            body {
                font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
                font-size: 13px;
                color: #333;
                background: #fff;
                padding: 20px 30px;
                line-height: 1.5;
            }
            .header-bar {
                background: #1E50A0;
                color: #fff;
                padding: 18px 24px;
                display: flex;
                justify-content: space-between;
                align-items: center;
                border-radius: 4px 4px 0 0;
                margin-bottom: 0;
            }
            .header-bar h1 { font-size: 20px; font-weight: 600; }
            .brand { font-size: 13px; opacity: 0.85; letter-spacing: 0.5px; }
            h2 {
                font-size: 15px;
                color: #1E50A0;
                border-bottom: 2px solid #1E50A0;
                padding-bottom: 4px;
                margin: 24px 0 12px 0;
            }
            .project-info { margin-top: 0; }
            .info-table { border-collapse: collapse; }
            .info-table td { padding: 3px 12px 3px 0; }
            .info-table .label { font-weight: 600; color: #555; min-width: 180px; }
            .summary-cards {
                display: flex;
                gap: 16px;
                flex-wrap: wrap;
                margin: 12px 0;
            }
            .card {
                background: #F0F4FA;
                border: 1px solid #C8D6E8;
                border-radius: 6px;
                padding: 14px 20px;
                min-width: 160px;
                text-align: center;
            }
            .card-value { display: block; font-size: 22px; font-weight: 700; color: #1E50A0; }
            .card-label { display: block; font-size: 11px; color: #666; margin-top: 4px; text-transform: uppercase; letter-spacing: 0.3px; }
            .card-warning {
                background: #FFF3E0;
                border-color: #FFB74D;
            }
            .card-warning .card-value { color: #E65100; }
            .card-critical {
                background: #FFEBEE;
                border-color: #EF9A9A;
            }
            .card-critical .card-value { color: #C62828; font-size: 14px; }
            .data-table {
                border-collapse: collapse;
                width: 100%;
                font-size: 12px;
                margin: 8px 0;
            }
            .data-table th {
                background: #1E50A0;
                color: #fff;
                padding: 8px 6px;
                text-align: center;
                font-weight: 600;
                font-size: 11px;
                white-space: nowrap;
            }
            .data-table td {
                padding: 6px;
                text-align: center;
                border-bottom: 1px solid #E0E0E0;
            }
            .data-table td.elem-name { text-align: left; max-width: 200px; overflow: hidden; text-overflow: ellipsis; }
            .data-table tbody tr:nth-child(even) { background: #F8FAFC; }
            .data-table tbody tr:hover { background: #E8EEF6; }
            .critical-row { background: #FFF3E0 !important; }
            .critical-row td { color: #BF360C; font-weight: 600; }
            .pressure-ok { color: #2E7D32; }
            .pressure-low { color: #E65100; font-weight: 600; }
            .pressure-critical { color: #C62828; font-weight: 700; }
            .velocity-high { color: #E65100; font-weight: 600; }
            .notes { margin-top: 20px; }
            .notes p { background: #FFFDE7; border-left: 4px solid #FDD835; padding: 10px 14px; }
            footer {
                margin-top: 30px;
                padding-top: 12px;
                border-top: 1px solid #CCC;
                font-size: 11px;
                color: #888;
                text-align: center;
            }
            footer .disclaimer { font-style: italic; margin-top: 4px; font-size: 10px; }
            @media print {
                body { padding: 10px; font-size: 11px; }
                .header-bar { -webkit-print-color-adjust: exact; print-color-adjust: exact; }
                .data-table th { -webkit-print-color-adjust: exact; print-color-adjust: exact; }
                .summary-cards { page-break-inside: avoid; }
                .data-section { page-break-before: auto; }
            }";
        }

        /// <summary>
        /// Formata o texto de pressao em uma celula HTML com cor apropriada.
        /// Pressao abaixo de 10 mca eh destacada em laranja, abaixo de 5 mca em vermelho.
        /// </summary>
        private string _FormatPressureCell(double pressure)
        {
            // Three bands: 10 and above is ok, 5 up to just under 10 is low, and anything below 5,
            // negatives included, is critical. For example, 9.99 gives pressure-low and 4.2 gives
            // pressure-critical.
            string cssClass;
            if (pressure >= 10)
            {
                cssClass = "pressure-ok";
            }
            else if (pressure >= 5)
            {
                cssClass = "pressure-low";
            }
            else
            {
                cssClass = "pressure-critical";
            }

            return $"<span class=\"{cssClass}\">{pressure:F2}</span>";
        }

        /// <summary>
        /// Formata o texto de velocidade em uma celula HTML.
        /// Velocidade acima de 3 m/s eh destacada em laranja.
        /// </summary>
        private string _FormatVelocityCell(double velocity)
        {
            // Strictly greater than 3, so exactly 3.00 stays unstyled.
            if (velocity > 3)
            {
                return $"<span class=\"velocity-high\">{velocity:F2}</span>";
            }
            return $"{velocity:F2}";
        }

        /// <summary>
        /// Escapa caracteres especiais HTML para evitar XSS.
        /// </summary>
        private string _EscapeHtml(string text)
        {
            // Null and empty both give an empty string, so callers can pass possibly-null names.
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            // The ampersand is replaced first so the entities made by later replacements are not
            // escaped again; "A<B" becomes "A&lt;B", not "A&amp;lt;B".
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }

        /// <summary>
        /// Escapa caracteres problematicos em CSV (ponto-e-virgula, quebras de linha).
        /// </summary>
        private string _CsvSafe(string text)
        {
            // Null and empty both give an empty cell.
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            // Semicolons become commas and each CR or LF becomes a space, so "a;b\r\nc" becomes
            // "a,b  c" with two spaces.
            return text
                .Replace(";", ",")
                .Replace("\r", " ")
                .Replace("\n", " ");
        }

        /// <summary>
        /// Retorna o nome legivel do metodo de dimensionamento.
        /// </summary>
        private string _MethodToString(HydraulicMethod method)
        {
            // Known methods get hyphenated display names, and any other enum value falls back to
            // its identifier through ToString.
            switch (method)
            {
                case HydraulicMethod.HazenWilliams:
                    return "Hazen-Williams";
                case HydraulicMethod.FairWhippleHsiao:
                    return "Fair-Whipple-Hsiao";
                case HydraulicMethod.DarcyWeisbach:
                    return "Darcy-Weisbach";
                default:
                    return method.ToString();
            }
        }

        #endregion
    }
}
