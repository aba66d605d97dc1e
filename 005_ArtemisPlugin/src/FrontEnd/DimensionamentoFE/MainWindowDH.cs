/*
 * Runs the cold-water sizing workflow in a window that stays open beside Revit. Analisar builds a
 * NetworkAnalyzer from the document, Calcular runs a HydraulicEngine from its root node and keeps
 * the DimensionamentoResult, and Gravar or the exports hand that result to ReportGenerator.
 * _analyzer and _resultado gate the order: Calcular and Comparar need an analysed network with a
 * root, Gravar and the exports need a result, and a new analysis clears the old result. Analysis,
 * calculation, comparison and parameter writing are queued through the external event, while
 * preferences and file exports run directly on the click.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Produtividade;
using DimensionamentoHidraulico;

namespace Artemis.FrontEnd.DimensionamentoFE
{
    /// <summary>
    /// Janela (modeless) do Dimensionamento Hidraulico de agua fria: le a rede do modelo
    /// (NetworkAnalyzer), calcula (HydraulicEngine) e gera CSV/HTML ou grava os parametros
    /// (ReportGenerator), com as escolhas guardadas em HydraulicPreferences. O que toca o
    /// modelo roda pelo ArtemisRequestHandler + ExternalEvent.
    /// </summary>
    public class MainWindowDH : Window
    {
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        /// <summary>
        /// One handler and one ExternalEvent serve every model-touching button; _NoRevit sets the
        /// action to run and then raises the event.
        /// </summary>
        private readonly ArtemisRequestHandler _handler = new ArtemisRequestHandler();
        private readonly ExternalEvent _exEvent;

        /// <summary>
        /// Loaded at start-up, overwritten from the form before each action, and replaced as a
        /// whole by an import.
        /// </summary>
        private HydraulicPreferences _prefs;
        private NetworkAnalyzer _analyzer;
        /// <summary>
        /// Null until Calcular finishes and reset to null by each new analysis, so Gravar and the
        /// exports never pair a result with a different network.
        /// </summary>
        private DimensionamentoResult _resultado;

        private ComboBox _cbMetodo, _cbMaterial;
        private TextBox _txtPressao, _txtVelMax, _txtRaio, _txtSaida;
        private CheckBox _chkVirtuais;

        public MainWindowDH(Document doc, UIDocument uidoc)
        {
            _doc = doc;
            _uidoc = uidoc;
            // The event is created in the constructor, which runs inside the command's API
            // context; later clicks only raise it.
            _exEvent = ExternalEvent.Create(_handler);
            _prefs = HydraulicPreferences.Load();
            // _Montar creates the controls that _PreencherCampos fills, so this order is required.
            _Montar();
            _PreencherCampos();
        }

        // === Construcao da janela ===

        private void _Montar()
        {
            ProdutividadeUI.ConfigurarJanela(this, "Dimensionamento Hidraulico", 1180, 760);
            // MontarChrome returns the grid that holds the content; everything below is added
            // under it.
            Grid chrome = ProdutividadeUI.MontarChrome(this);

            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            chrome.Children.Add(root);

            Border header = ProdutividadeUI.MontarHeader(this, "Dimensionamento Hidraulico",
                "Agua fria (NBR 5626): analisa a rede do modelo, calcula perdas e pressoes e gera os relatorios.");
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            Grid body = new Grid { Margin = new Thickness(22, 18, 22, 18) };
            // A fixed 360-pixel settings column on the left and an output column that takes the
            // remaining width.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            Border cardCfg = ProdutividadeUI.Card(16);
            cardCfg.Margin = new Thickness(0, 0, 8, 0);
            StackPanel cfg = new StackPanel();
            // The settings stack sits in a scroll viewer so the lower buttons stay reachable when
            // the window is shorter than the list.
            cardCfg.Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = cfg };
            Grid.SetColumn(cardCfg, 0);
            body.Children.Add(cardCfg);

            cfg.Children.Add(ProdutividadeUI.TituloSecao("Preferencias"));
            cfg.Children.Add(ProdutividadeUI.Label("Metodo de perda de carga"));
            _cbMetodo = ProdutividadeUI.ComboBoxModerno();
            _cbMetodo.ItemsSource = Enum.GetValues(typeof(HydraulicMethod));
            cfg.Children.Add(_Espacar(_cbMetodo));
            cfg.Children.Add(ProdutividadeUI.Label("Material (Unknown = detectar pelo tipo do tubo)"));
            _cbMaterial = ProdutividadeUI.ComboBoxModerno();
            _cbMaterial.ItemsSource = Enum.GetValues(typeof(PipeMaterial));
            // Unknown is pre-selected; its label says the material is then detected from the pipe
            // type. The material is not stored in the preferences and is read from this list on
            // each Calcular.
            _cbMaterial.SelectedItem = PipeMaterial.Unknown;
            cfg.Children.Add(_Espacar(_cbMaterial));
            cfg.Children.Add(ProdutividadeUI.Label("Pressao inicial (mca)"));
            cfg.Children.Add(_Espacar(_txtPressao = ProdutividadeUI.TextBoxNumerico()));
            cfg.Children.Add(ProdutividadeUI.Label("Velocidade maxima (m/s)"));
            cfg.Children.Add(_Espacar(_txtVelMax = ProdutividadeUI.TextBoxNumerico()));
            cfg.Children.Add(ProdutividadeUI.Label("Raio de busca de conexoes (mm)"));
            cfg.Children.Add(_Espacar(_txtRaio = ProdutividadeUI.TextBoxNumerico()));
            _chkVirtuais = new CheckBox { Content = "Considerar conexoes virtuais", Foreground = ProdutividadeUI.Texto(), Margin = new Thickness(0, 0, 0, 12) };
            cfg.Children.Add(_chkVirtuais);

            cfg.Children.Add(ProdutividadeUI.TituloSecao("Dimensionamento"));
            // The numbers on the buttons show the required order; the handlers enforce it with
            // _TemRede and _TemResultado.
            cfg.Children.Add(_Botao(ProdutividadeUI.BotaoPrimario("1. Analisar rede", 300), _Analisar));
            cfg.Children.Add(_Botao(ProdutividadeUI.BotaoVerde("2. Calcular", 300), _Calcular));
            cfg.Children.Add(_Botao(ProdutividadeUI.BotaoSecundario("Comparar metodos", 300), _Comparar));
            cfg.Children.Add(_Botao(ProdutividadeUI.BotaoSecundario("Gravar parametros no modelo", 300), _Gravar));
            cfg.Children.Add(_Botao(ProdutividadeUI.BotaoSecundario("Exportar CSV (Excel)...", 300), () => _Exportar(false)));
            cfg.Children.Add(_Botao(ProdutividadeUI.BotaoSecundario("Exportar HTML...", 300), () => _Exportar(true)));

            cfg.Children.Add(ProdutividadeUI.TituloSecao("Arquivo de preferencias"));
            cfg.Children.Add(_Botao(ProdutividadeUI.BotaoSecundario("Salvar como padrao", 300), _SalvarPrefs));
            cfg.Children.Add(_Botao(ProdutividadeUI.BotaoSecundario("Exportar preferencias...", 300), _ExportarPrefs));
            cfg.Children.Add(_Botao(ProdutividadeUI.BotaoSecundario("Importar preferencias...", 300), _ImportarPrefs));

            Border cardSaida = ProdutividadeUI.Card(16);
            cardSaida.Margin = new Thickness(8, 0, 0, 0);
            // Read-only, unwrapped monospace box so the fixed-width columns from _Resumo and
            // _Comparar stay aligned, with both scroll bars for wide tables.
            _txtSaida = new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Background = ProdutividadeUI.BgCard(),
                Foreground = ProdutividadeUI.Texto(),
                BorderThickness = new Thickness(0),
                Text = "Clique em \"Analisar rede\" para ler a rede hidraulica do modelo.",
            };
            cardSaida.Child = _txtSaida;
            Grid.SetColumn(cardSaida, 1);
            body.Children.Add(cardSaida);
        }

        private static FrameworkElement _Espacar(FrameworkElement e)
        {
            e.Margin = new Thickness(0, 0, 0, 10);
            return e;
        }

        /// <summary>
        /// Wraps each button action in a try/catch that turns any exception, such as a
        /// FormatException from _Numero, into a message box. Actions queued by _NoRevit run later,
        /// when Revit handles the event, so this catch covers only the checks and the queueing.
        /// </summary>
        private static Button _Botao(Button b, Action acao)
        {
            b.Margin = new Thickness(0, 0, 0, 8);
            b.HorizontalAlignment = HorizontalAlignment.Left;
            b.Click += (s, e) =>
            {
                try { acao(); }
                catch (Exception ex) { MessageBox.Show("Erro: " + ex.Message, "ArtemisX"); }
            };
            return b;
        }

        // === Preferencias ===

        private void _PreencherCampos()
        {
            // Numbers are written with the current culture so that _Numero reads them back on its
            // first parse attempt.
            _cbMetodo.SelectedItem = _prefs.PreferredMethod;
            _txtPressao.Text = _prefs.InitialPressure.ToString(CultureInfo.CurrentCulture);
            _txtVelMax.Text = _prefs.MaxVelocity.ToString(CultureInfo.CurrentCulture);
            _txtRaio.Text = _prefs.SearchRadius.ToString(CultureInfo.CurrentCulture);
            _chkVirtuais.IsChecked = _prefs.ConsiderVirtualConnections;
        }

        private void _LerCampos()
        {
            // Copies the form into _prefs in place; each action calls this first so the engine
            // uses what is on screen even if it was never saved. If a field fails to parse, the
            // fields before it have already been copied.
            _prefs.PreferredMethod = (HydraulicMethod)_cbMetodo.SelectedItem;
            _prefs.InitialPressure = _Numero(_txtPressao);
            _prefs.MaxVelocity = _Numero(_txtVelMax);
            _prefs.SearchRadius = _Numero(_txtRaio);
            _prefs.ConsiderVirtualConnections = _chkVirtuais.IsChecked == true;
        }

        /// <summary>
        /// Tries the user's culture first, then the invariant culture with commas turned into dots.
        /// Under en-US, "1,5" fails the first parse because Float allows no group separators, then
        /// becomes "1.5" and gives 1.5; under pt-BR it gives 1.5 directly. Blank or other text
        /// throws, and _Botao shows the message.
        /// </summary>
        private static double _Numero(TextBox t)
        {
            string s = (t.Text ?? "").Trim();
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)) return v;
            if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            throw new FormatException("Valor invalido: \"" + s + "\"");
        }

        private void _SalvarPrefs()
        {
            // The form is read first so the saved defaults match what is on screen.
            _LerCampos();
            _prefs.Save();
            MessageBox.Show("Preferencias salvas.", "ArtemisX");
        }

        private void _ExportarPrefs()
        {
            // Exports the current form values, not the last saved defaults.
            _LerCampos();
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Preferencias (*.cfg)|*.cfg", FileName = "dimensionamento_prefs.cfg" };
            if (dlg.ShowDialog(this) != true) return;
            _prefs.ExportTo(dlg.FileName);
            MessageBox.Show("Preferencias exportadas para:\n" + dlg.FileName, "ArtemisX");
        }

        private void _ImportarPrefs()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Preferencias (*.cfg)|*.cfg" };
            if (dlg.ShowDialog(this) != true) return;
            // The imported object replaces _prefs as a whole, including CustomFixtures, which has
            // no field on the form; it becomes the default only through Salvar como padrao.
            _prefs = HydraulicPreferences.ImportFrom(dlg.FileName);
            _PreencherCampos();
        }

        // === Dimensionamento (o que toca o modelo vai pelo ExternalEvent) ===

        private void _NoRevit(Action acao)
        {
            // The action ignores the UIApplication the handler passes and closes over this
            // window's fields instead; it runs when Revit next calls the handler, not during this
            // method.
            _handler.ActionToExecute = app => acao();
            _exEvent.Raise();
        }

        private void _Analisar()
        {
            _LerCampos();
            _NoRevit(() =>
            {
                // A fresh analyzer is stored only after AnalyzeNetwork returns, so a failed
                // analysis leaves the previous network in place.
                var analyzer = new NetworkAnalyzer(_doc);
                analyzer.AnalyzeNetwork(_prefs.SearchRadius, _prefs.CustomFixtures, _prefs.ConsiderVirtualConnections);
                _analyzer = analyzer;
                // Any earlier result belongs to the old network and is dropped.
                _resultado = null;
                _txtSaida.Text = analyzer.GetNetworkSummary()
                    + $"\nConexoes virtuais: {analyzer.VirtualConnections.Count}";
            });
        }

        private bool _TemRede()
        {
            // RootNode is null both when no analysis has run and when the analysis found no root,
            // and either case blocks calculation.
            if (_analyzer?.RootNode != null) return true;
            MessageBox.Show("Analise a rede primeiro (nenhuma raiz encontrada).", "ArtemisX");
            return false;
        }

        private bool _TemResultado()
        {
            if (_resultado != null) return true;
            MessageBox.Show("Calcule o dimensionamento primeiro.", "ArtemisX");
            return false;
        }

        private void _Calcular()
        {
            if (!_TemRede()) return;
            _LerCampos();
            // Read before queueing and captured by the lambda.
            var material = (PipeMaterial)_cbMaterial.SelectedItem;
            _NoRevit(() =>
            {
                // Each run builds a new engine over the analysed nodes; only its result is kept.
                var engine = new HydraulicEngine(_doc, _analyzer.RootNode, _analyzer.AllNodes);
                _resultado = engine.Calculate(_prefs.PreferredMethod, _prefs.InitialPressure, material);
                _txtSaida.Text = _Resumo(_resultado);
            });
        }

        private void _Comparar()
        {
            if (!_TemRede()) return;
            _LerCampos();
            _NoRevit(() =>
            {
                var engine = new HydraulicEngine(_doc, _analyzer.RootNode, _analyzer.AllNodes);
                var sb = new StringBuilder("=== COMPARACAO DE METODOS ===\n\n");
                // Header widths 20, 18, 20 and 14 match the row format below, so each method's
                // critical pressure, total loss and maximum velocity line up under their titles.
                sb.AppendLine($"{"Metodo",-20}{"P critico (mca)",18}{"Perda total (mca)",20}{"V max (m/s)",14}");
                foreach (var c in engine.CompareAllMethods(_prefs.InitialPressure))
                    sb.AppendLine($"{c.Method,-20}{c.CriticalPointPressure,18:F2}{c.TotalHeadLoss,20:F3}{c.MaxVelocity,14:F2}");
                _txtSaida.Text = sb.ToString();
            });
        }

        private void _Gravar()
        {
            if (!_TemResultado()) return;
            _NoRevit(() =>
            {
                // Uses the nodes of the analysis that produced _resultado, since a newer analysis
                // would have cleared the result.
                new ReportGenerator(_resultado, _analyzer.AllNodes, _doc).WriteParametersToModel(_doc);
                MessageBox.Show("Vazao_Dimensionada, Peso_Hidraulico, Perda_de_Carga e Pressao gravados nos elementos que tem esses parametros.", "ArtemisX — Concluido");
            });
        }

        private void _Exportar(bool html)
        {
            if (!_TemResultado()) return;
            // Runs directly on the click rather than through the external event; only a file is
            // written.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = html ? "HTML (*.html)|*.html" : "CSV (*.csv)|*.csv",
                FileName = "Dimensionamento Hidraulico" + (html ? ".html" : ".csv"),
            };
            if (dlg.ShowDialog(this) != true) return;

            // Notes takes the maximum velocity stored in _prefs; this method does not call
            // _LerCampos, so it is the value read by the last action.
            var rel = new ReportGenerator(_resultado, _analyzer.AllNodes, _doc)
            {
                Notes = $"NBR 5626. Velocidade maxima admissivel: {_prefs.MaxVelocity:F2} m/s."
            };
            if (html) rel.GenerateHtmlReport(dlg.FileName);
            else rel.GenerateExcel(dlg.FileName);
            MessageBox.Show("Relatorio gravado em:\n" + dlg.FileName, "ArtemisX — Concluido");
        }

        private string _Resumo(DimensionamentoResult r)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"=== DIMENSIONAMENTO ({r.Method}) ===");
            sb.AppendLine($"Pressao inicial: {r.InitialPressure:F2} mca   Perda total: {r.TotalHeadLoss:F3} mca");
            sb.AppendLine($"Pressao minima:  {r.MinPressure:F2} mca   Velocidade maxima: {r.MaxVelocity:F2} m/s");
            // Shows N/A when the result has no critical point or that point has no node.
            sb.AppendLine($"Ponto critico:   {r.CriticalPoint?.Node?.ElementName ?? "N/A"}");
            sb.AppendLine();
            sb.AppendLine($"{"Elemento",-32}{"DN",7}{"Q L/s",9}{"V m/s",8}{"hT mca",9}{"P mca",9}{"DN sug.",9}  Avisos");
            foreach (var s in r.Segments)
            {
                // The segment's material is stored as text; when it names no PipeMaterial value,
                // TryParse leaves mat at the enum's default.
                Enum.TryParse(s.Material, out PipeMaterial mat);
                // Suggests a nominal diameter from the segment flow and the form's maximum
                // velocity, printed beside the current DN.
                double sugerido = NominalDiameterTable.SuggestDiameter(s.FlowRate, _prefs.MaxVelocity, mat);
                // "velocidade " is added when the segment exceeds the maximum velocity and
                // "pressao" when its pressure fails CheckPressureLimits; both appear when both
                // apply.
                string avisos = (s.Velocity > _prefs.MaxVelocity ? "velocidade " : "")
                              + (!HydraulicEngine.CheckPressureLimits(s.Pressure) ? "pressao" : "");
                string nome = s.Node?.ElementName ?? "";
                // Names longer than 30 characters are cut to 30 so they fit the 32-wide column and
                // leave two spaces before DN.
                if (nome.Length > 30) nome = nome.Substring(0, 30);
                sb.AppendLine($"{nome,-32}{s.Diameter,7:F1}{s.FlowRate,9:F3}{s.Velocity,8:F2}{s.TotalLoss,9:F3}{s.Pressure,9:F2}{sugerido,9:F0}  {avisos}");
            }
            return sb.ToString();
        }
    }
}
