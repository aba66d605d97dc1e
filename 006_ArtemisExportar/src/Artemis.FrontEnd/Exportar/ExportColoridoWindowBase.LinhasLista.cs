/*
 * Builds the WPF rows for the export window's color lists. Each row is a bordered card or sub-card
 * laid out on a grid with a color swatch, name text and a count chip. Clicking the swatch or the
 * row opens a color dialog. A chosen Revit Color is written back to the backing info object
 * (system, subtype, pipe type or matched MEP system), and only that swatch is repainted. System
 * cards own a collapsed panel of subtype rows, which opens and closes from a chevron button or a
 * click on the card. Subtypes show the parent system's color until they get their own. Changes
 * that alter a row's structure call _RenderizarLista to rebuild the whole list instead of patching
 * rows in place.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.Exportar.IFCColorido;
using Artemis.FrontEnd.Shared;
using Color = Autodesk.Revit.DB.Color;

namespace Artemis.FrontEnd.Exportar
{
    public abstract partial class ExportColoridoWindowBase : Window
    {
        /// <summary>
        /// Builds a compact sub-row for a system name inside a family-type group. The picked color
        /// is stored on the MEP system from _sistemas whose name matches, not on the group itself.
        /// </summary>
        private Border _CriarSubLinhaSistemaUsuario(GrupoFamiliaTipos grupo, string nomeSistema, int qtde)
        {
            var wrapper = new Border
            {
                Background = ArtemisTheme.IsEscuro ? new SolidColorBrush(ExportColoridoWindowBase._Hex("#11162B")) : new SolidColorBrush(ExportColoridoWindowBase._Hex("#F5F7FC")),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 5)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Matches by name ignoring case, with a null Nome treated as empty. The result is null
            // when _sistemas is null or no name matches. In that case the click handlers below
            // open the dialog but store nothing.
            var sistemaMep = _sistemas?.FirstOrDefault(s =>
                (s.Nome ?? "").Equals(nomeSistema, StringComparison.OrdinalIgnoreCase));

            // The fill starts from the group's reference color, or a fixed gray when CorReferencia
            // is null. It is not read from sistemaMep, so the initial fill always reflects the
            // group. The tooltip says whether a system was matched.
            var swatch = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(4),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(grupo.CorReferencia ?? new Color(180, 180, 180))),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = sistemaMep != null
                    ? "Cor do sistema MEP \"" + nomeSistema + "\""
                    : "Sem sistema MEP cadastrado",
            };
            // Marking the mouse-up handled matters because the wrapper's handler is attached
            // without handledEventsToo. Without it, the bubbling event would also reach the
            // wrapper and open a second dialog for the same click.
            swatch.MouseLeftButtonUp += (s, e) =>
            {
                // The dialog is seeded with the group's reference color. A null result, such as a
                // cancel, leaves both the system and the swatch unchanged.
                Color c = _AbrirColorDialog(grupo.CorReferencia);
                if (c != null && sistemaMep != null)
                {
                    sistemaMep.CorEscolhida = c;
                    swatch.Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(c));
                }
                e.Handled = true;
            };
            Grid.SetColumn(swatch, 0);
            grid.Children.Add(swatch);

            var txtStack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            txtStack.Children.Add(new TextBlock
            {
                Text = nomeSistema,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // The second line says whether a matching MEP system was found, switching to italics
            // when none was.
            txtStack.Children.Add(new TextBlock
            {
                Text = sistemaMep != null ? "sistema MEP" : "sem sistema MEP",
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontSize = 9.5,
                FontStyle = sistemaMep != null ? FontStyles.Normal : FontStyles.Italic,
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(txtStack, 1);
            grid.Children.Add(txtStack);

            // The chip sits in the auto-width third column, so the star column between takes the
            // remaining width and trims a long name with an ellipsis.
            var badge = _CriarChipContagem(qtde);
            badge.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);

            wrapper.Child = grid;
            wrapper.Cursor = System.Windows.Input.Cursors.Hand;
            // A click elsewhere on the sub-row performs the same guarded write as the swatch: it
            // stores the color only when the dialog returns one and a system was matched.
            wrapper.MouseLeftButtonUp += delegate
            {
                Color c = _AbrirColorDialog(grupo.CorReferencia);
                if (c != null && sistemaMep != null)
                {
                    sistemaMep.CorEscolhida = c;
                    swatch.Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(c));
                }
            };
            return wrapper;
        }

        /// <summary>
        /// Builds a compact sub-row bound directly to a pipe type's CorEscolhida. Both the swatch
        /// and the rest of the row open the dialog seeded with the type's current color.
        /// </summary>
        private Border _CriarSubLinhaTipo(TipoTuboInfo tp)
        {
            var wrapper = new Border
            {
                Background = ArtemisTheme.IsEscuro ? new SolidColorBrush(ExportColoridoWindowBase._Hex("#11162B")) : new SolidColorBrush(ExportColoridoWindowBase._Hex("#F5F7FC")),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 5)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var swatch = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(4),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(tp.CorEscolhida)),
                VerticalAlignment = VerticalAlignment.Center,
            };
            swatch.MouseLeftButtonUp += (s, e) =>
            {
                // A null result from the dialog keeps the previous color on both the type and the
                // swatch.
                var c = _AbrirColorDialog(tp.CorEscolhida);
                if (c != null)
                {
                    tp.CorEscolhida = c;
                    swatch.Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(c));
                }
                e.Handled = true;
            };
            Grid.SetColumn(swatch, 0);
            grid.Children.Add(swatch);

            var txtStack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A null type name is displayed as "(sem nome)".
            txtStack.Children.Add(new TextBlock
            {
                Text = tp.Nome ?? "(sem nome)",
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(txtStack, 1);
            grid.Children.Add(txtStack);

            var chip = _CriarChipContagem(tp.QtdeTubos);
            chip.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(chip, 2);
            grid.Children.Add(chip);

            wrapper.Child = grid;
            wrapper.Cursor = System.Windows.Input.Cursors.Hand;
            // Mouse-ups already handled by the swatch are skipped, so one click opens one dialog.
            wrapper.MouseLeftButtonUp += (s, e) =>
            {
                if (e.Handled)
                    return;
                var c = _AbrirColorDialog(tp.CorEscolhida);
                if (c != null)
                {
                    tp.CorEscolhida = c;
                    swatch.Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(c));
                }
                e.Handled = true;
            };
            return wrapper;
        }

        /// <summary>
        /// Returns a centered, wrapped, italic hint that is shown in place of a list with nothing
        /// to display.
        /// </summary>
        private UIElement _CriarMensagemVazia(string texto)
        {
            return new TextBlock
            {
                Text = texto,
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontStyle = FontStyles.Italic,
                FontSize = 12,
                Margin = new Thickness(8, 20, 8, 20),
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
        }

        /// <summary>
        /// Builds the top-level card for a system. It has four columns (swatch, name, count chip,
        /// expander) and, when the system has subtypes, a collapsible panel of subtype rows below.
        /// </summary>
        private Border _CriarLinhaSistema(SistemaInfo sis)
        {
            var linha = _CriarCardModerno();
            // The tooltip is a multi-line summary: name, Revit classification when present, pipe
            // count and, when any exist, sample IDs joined by commas (for example, IDs 10 and 11
            // give "10, 11"). An exception while building it leaves the card without a tooltip
            // rather than failing the row.
            try
            {
                var sb = new StringBuilder();
                sb.Append("Sistema: ").Append(sis.Nome ?? "(sem nome)");
                if (!string.IsNullOrEmpty(sis.Classificacao))
                    sb.Append("\nClassificação Revit: ").Append(sis.Classificacao);
                sb.Append("\nTubos: ").Append(sis.QtdeTubos);
                if (sis.IdsAmostraTubos != null && sis.IdsAmostraTubos.Count > 0)
                {
                    sb.Append("\n\nIDs de amostra (Manage > Select by ID):\n");
                    sb.Append(string.Join(", ", sis.IdsAmostraTubos));
                }
                linha.ToolTip = sb.ToString();
            }
            catch { }

            var cardStack = new StackPanel();
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The subtype panel starts collapsed and is indented 40 units so its rows sit under
            // the name column.
            var subContainer = new StackPanel { Margin = new Thickness(40, 10, 0, 2), Visibility = Visibility.Collapsed };
            // This flag decides whether the expander works, whether the subtype panel is added at
            // all, and what a plain card click does.
            bool temSubs = sis.SubTipos != null && sis.SubTipos.Count > 0;

            var swatch = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(6),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(sis.CorEscolhida)),
                VerticalAlignment = VerticalAlignment.Center,
            };
            swatch.MouseLeftButtonUp += (s, e) =>
            {
                // This check runs at click time, so a subtype given its own color after the card
                // was built still triggers the cascade choice.
                bool temFilhasComCorCustom = sis.SubTipos != null && sis.SubTipos.Any(x => x.CorEscolhida != null);
                if (temFilhasComCorCustom)
                {
                    // The cascade dialog returns the color plus a flag saying whether the choice
                    // should also apply to the subtypes.
                    var (c, propagar) = _AbrirColorDialogComCascade(sis.CorEscolhida);
                    if (c != null)
                    {
                        sis.CorEscolhida = c;
                        swatch.Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(c));
                        if (propagar && sis.SubTipos != null)
                        {
                            // Propagating clears both the chosen and suggested color of every
                            // subtype so each falls back to the parent. The list is then rebuilt
                            // because subtype rows build their label, border and reset button only
                            // once.
                            foreach (var sub in sis.SubTipos)
                            {
                                sub.CorEscolhida = null;
                                sub.CorSugerida = null;
                            }
                            _RenderizarLista();
                        }
                    }
                }
                else
                {
                    // When no subtype has its own color, a plain dialog is used, since every
                    // subtype already shows the parent's color.
                    var c = _AbrirColorDialog(sis.CorEscolhida);
                    if (c != null)
                    {
                        sis.CorEscolhida = c;
                        swatch.Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(c));
                    }
                }
                e.Handled = true;
            };
            Grid.SetColumn(swatch, 0);
            grid.Children.Add(swatch);

            var txtStack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            txtStack.Children.Add(new TextBlock
            {
                Text = sis.Nome ?? "(sem nome)",
                Foreground = ArtemisTheme.TextoTituloBrush,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // For example, three subtypes give "3 tipo(s)". With none, the string is empty and the
            // second text line is not added.
            string subNome = temSubs ? (sis.SubTipos.Count + " tipo(s)") : "";
            if (!string.IsNullOrEmpty(subNome))
                txtStack.Children.Add(new TextBlock
                {
                    Text = subNome,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    FontSize = 10.5,
                    Margin = new Thickness(0, 2, 0, 0)
                });

            Grid.SetColumn(txtStack, 1);
            grid.Children.Add(txtStack);

            var badge = _CriarChipContagem(sis.QtdeTubos);
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);

            // Renderiza o icone de chevron (expander) com template flat
            var txtExpander = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 2,4 L 12,4 L 7,10 Z"), // Seta para baixo (collapsed)
                Fill = ArtemisTheme.TextoDicaBrush,
                Stretch = Stretch.Uniform,
                Width = 10,
                Height = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Without subtypes the button is disabled and fully transparent but still occupies its
            // column. This keeps count chips aligned between cards with and without subtypes.
            var btnExpander = new Button
            {
                Content = txtExpander,
                Width = 28,
                Height = 28,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = temSubs ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                IsEnabled = temSubs,
                Opacity = temSubs ? 1.0 : 0.0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            btnExpander.Template = _TemplateBotaoFlat();
            
            // Shared by the expander button and the card click, and does nothing without subtypes.
            // It flips the panel's visibility and swaps the triangle geometry: downward while
            // collapsed, upward while expanded.
            Action toggleExpand = () =>
            {
                if (!temSubs) return;
                if (subContainer.Visibility == Visibility.Visible)
                {
                    subContainer.Visibility = Visibility.Collapsed;
                    txtExpander.Data = System.Windows.Media.Geometry.Parse("M 2,4 L 12,4 L 7,10 Z");
                }
                else
                {
                    subContainer.Visibility = Visibility.Visible;
                    txtExpander.Data = System.Windows.Media.Geometry.Parse("M 7,4 L 12,10 L 2,10 Z");
                }
            };
            btnExpander.Click += (s, e) => toggleExpand();
            // Registered with handledEventsToo set to true, so it runs even after the Button has
            // processed the mouse-up. Marking the event handled makes the card's handler skip it,
            // instead of toggling a second time after the button's Click.
            btnExpander.AddHandler(Border.MouseLeftButtonUpEvent, new System.Windows.Input.MouseButtonEventHandler((s, e) => e.Handled = true), true);
            Grid.SetColumn(btnExpander, 3);
            grid.Children.Add(btnExpander);

            cardStack.Children.Add(grid);

            // Sub-itens do sistema (um por tipo de tubo)
            if (temSubs)
            {
                // Adds one sub-row per subtype, each given the parent system so it can fall back
                // to the parent's color.
                foreach (var tp in sis.SubTipos)
                    subContainer.Children.Add(_CriarLinhaSubtipo(sis, tp));
                cardStack.Children.Add(subContainer);
            }

            linha.Child = cardStack;
            linha.Cursor = System.Windows.Input.Cursors.Hand;
            // A card click expands or collapses the panel when there are subtypes, and otherwise
            // opens the color dialog directly. Clicks already handled by the swatch or expander
            // are ignored.
            linha.MouseLeftButtonUp += (s, e) =>
            {
                if (e.Handled)
                    return;
                if (temSubs)
                {
                    toggleExpand();
                }
                else
                {
                    var c = _AbrirColorDialog(sis.CorEscolhida);
                    if (c != null)
                    {
                        sis.CorEscolhida = c;
                        swatch.Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(c));
                    }
                }
                e.Handled = true;
            };
            return linha;
        }

        /// <summary>
        /// Linha de sub-tipo (um tipo de tubo dentro do sistema agrupado).
        /// Mostra swatch + nome do tipo. Click em cima = picker de cor; swatch herda
        /// a cor do sistema-pai enquanto CorEscolhida for null.
        /// </summary>
        private Border _CriarLinhaSubtipo(SistemaInfo paiSis, SistemaSubTipoInfo sub)
        {
            var linha = new Border
            {
                Background = ArtemisTheme.IsEscuro ? new SolidColorBrush(ExportColoridoWindowBase._Hex("#11162B")) : new SolidColorBrush(ExportColoridoWindowBase._Hex("#F5F7FC")),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 5)
            };

            // Four columns: swatch, name, reset button (only when the subtype has its own color)
            // and count chip. The auto-width reset column takes no width when empty.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Cor efetiva: cor do subtipo > cor do sistema-pai
            Func<Color> corEfetiva = () => sub.CorEscolhida ?? paiSis.CorEscolhida;

            // An accent border marks a subtype with its own color, and the default border marks
            // one that falls back to the parent. The fill uses the effective color at build time.
            var swatch = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(4),
                BorderBrush = sub.CorEscolhida != null ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(corEfetiva())),
                VerticalAlignment = VerticalAlignment.Center,
            };
            swatch.MouseLeftButtonUp += (s, e) =>
            {
                // The effective color is evaluated at click time, so a subtype without its own
                // color starts the dialog from the parent's current color.
                var c = _AbrirColorDialog(corEfetiva());
                if (c != null)
                {
                    // Picking a color gives the subtype its own value and switches the border to
                    // the accent in place. The label text and reset button are built once and
                    // change only when the list is next rendered.
                    sub.CorEscolhida = c;
                    swatch.Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(c));
                    swatch.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                }
                e.Handled = true;
            };
            Grid.SetColumn(swatch, 0);
            grid.Children.Add(swatch);

            var txtStack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            txtStack.Children.Add(new TextBlock
            {
                Text = sub.Nome ?? "(sem nome)",
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // Shows "herda" while the subtype has no color of its own and "cor propria" once it
            // does, as evaluated at build time.
            string dica = sub.CorEscolhida == null ? "herda" : "cor propria";
            txtStack.Children.Add(new TextBlock
            {
                Text = dica,
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontSize = 9.5,
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(txtStack, 1);
            grid.Children.Add(txtStack);

            // Botão de reset para voltar a cor do sub-item para a herança (herda da cor principal do sistema)
            if (sub.CorEscolhida != null)
            {
                // The reset control is created only while the subtype has its own color. Its icon
                // geometry comes from _BuildRefreshIconGeometry.
                var txtReset = new System.Windows.Shapes.Path
                {
                    Data = _BuildRefreshIconGeometry(),
                    Stretch = Stretch.Uniform,
                    Width = 12,
                    Height = 12,
                    Fill = ArtemisTheme.TextoCorpoBrush,
                    Stroke = ArtemisTheme.TextoCorpoBrush,
                    StrokeThickness = 1.2
                };
                var btnReset = new System.Windows.Controls.Button
                {
                    Content = txtReset,
                    Width = 24,
                    Height = 24,
                    Padding = new Thickness(0),
                    Background = ArtemisTheme.IsEscuro ? new SolidColorBrush(ExportColoridoWindowBase._Hex("#2A3050")) : new SolidColorBrush(ExportColoridoWindowBase._Hex("#DCE0EC")),
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Voltar a herdar cor do sistema",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0)
                };
                btnReset.Template = this._BotaoRoundedTemplate(6);
                btnReset.Click += (s, e) =>
                {
                    // Clearing the subtype's color returns it to the parent's. The list is rebuilt
                    // so this row reappears with the parent's color, the default border, the
                    // "herda" label and no reset button.
                    sub.CorEscolhida = null;
                    _RenderizarLista();
                };
                Grid.SetColumn(btnReset, 2);
                grid.Children.Add(btnReset);
            }

            // The chip goes in column 3, so it stays at the right edge whether or not the reset
            // button is present.
            var chip = _CriarChipContagem(sub.QtdeTubos);
            chip.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(chip, 3);
            grid.Children.Add(chip);

            linha.Child = grid;
            linha.Cursor = System.Windows.Input.Cursors.Hand;
            // A row click does the same as the swatch, unless the swatch has already handled the
            // event.
            linha.MouseLeftButtonUp += (s, e) =>
            {
                if (e.Handled)
                    return;
                var c = _AbrirColorDialog(corEfetiva());
                if (c != null)
                {
                    sub.CorEscolhida = c;
                    swatch.Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(c));
                    swatch.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                }
                e.Handled = true;
            };
            return linha;
        }

        /// <summary>
        /// Linha de tipo de tubo, montada pela linha generica (Nome + qtde).
        /// </summary>
        private Border _CriarLinhaTipo(TipoTuboInfo tp)
        {
            // Reuses the generic card, passing closures that read and write tp.CorEscolhida. The
            // generic code thus changes the type's color without depending on its class.
            return this._CriarLinhaGenerica(
                tp.Nome ?? "(sem nome)",
                () => tp.CorEscolhida,
                cor => tp.CorEscolhida = cor,
                tp.QtdeTubos);
        }

        /// <summary>
        /// Builds a top-level card with a swatch, bold title and count chip. All color access goes
        /// through corAtual and setCor. corAtual is called again on each click, so the dialog
        /// starts from the current value even if it changed elsewhere.
        /// </summary>
        private Border _CriarLinhaGenerica(string nome, Func<Color> corAtual, Action<Color> setCor, int qtde)
        {
            var linha = _CriarCardModerno();

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var swatch = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(6),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(corAtual())),
                VerticalAlignment = VerticalAlignment.Center,
            };
            swatch.MouseLeftButtonUp += (s, e) =>
            {
                // A null dialog result skips both setCor and the repaint, keeping the stored and
                // displayed colors in step.
                var c = _AbrirColorDialog(corAtual());
                if (c != null)
                {
                    setCor(c);
                    swatch.Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(c));
                }
                e.Handled = true;
            };
            Grid.SetColumn(swatch, 0);
            grid.Children.Add(swatch);

            var txtStack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            txtStack.Children.Add(new TextBlock
            {
                Text = nome,
                Foreground = ArtemisTheme.TextoTituloBrush,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(txtStack, 1);
            grid.Children.Add(txtStack);

            var badge = _CriarChipContagem(qtde);
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);

            linha.Child = grid;
            linha.Cursor = System.Windows.Input.Cursors.Hand;
            // The handled check keeps a swatch click, which already opened a dialog, from opening
            // a second one through the card.
            linha.MouseLeftButtonUp += (s, e) =>
            {
                if (e.Handled)
                    return;
                var c = _AbrirColorDialog(corAtual());
                if (c != null)
                {
                    setCor(c);
                    swatch.Background = new SolidColorBrush(ExportColoridoWindowBase._RevitToWpf(c));
                }
                e.Handled = true;
            };
            return linha;
        }
    }
}
