/*
 * Builds the preferences page as a scrolling list of labelled rows: eight view-name patterns and
 * six view template names, each starting from the value ArtemisConfig currently gives. Every row
 * ends in a TextBox registered in _campos under its key. That map is what ColetarValores, Salvar
 * and CarregarEmMemoria read and write. Name patterns keep their text in a hidden TextBox that the
 * chips editor is built around, while template names use a visible TextBox.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Familias;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Preferencias
{
    /// <summary>
    /// Seção "Preferências": padrões de nome das vistas (nome_*, editados com NomeChipsCtrl) e nomes dos
    /// modelos de vista (tmpl_*), as chaves que ArtemisConfig lê ao criar vistas.
    /// </summary>
    public class PreferenciasPage
    {
        /// <summary>
        /// Pairs of settings key and row label; the key is also the key in _campos and in the file.
        /// </summary>
        private static readonly string[][] NOMES =
        {
            new[] { "nome_planta_hid", "Planta hidráulica" }, new[] { "nome_planta_esg", "Planta sanitária" },
            new[] { "nome_depend_hid", "Dependente hidráulica" }, new[] { "nome_depend_esg", "Dependente sanitária" },
            new[] { "nome_corte_hid", "Corte hidráulico" }, new[] { "nome_corte_esg", "Corte sanitário" },
            new[] { "nome_3d_hid", "3D hidráulico" }, new[] { "nome_3d_esg", "3D sanitário" },
        };
        private static readonly string[][] MODELOS =
        {
            new[] { "tmpl_hid_prancha", "Modelo planta hidráulica" }, new[] { "tmpl_esg_prancha", "Modelo planta sanitária" },
            new[] { "tmpl_hid_corte", "Modelo corte hidráulico" }, new[] { "tmpl_esg_corte", "Modelo corte sanitário" },
            new[] { "tmpl_hid_3d", "Modelo 3D hidráulico" }, new[] { "tmpl_esg_3d", "Modelo 3D sanitário" },
        };

        private readonly Dictionary<string, TextBox> _campos = new Dictionary<string, TextBox>();
        private readonly StackPanel _root = new StackPanel { Margin = new Thickness(16) };
        private readonly ScrollViewer _scroll;

        public PreferenciasPage()
        {
            // The ScrollViewer wraps _root and is what GetContent returns.
            _scroll = new ScrollViewer { Content = _root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            _root.Children.Add(LayoutHelper.MakeSectionLabel("Nomes das vistas"));
            foreach (var n in NOMES)
            {
                // The hidden box holds the pattern text that Salvar writes; the chips start from
                // tokens parsed out of it.
                var oculto = new TextBox { Text = _ValorAtual(n[0]), Visibility = Visibility.Collapsed };
                var chips = new NomeChipsCtrl(n[0], oculto) { Tokens = NomeChipsCtrl.ParsearPadrao(oculto.Text) };
                _Linha(n[1], chips.Construir());
                // Added after its row and collapsed, so it takes no space in the layout.
                _root.Children.Add(oculto);
                _campos[n[0]] = oculto;
            }
            _root.Children.Add(LayoutHelper.MakeDica("Arraste {area}, {subarea} e {detalhe} para montar o nome."));
            _root.Children.Add(LayoutHelper.MakeSectionLabel("Modelos de vista"));
            foreach (var m in MODELOS)
            {
                var txt = new TextBox { Text = _ValorAtual(m[0]), Padding = new Thickness(4, 2, 4, 2) };
                _Linha(m[1], txt);
                _campos[m[0]] = txt;
            }
        }

        // O valor que ArtemisConfig usa hoje (gravado ou o padrão dele).
        private static string _ValorAtual(string chave) => chave switch
        {
            "nome_planta_hid" => ArtemisConfig.NomePlantaHid, "nome_planta_esg" => ArtemisConfig.NomePlantaEsg,
            "nome_depend_hid" => ArtemisConfig.NomeDependHid, "nome_depend_esg" => ArtemisConfig.NomeDependEsg,
            "nome_corte_hid" => ArtemisConfig.NomeCorteHid, "nome_corte_esg" => ArtemisConfig.NomeCorteEsg,
            "nome_3d_hid" => ArtemisConfig.Nome3DHid, "nome_3d_esg" => ArtemisConfig.Nome3DEsg,
            "tmpl_hid_prancha" => ArtemisConfig.TemplateHidPrancha, "tmpl_esg_prancha" => ArtemisConfig.TemplateEsgPrancha,
            "tmpl_hid_corte" => ArtemisConfig.TemplateHidCorte, "tmpl_esg_corte" => ArtemisConfig.TemplateEsgCorte,
            "tmpl_hid_3d" => ArtemisConfig.TemplateHid3D, "tmpl_esg_3d" => ArtemisConfig.TemplateEsg3D,
            _ => ""
        };

        /// <summary>
        /// The label column is fixed at 200 wide; the editor, as the last DockPanel child, fills
        /// the rest.
        /// </summary>
        private void _Linha(string rotulo, UIElement editor)
        {
            var linha = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            linha.Children.Add(new TextBlock { Text = rotulo, Width = 200, VerticalAlignment = VerticalAlignment.Center });
            linha.Children.Add(editor);
            _root.Children.Add(linha);
        }

        public UIElement GetContent() => _scroll;

        /// <summary>
        /// A null Text is saved as an empty string.
        /// </summary>
        public Dictionary<string, string> ColetarValores() => _campos.ToDictionary(kv => kv.Key, kv => kv.Value.Text ?? "");

        /// <summary>
        /// Each key is passed with "=" appended, alongside one entry per field.
        /// </summary>
        public void Salvar() =>
            PreferenciasCfg.Gravar(_campos.Keys.Select(k => k + "=").ToArray(),
                ColetarValores().Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value)));

        /// <summary>Mostra os valores de um arquivo de preferências sem gravá-los (só visualização).</summary>
        public void CarregarEmMemoria(string arquivo)
        {
            // Each line splits at its first '='. Lines with no '=' or starting with one are
            // skipped, as are unknown keys, and the value is trimmed: "tmpl_hid_3d = X " sets the
            // tmpl_hid_3d box to "X".
            foreach (var l in File.ReadAllLines(arquivo))
            {
                int eq = l.IndexOf('=');
                if (eq > 0 && _campos.TryGetValue(l.Substring(0, eq).Trim(), out var txt))
                    txt.Text = l.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Carrega os valores de um arquivo de preferências e os grava em preferencias.cfg.</summary>
        public void ImportarDeArquivo(string arquivo)
        {
            // Loading fills the boxes first, so Salvar then writes the imported values.
            CarregarEmMemoria(arquivo);
            Salvar();
        }
    }
}
