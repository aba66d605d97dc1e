/*
 * Lists every named material of a linked Revit document, one row each, and writes each edit at
 * once into LinkOverrideStore under the link instance's numeric id and the material name. A row's
 * starting color comes from a stored override, then the material's own color, then a fixed gray,
 * and its checkbox reflects the stored visibility. Picks from the palette and from the library
 * both go through one per-row action that stores the color, repaints the swatch and sets Aplicado.
 * A library pick also stores metalness and roughness. There is no apply step, so Fechar only
 * closes the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.Exportar.Sketchfab;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Exportar
{
    /// <summary>
    /// "Editar materiais" de um vínculo RVT (menu "..." da janela de exportação): uma linha por
    /// material do documento vinculado, com a cor (paleta ou biblioteca de materiais), o PBR da
    /// biblioteca e a visibilidade. Grava em LinkOverrideStore, que GlbExportContext lê pelo nome
    /// do material. Aplicado fica verdadeiro quando algo mudou.
    /// </summary>
    public class EditarCoresVinculoWindow : Window
    {
        /// <summary>
        /// Key of the link instance; every store read and write made by this window pairs it with a
        /// material name.
        /// </summary>
        private readonly long _linkId;

        /// <summary>
        /// Turns true on the first edit in any row and is never reset, even if the user puts a
        /// value back.
        /// </summary>
        public bool Aplicado { get; private set; }

        public EditarCoresVinculoWindow(Document doc, RevitLinkInstance link, string nomeVinculo)
        {
            _linkId = ElementIdCompat.ValorId(link.Id);
            Title = "ArtemisX — Materiais do vínculo " + nomeVinculo;
            Width = 560;
            Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = ArtemisTheme.FundoJanelaBrush;
            FontFamily = new FontFamily("Segoe UI");

            var raiz = new DockPanel { Margin = new Thickness(16) };
            var cab = new TextBlock
            {
                Text = "Clique na cor para trocá-la, use a biblioteca para um material de referência ou desmarque para não exportar.",
                TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 0, 0, 10)
            };
            DockPanel.SetDock(cab, Dock.Top);
            raiz.Children.Add(cab);

            // IsCancel also lets Escape close the window, without any extra handling.
            var btnFechar = new Button { Content = "Fechar", IsCancel = true, Padding = new Thickness(16, 6, 16, 6), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            btnFechar.Click += (s, e) => Close();
            DockPanel.SetDock(btnFechar, Dock.Bottom);
            raiz.Children.Add(btnFechar);

            var lista = new StackPanel();
            var docVinc = link.GetLinkDocument();
            // A link that is not loaded gives a null document and so an empty list. Unnamed
            // materials are skipped because the name is the store key, and the rows are sorted by
            // name.
            var materiais = docVinc == null ? new System.Collections.Generic.List<Material>()
                : new FilteredElementCollector(docVinc).OfClass(typeof(Material)).Cast<Material>()
                    .Where(m => !string.IsNullOrEmpty(m.Name)).OrderBy(m => m.Name).ToList();
            foreach (var m in materiais) lista.Children.Add(_Linha(m));
            // One message covers both an unloaded link and a link with no named materials.
            if (materiais.Count == 0)
                lista.Children.Add(new TextBlock { Text = "O vínculo não está carregado ou não tem materiais.", FontStyle = FontStyles.Italic, Foreground = ArtemisTheme.TextoDicaBrush });
            // Added last, so the DockPanel's last-child fill gives the scrolling list the space
            // left between header and button.
            raiz.Children.Add(new ScrollViewer { Content = lista, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            Content = raiz;
        }

        /// <summary>
        /// Builds one grid row: visibility checkbox, color swatch, name and library button, all
        /// keyed by the material's name.
        /// </summary>
        private UIElement _Linha(Material mat)
        {
            string nome = mat.Name;
            // Order of precedence: stored override, then Material.Color, then 180,180,180. A
            // material colored 255,0,0 with no override starts red.
            byte[] cor = LinkOverrideStore.GetCorMaterial(_linkId, nome)
                ?? (mat.Color != null ? new[] { mat.Color.Red, mat.Color.Green, mat.Color.Blue } : new byte[] { 180, 180, 180 });

            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // IsChecked is set before the handlers are attached, so drawing the row does not write
            // visibility back to the store.
            var chk = new CheckBox { IsChecked = LinkOverrideStore.GetVisivelMaterial(_linkId, nome), VerticalAlignment = VerticalAlignment.Center, ToolTip = "Exportar este material" };
            chk.Checked += (s, e) => { LinkOverrideStore.SetVisivelMaterial(_linkId, nome, true); Aplicado = true; };
            chk.Unchecked += (s, e) => { LinkOverrideStore.SetVisivelMaterial(_linkId, nome, false); Aplicado = true; };
            grid.Children.Add(chk);

            var swatch = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(5), Margin = new Thickness(8, 0, 8, 0),
                BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(cor[0], cor[1], cor[2])), ToolTip = "Trocar a cor"
            };
            // Shared by the palette and library paths so that storing the color, repainting and
            // setting Aplicado always happen together.
            Action<byte, byte, byte> aplicarCor = (r, g, b) =>
            {
                LinkOverrideStore.SetCorMaterial(_linkId, nome, r, g, b);
                swatch.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
                Aplicado = true;
            };
            swatch.MouseLeftButtonUp += (s, e) =>
            {
                // The palette opens on the swatch's current color, which is the last color picked
                // in this window rather than the one read when the row was built.
                var atual = ((SolidColorBrush)swatch.Background).Color;
                var paleta = new PaletaCoresWindow(atual.R, atual.G, atual.B) { Owner = this };
                // Cancelling the palette changes nothing in the store.
                if (paleta.ShowDialog() != true) return;
                var (r, g, b) = paleta.CorEscolhida;
                aplicarCor(r, g, b);
            };
            Grid.SetColumn(swatch, 1);
            grid.Children.Add(swatch);

            var lbl = new TextBlock { Text = nome, FontSize = 12, Foreground = ArtemisTheme.TextoCorpoBrush, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(lbl, 2);
            grid.Children.Add(lbl);

            var btnBib = new Button { Content = "Biblioteca...", Padding = new Thickness(10, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center };
            btnBib.Click += (s, e) =>
            {
                var bib = new BibliotecaMateriaisWindow { Owner = this };
                // Success is judged only by Selecionado, not by the dialog result.
                bib.ShowDialog();
                if (bib.Selecionado == null) return;
                var item = bib.Selecionado;
                // A library item sets color and PBR together. With Metalicidade 0 and Brilho 0.8,
                // the stored metalness is 0 and the roughness is 0.2.
                aplicarCor(item.R, item.G, item.B);
                // Brilho 1 = espelhado → rugosidade mínima.
                LinkOverrideStore.SetPbrMaterial(_linkId, nome, (float)item.Metalicidade, (float)(1.0 - item.Brilho));
            };
            Grid.SetColumn(btnBib, 3);
            grid.Children.Add(btnBib);
            return grid;
        }
    }
}
