using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.Exportar.IFCColorido;
using Artemis.Exportar.Sketchfab;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WpfColor = System.Windows.Media.Color;

namespace Artemis.FrontEnd.Exportar
{
    // Peças da janela base que as outras partes chamam: carga dos dados, lista de
    // sistemas/tipos, painel de vínculos RVT, botões do rodapé e do cabeçalho, ícones.
    public abstract partial class ExportColoridoWindowBase
    {
        // ==================================================================
        // dados e lista
        // ==================================================================

        /// <summary>Sistemas e tipos de tubo em uso na vista de exportação, com as cores da fonte escolhida.</summary>
        private void _CarregarDados()
        {
            _sistemas = ColetarSistemasAtivosAction.Execute(_doc, _view3D);
            _tipos = ColetarTiposTuboAtivosAction.Execute(_doc, _view3D);
            // Colours are reapplied right after both lists are reloaded, so the new entries get
            // the colours of the chosen source.
            _ReaplicarCoresAgora();
        }

        /// <summary>Redesenha a lista da aba ativa (Por Sistema MEP = 0, Por Família = 1).</summary>
        private void _RenderizarLista()
        {
            // The host is null until the window builds it. A call made earlier does nothing.
            if (_listaHost == null) return;
            _listaHost.Children.Clear();
            if (_abaAtiva == 0)
            {
                foreach (var s in _sistemas) _listaHost.Children.Add(_CriarLinhaSistema(s));
                // The empty message is added only when the loop added no rows, so it never appears
                // next to rows.
                if (_sistemas.Count == 0) _listaHost.Children.Add(_CriarMensagemVazia("Nenhum tubo com sistema MEP na vista de exportação."));
            }
            else
            {
                foreach (var t in _tipos) _listaHost.Children.Add(_CriarLinhaTipo(t));
                if (_tipos.Count == 0) _listaHost.Children.Add(_CriarMensagemVazia("Nenhum tipo de tubo na vista de exportação."));
            }
            // The count is refreshed only once its label exists.
            if (_lblContagem != null) _AtualizarContagem();
        }

        // ==================================================================
        // vínculos RVT
        // ==================================================================

        private UIElement _BuildPainelVinculos()
        {
            var painel = new Grid { Margin = new Thickness(9, 18, 9, 18) };
            painel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            painel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            painel.Children.Add(_SectionHeader("Vínculos RVT",
                "Marque os vínculos que entram na exportação. Desmarcar oculta o vínculo na vista 3D de exportação."));

            _stkVinculos = new StackPanel();
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _stkVinculos
            };
            Grid.SetRow(scroll, 1);
            painel.Children.Add(scroll);

            _PopularListaVinculos();
            return painel;
        }

        /// <summary>Um card por RevitLinkInstance: marcar/desmarcar, ícone da disciplina, nome, status e menu "...".</summary>
        private void _PopularListaVinculos()
        {
            if (_stkVinculos == null) return;
            _stkVinculos.Children.Clear();
            // The map is cleared together with the cards so a rebuild never leaves checkboxes of
            // removed cards keyed by their link id.
            _chkPorLink.Clear();

            var links = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>().OrderBy(l => l.Name).ToList();
            if (links.Count == 0)
            {
                _stkVinculos.Children.Add(_CriarMensagemVazia("Nenhum vínculo RVT no projeto."));
                return;
            }

            foreach (var li in links)
            {
                long id = ElementIdCompat.ValorId(li.Id);
                // GetLinkDocument returns null when the link is not loaded. Such a link gets an
                // unchecked, disabled checkbox and a disabled "..." menu.
                bool disponivel = li.GetLinkDocument() != null;
                // With no export 3D view, every link counts as visible. Otherwise a link hidden in
                // that view starts unchecked.
                bool visivel = _view3D == null || !li.IsHidden(_view3D);
                var estilo = _ResolverEstiloVinculo(li.Name);

                var card = _CriarCardModerno();
                var grid = new Grid();
                // Columns 0 to 4 hold the checkbox, icon, texts, status and menu. Only column 2
                // takes the remaining width, so long names are trimmed there.
                for (int i = 0; i < 5; i++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

                // IsChecked is set in the initializer, before the Checked/Unchecked handlers are
                // attached, so the starting state does not call _SetVisibilidadeLinkNaVista or
                // change the view.
                var chk = new CheckBox
                {
                    IsChecked = disponivel && visivel,
                    IsEnabled = disponivel,
                    Style = _GetModernCheckboxStyle(),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                // id, card and disponivel are declared inside the loop, so each handler captures
                // the values of its own link rather than the last one.
                chk.Checked += (s, e) => { _SetVisibilidadeLinkNaVista(id, true); _AtualizarStatusLinha(card, true, disponivel); };
                chk.Unchecked += (s, e) => { _SetVisibilidadeLinkNaVista(id, false); _AtualizarStatusLinha(card, false, disponivel); };
                // Keyed by the link's element id; a repeated id would overwrite the earlier entry.
                _chkPorLink[id] = chk;
                grid.Children.Add(chk);

                var icone = _BuildIconeBoxComGeometria(estilo.icone, estilo.cor);
                Grid.SetColumn(icone, 1);
                grid.Children.Add(icone);

                var textos = new StackPanel { Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                textos.Children.Add(new TextBlock { Text = _NomeAmigavelLink(li.Name), Foreground = ArtemisTheme.TextoCorpoBrush, FontSize = 12, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                // When a general colour exists, its first three bytes are passed to
                // _NomeAmigavelCor and appended after the discipline. When it is null, only the
                // discipline is shown.
                byte[] corGeral = LinkOverrideStore.GetCorGeral(id);
                textos.Children.Add(new TextBlock
                {
                    Text = estilo.disciplina + (corGeral != null ? " · " + _NomeAmigavelCor(corGeral[0], corGeral[1], corGeral[2]) : ""),
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    FontSize = 10
                });
                Grid.SetColumn(textos, 2);
                grid.Children.Add(textos);

                var status = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                var pino = new StackPanel { Orientation = Orientation.Horizontal };
                // The dot and label are created with no colour or text. Status is set through
                // _AtualizarStatusLinha, which receives the card only after card.Child is
                // assigned.
                pino.Children.Add(new Ellipse { Width = 7, Height = 7, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
                pino.Children.Add(new TextBlock { FontSize = 10, FontWeight = FontWeights.SemiBold });
                status.Children.Add(pino);
                Grid.SetColumn(status, 3);
                grid.Children.Add(status);

                var kebab = _BuildKebabButton();
                kebab.IsEnabled = disponivel;
                // li is also a per-iteration variable, so each menu opens for the link on its own
                // card.
                kebab.Click += (s, e) => _AbrirMenuVinculo(kebab, li, li.Name);
                Grid.SetColumn(kebab, 4);
                grid.Children.Add(kebab);

                card.Child = grid;
                // This runs after card.Child is set, using the initial visibility rather than the
                // checkbox state. The two differ only when the link is unavailable.
                _AtualizarStatusLinha(card, visivel, disponivel);
                _stkVinculos.Children.Add(card);
            }
        }

        // ==================================================================
        // botões
        // ==================================================================

        private Button _BuildFooterButton(string texto, bool primario)
        {
            // The theme is read when the button is built. Its colours stay fixed for that button
            // afterwards.
            string bgHex = primario ? HexCorBotaoExportar : (ArtemisTheme.IsEscuro ? "#2A3050" : "#E8ECF8");
            string fgHex = primario ? "#FFFFFF" : ArtemisTheme.TextoCorpoHex;
            var baseBrush = new SolidColorBrush(_Hex(bgHex));
            // The secondary button is lightened more (0.25) than the primary (0.12) so its pale
            // background still shows a visible hover.
            var hoverBrush = new SolidColorBrush(_LightenColor(_Hex(bgHex), primario ? 0.12 : 0.25));
            var btn = new Button
            {
                Content = texto,
                MinWidth = 110,
                Padding = new Thickness(18, 9, 18, 9),
                Background = baseBrush,
                Foreground = new SolidColorBrush(_Hex(fgHex)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            };
            btn.Template = _BotaoRoundedTemplate(8);
            // Both brushes are created once per button and only swapped on hover and leave.
            btn.MouseEnter += (s, e) => btn.Background = hoverBrush;
            btn.MouseLeave += (s, e) => btn.Background = baseBrush;
            return btn;
        }

        private Button _BuildBotaoOutlineRoxoComIcone(string texto, Geometry icone)
        {
            var roxo = new SolidColorBrush(_Hex("#7355C8"));
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(new Path { Data = icone, Stretch = Stretch.Uniform, Width = 14, Height = 14, Fill = roxo, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = texto, Foreground = roxo, FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });

            // This uses the same RGB as #7355C8 (0x73, 0x55, 0xC8) with alpha 0x1A, which is
            // 26/255, about 10% opacity.
            var hoverBrush = new SolidColorBrush(WpfColor.FromArgb(0x1A, 0x73, 0x55, 0xC8));
            var btn = new Button
            {
                Content = stack,
                Padding = new Thickness(12, 8, 14, 8),
                Background = Brushes.Transparent,
                BorderBrush = roxo,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            btn.Template = _BotaoRoundedTemplate(8);
            btn.MouseEnter += (s, e) => btn.Background = hoverBrush;
            btn.MouseLeave += (s, e) => btn.Background = Brushes.Transparent;
            return btn;
        }

        /// <summary>Botão "QR code" do cabeçalho, no estilo dos outros botões com ícone.</summary>
        private Button _BuildBotaoQrCode()
        {
            var btn = _BuildIconButton(Geometry.Parse(
                "M1,1 H6 V6 H1 Z M2.5,2.5 V4.5 H4.5 V2.5 Z M10,1 H15 V6 H10 Z M11.5,2.5 V4.5 H13.5 V2.5 Z " +
                "M1,10 H6 V15 H1 Z M2.5,11.5 V13.5 H4.5 V11.5 Z M8,8 H10 V10 H8 Z M11,11 H13 V13 H11 Z M13,8 H15 V10 H13 Z M8,13 H10 V15 H8 Z"),
                "QR code");
            btn.Height = 32;
            return btn;
        }

        // Nada no projeto diz o que o QR code levaria: o .glb é gravado no disco e enviado
        // ao Sketchfab à mão, sem endereço que a janela conheça. O botão só informa isso.
        private void _AbrirGerarQrCode()
        {
            TaskDialog.Show("ArtemisX",
                "QR code indisponível: o arquivo .glb é gravado no disco e enviado ao Sketchfab manualmente; " +
                "não há um endereço do modelo para codificar.");
        }

        // ==================================================================
        // tema e ícones
        // ==================================================================

        private void _AplicarResources()
        {
            try
            {
                // ResourcesXaml is wrapped in a ResourceDictionary root with the WPF presentation
                // namespace, so it must contain only dictionary entries. A parse failure is
                // swallowed and the window opens without these styles.
                Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
                    "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                    ArtemisStyles.ResourcesXaml + "</ResourceDictionary>"));
            }
            catch { }
        }

        /// <summary>Pilha de cubos (ícone da janela).</summary>
        private UIElement _BuildCuboStackIcon(Brush cor, double tamanho)
        {
            // Stroke only, with no fill, so the cube outlines take the given brush.
            return new Path
            {
                Data = Geometry.Parse("M8,1 L13,3.5 L8,6 L3,3.5 Z M3,6.5 L8,9 L13,6.5 M3,9.5 L8,12 L13,9.5 M3,3.5 L3,12.5 L8,15 L13,12.5 L13,3.5"),
                Stroke = cor,
                StrokeThickness = 1.3,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform,
                Width = tamanho,
                Height = tamanho,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// The window-control icons are drawn in a 10x10 box.
        /// </summary>
        private static Geometry _GeomFechar() => Geometry.Parse("M0,0 L10,10 M10,0 L0,10");
        private static Geometry _GeomMinimizar() => Geometry.Parse("M0,5 L10,5");
        private static Geometry _GeomMaximizar() => Geometry.Parse("M0,0 H10 V10 H0 Z");

        private static Geometry _BuildUploadIconGeometry() =>
            Geometry.Parse("M7,1 L12,6 L9,6 L9,11 L5,11 L5,6 L2,6 Z M1,13 H13 V15 H1 Z");
        private static Geometry _BuildFolderIconGeometry() =>
            Geometry.Parse("M1,3 H6 L8,5 H15 V14 H1 Z");
        private static Geometry _BuildGearIconGeometry() =>
            new GeometryGroup
            {
                FillRule = FillRule.EvenOdd,
                Children =
                {
                    Geometry.Parse("M7,0 H9 L9.5,2.2 L11.5,3 L13.4,1.8 L14.8,3.2 L13.6,5.1 L14.4,7.1 L16,7.5 V9.5 L14.4,9.9 L13.6,11.9 L14.8,13.8 L13.4,15.2 L11.5,14 L9.5,14.8 L9,17 H7 L6.5,14.8 L4.5,14 L2.6,15.2 L1.2,13.8 L2.4,11.9 L1.6,9.9 L0,9.5 V7.5 L1.6,7.1 L2.4,5.1 L1.2,3.2 L2.6,1.8 L4.5,3 L6.5,2.2 Z"),
                    new EllipseGeometry(new Point(8, 8.5), 2.6, 2.6)
                }
            };
        private static Geometry _BuildLayersIconGeometry() =>
            Geometry.Parse("M8,1 L15,4.5 L8,8 L1,4.5 Z M1,8 L8,11.5 L15,8 L15,9.5 L8,13 L1,9.5 Z");
        private static Geometry _BuildRefreshIconGeometry() =>
            Geometry.Parse("M13,3 L13,7 L9,7 L10.6,5.4 A4.5,4.5 0 1 0 12.4,9.5 L14,10 A6.2,6.2 0 1 1 11.8,4.2 Z");
    }
}
