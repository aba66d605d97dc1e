using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Artemis.Exportar.Sketchfab;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Artemis.FrontEnd.Exportar
{
    /// <summary>
    /// Janela base das janelas de exportação 3D coloridas do ArtemisX
    /// (<see cref="ExportColoridoWindow"/> para Sketchfab e
    /// <see cref="ExportGltfColoridoWindow"/> para glTF local —
    /// v1.0.1.2.5). Concentra os campos e handlers comuns (paleta de
    /// orientação, contagem de categorias visíveis, aba "Vinculos RVT",
    /// compressão zip, opções de saída) que não dependiam da plataforma
    /// de hospedagem (Sketchfab vs glTF local). As subclasses implementam
    /// <see cref="ExportarAsync"/> com o pipeline específico de cada
    /// formato e <see cref="_AbrirPasta"/> para abrir no Explorer além
    /// do browser/editor padrão (Sketchfab abre o browser; glTF local
    /// abre o Explorer).
    /// </summary>
    public abstract partial class ExportColoridoWindowBase : System.Windows.Window
    {
        /// <summary>
        /// Abre o menu de acoes do vinculo a partir do botao de anchor
        /// (Apply geral, Editar materiais, Reverter). O menu popa abaixo
        /// do "..." com estilo do ArtemisTheme (radius, sombra suave).
        /// </summary>
        private void _AbrirMenuVinculo(System.Windows.Controls.Button anchor, RevitLinkInstance li, string nome)
        {
            var menu = new System.Windows.Controls.ContextMenu
            {
                PlacementTarget = anchor,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                HorizontalOffset = -100,
                VerticalOffset = 4,
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(4),
                MinWidth = 180,
            };

            menu.Effect = new DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0x0D, 0x1B, 0x3E),
                Opacity = 0.12, BlurRadius = 16, ShadowDepth = 3, Direction = 270
            };

            menu.Style = _GetContextMenuStyle();

            menu.Items.Add(_BuildMenuItem(_GeomIconePalette(),
                "Aplicar cor geral",
                () => _AplicarCorGeralVinculo(li)));
            menu.Items.Add(_BuildMenuItem(_GeomIconeMaterial(),
                "Editar materiais",
                () =>
                {
                    try
                    {
                        var w = new EditarCoresVinculoWindow(_doc, li, _NomeAmigavelLink(nome))
                        {
                            Owner = this
                        };
                        w.ShowDialog();
                        if (w.Aplicado) _PopularListaVinculos();
                    }
                    catch (Exception ex)
                    {
                        TaskDialog.Show("ArtemisX", $"Erro: {ex.Message}");
                    }
                }));

            menu.Items.Add(new System.Windows.Controls.Separator
            {
                Background = new SolidColorBrush(_Hex("#E5E7EB")),
                Margin = new System.Windows.Thickness(8, 4, 8, 4),
                Height = 1
            });

            menu.Items.Add(_BuildMenuItem(_GeomIconeUndo(),
                "Reverter modificacoes",
                () =>
                {
                    LinkOverrideStore.LimparVinculo(
                        ElementIdCompat.ValorId(li.Id));
                    _PopularListaVinculos();
                },
                destrutivo: true));

            menu.IsOpen = true;
        }

        /// <summary>
        /// Style do ContextMenu — radius 10, padding vindo do controle.
        /// </summary>
        private Style _GetContextMenuStyle()
        {
            if (_menuStyleCache != null) return _menuStyleCache;

            const string xaml = @"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='ContextMenu'>
    <Setter Property='Template'>
        <Setter.Value>
            <ControlTemplate TargetType='ContextMenu'>
                <Border Background='{TemplateBinding Background}'
                        BorderBrush='{TemplateBinding BorderBrush}'
                        BorderThickness='{TemplateBinding BorderThickness}'
                        Padding='{TemplateBinding Padding}'
                        CornerRadius='10'
                        SnapsToDevicePixels='True'>
                    <StackPanel IsItemsHost='True' KeyboardNavigation.DirectionalNavigation='Cycle'/>
                </Border>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
</Style>";

            _menuStyleCache = (Style)System.Windows.Markup.XamlReader.Parse(xaml);
            return _menuStyleCache;
        }

        private Style _GetMenuItemStyle(bool destrutivo)
        {
            if (destrutivo && _menuItemDestrutivoStyleCache != null) return _menuItemDestrutivoStyleCache;
            if (!destrutivo && _menuItemStyleCache != null) return _menuItemStyleCache;

            // Hover: roxo claro (#F3F0FA) ou vermelho claro (#FEF2F2).
            var hoverBg = destrutivo ? "#FEF2F2" : "#F3F0FA";
            var fg = destrutivo ? "#B91C1C" : "#1F2937";
            var hoverFg = destrutivo ? "#7F1D1D" : "#1F2937";

            var xaml = $@"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='MenuItem'>
    <Setter Property='Foreground' Value='{fg}'/>
    <Setter Property='Padding' Value='10,8,12,8'/>
    <Setter Property='Margin' Value='0,1,0,1'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Template'>
        <Setter.Value>
            <ControlTemplate TargetType='MenuItem'>
                <Border x:Name='Bg' Background='Transparent' CornerRadius='6'
                        Padding='{{TemplateBinding Padding}}'
                        Margin='{{TemplateBinding Margin}}'
                        SnapsToDevicePixels='True'>
                    <ContentPresenter ContentSource='Header' RecognizesAccessKey='True'/>
                </Border>
                <ControlTemplate.Triggers>
                    <Trigger Property='IsHighlighted' Value='True'>
                        <Setter TargetName='Bg' Property='Background' Value='{hoverBg}'/>
                        <Setter Property='Foreground' Value='{hoverFg}'/>
                    </Trigger>
                    <Trigger Property='IsMouseOver' Value='True'>
                        <Setter TargetName='Bg' Property='Background' Value='{hoverBg}'/>
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
</Style>";

            var parsed = (Style)System.Windows.Markup.XamlReader.Parse(xaml);
            if (destrutivo) _menuItemDestrutivoStyleCache = parsed;
            else _menuItemStyleCache = parsed;
            return parsed;
        }

        /// <summary>
        /// Constroi um MenuItem com icone vetorial + texto, evitando
        /// emojis coloridos que vazam da finalidade minimalista.
        /// </summary>
        private System.Windows.Controls.MenuItem _BuildMenuItem(
            Geometry icone, string texto, Action onClick, bool destrutivo = false)
        {
            var iconColor = destrutivo ? "#B91C1C" : "#5D3FA8";

            var panel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            panel.Children.Add(new Path
            {
                Data = icone,
                Stroke = new SolidColorBrush(_Hex(iconColor)),
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = System.Windows.Media.Brushes.Transparent,
                Width = 14,
                Height = 14,
                Stretch = System.Windows.Media.Stretch.Uniform,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 10, 0)
            });
            panel.Children.Add(new TextBlock
            {
                Text = texto,
                FontSize = 12,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            var mi = new System.Windows.Controls.MenuItem
            {
                Header = panel,
                Style = _GetMenuItemStyle(destrutivo)
            };
            mi.Click += (s, e) => onClick?.Invoke();
            return mi;
        }

        /// <summary>
        /// Paleta — contorno de paleta de pintor com 3 marcas.
        /// </summary>
        private Geometry _GeomIconePalette() =>
            Geometry.Parse("M 2,6 C 2,3 4,1 6,1 C 9,1 11,3 11,6 C 11,8 10,9 8,9 L 7,9 L 7,11 C 7,11 5,11 4,10 C 3,9 2,8 2,6 Z M 4,4 L 4.5,4 M 7,3 L 7.5,3 M 9,5 L 9.5,5");

        /// <summary>
        /// Material — cubo isometrico.
        /// </summary>
        private Geometry _GeomIconeMaterial() =>
            Geometry.Parse("M 1,3 L 6,1 L 11,3 L 11,9 L 6,11 L 1,9 Z M 1,3 L 6,5 L 11,3 M 6,5 L 6,11");

        /// <summary>
        /// Undo / reverter — seta de retorno.
        /// </summary>
        private Geometry _GeomIconeUndo() =>
            Geometry.Parse("M 2,5 L 5,2 L 5,4 L 8,4 C 9.5,4 10.5,5 10.5,7 C 10.5,9 9.5,10 8,10 L 4,10 M 5,4 L 5,6 L 2,5 Z");

        /// <summary>
        /// Abre a paleta de cores e aplica a cor escolhida como cor
        /// geral deste vinculo.
        /// </summary>
        private void _AplicarCorGeralVinculo(RevitLinkInstance li)
        {
            try
            {
                var existente = LinkOverrideStore.GetCorGeral(
                    ElementIdCompat.ValorId(li.Id));

                byte rIni = existente != null ? existente[0] : (byte)128;
                byte gIni = existente != null ? existente[1] : (byte)128;
                byte bIni = existente != null ? existente[2] : (byte)128;

                var paleta = new PaletaCoresWindow(rIni, gIni, bIni, mostrarUsarParaTodos: false)
                {
                    Owner = this
                };
                if (paleta.ShowDialog() != true) return;
                var (r, g, b) = paleta.CorEscolhida;

                LinkOverrideStore.SetCorGeral(
                    ElementIdCompat.ValorId(li.Id),
                    r, g, b);

                _PopularListaVinculos();
            }
            catch (Exception ex)
            {
                TaskDialog.Show("ArtemisX", $"Erro: {ex.Message}");
            }
        }

        /// <summary>
        /// Atualiza em runtime o status (Visivel/Nao visivel) de uma
        /// linha sem repopular toda a lista — apenas troca a bolinha
        /// colorida + texto. Reage imediatamente ao checkbox virar.
        /// </summary>
        private void _AtualizarStatusLinha(System.Windows.Controls.Border card,
            bool visivel, bool disponivel)
        {
            try
            {
                var grid = card.Child as System.Windows.Controls.Grid;
                if (grid == null) return;

                foreach (var child in grid.Children)
                {
                    if (!(child is System.Windows.Controls.StackPanel sp)) continue;
                    if (System.Windows.Controls.Grid.GetColumn(sp) != 3) continue;

                    string status;
                    System.Windows.Media.Color cor;
                    if (!disponivel)
                    {
                        status = "Nao disponivel";
                        cor = System.Windows.Media.Color.FromRgb(0x9A, 0x9A, 0x9A);
                    }
                    else if (visivel)
                    {
                        status = "Visivel";
                        cor = System.Windows.Media.Color.FromRgb(0x20, 0xA0, 0x60);
                    }
                    else
                    {
                        status = "Nao visivel";
                        cor = System.Windows.Media.Color.FromRgb(0xE6, 0x4A, 0x4A);
                    }

                    if (sp.Children.Count > 0 &&
                        sp.Children[0] is System.Windows.Controls.StackPanel pin &&
                        pin.Children.Count >= 2)
                    {
                        if (pin.Children[0] is System.Windows.Shapes.Ellipse dot)
                            dot.Fill = new SolidColorBrush(cor);
                        if (pin.Children[1] is TextBlock tb)
                        {
                            tb.Text = status;
                            tb.Foreground = new SolidColorBrush(cor);
                        }
                    }
                    break;
                }
            }
            catch
            {
                // Status visual minor — silent fail aceitavel.
            }
        }

        private Style _GetModernCheckboxStyle()
        {
            if (_styleCheckboxModerno != null) return _styleCheckboxModerno;

            const string xaml = @"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='CheckBox'>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Background' Value='Transparent'/>
    <Setter Property='Template'>
        <Setter.Value>
            <ControlTemplate TargetType='CheckBox'>
                <Border x:Name='Box' Width='18' Height='18'
                        CornerRadius='4'
                        Background='Transparent'
                        BorderBrush='#A097C5'
                        BorderThickness='2'>
                    <Path x:Name='Check'
                          Data='M 1.5,4.5 L 5,8 L 11,1.5'
                          Stroke='White' StrokeThickness='2'
                          StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                          StrokeLineJoin='Round'
                          Visibility='Collapsed'
                          Stretch='Uniform' Margin='2'/>
                </Border>
                <ControlTemplate.Triggers>
                    <Trigger Property='IsChecked' Value='True'>
                        <Setter TargetName='Box' Property='Background' Value='#7355C8'/>
                        <Setter TargetName='Box' Property='BorderBrush' Value='#7355C8'/>
                        <Setter TargetName='Check' Property='Visibility' Value='Visible'/>
                    </Trigger>
                    <Trigger Property='IsMouseOver' Value='True'>
                        <Setter TargetName='Box' Property='BorderBrush' Value='#7355C8'/>
                    </Trigger>
                    <Trigger Property='IsEnabled' Value='False'>
                        <Setter TargetName='Box' Property='Opacity' Value='0.4'/>
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
</Style>";

            _styleCheckboxModerno = (Style)System.Windows.Markup.XamlReader.Parse(xaml);
            return _styleCheckboxModerno;
        }

        /// <summary>
        /// Botao "..." circular — 3 bulinhas verticais estilo macOS.
        /// Hover muda cor pra indicar clicavel sem dominar a UI.
        /// </summary>
        private System.Windows.Controls.Button _BuildKebabButton()
        {
            var btn = new System.Windows.Controls.Button
            {
                Width = 26,
                Height = 26,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new System.Windows.Thickness(0),
            };

            const string xaml = @"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                 TargetType='Button'>
    <Border x:Name='Bg' Background='{TemplateBinding Background}'
            CornerRadius='13'>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Border>
    <ControlTemplate.Triggers>
        <Trigger Property='IsMouseOver' Value='True'>
            <Setter TargetName='Bg' Property='Background' Value='#1A7355C8'/>
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>";
            btn.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);

            var panel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            for (int i = 0; i < 3; i++)
            {
                panel.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 3.5,
                    Height = 3.5,
                    Fill = ArtemisTheme.TextoCorpoBrush,
                    Margin = new System.Windows.Thickness(0, 1, 0, 1)
                });
            }
            btn.Content = panel;
            return btn;
        }

        /// <summary>
        /// Devolve a geometria SVG do icone + cor + nome curto da disciplina
        /// que casa com o nome do link. Substitui os emojis antigos por
        /// vetores abstratos estilo "engineering tools" coerentes com o
        /// estilo minimalista do ArtemisTheme.
        /// </summary>
        private (Geometry icone, System.Windows.Media.Color cor, string acento, string disciplina) _ResolverEstiloVinculo(string nome)
        {
            string n = (nome ?? "").ToUpperInvariant();

            // Helper interno: match em palavra inteira, nao substring. So
            // pra disciplina ambigua curta ("EST") onde combinacao
            // aleatoria produz falso positivo (ex: "EST" dentro de "OVESTONE").
            // Disciplinas longas (HVAC, ELETR, ESGOT, etc) mantem substring
            // porque nao colidem na pratica.
            bool Hit(params string[] patt)
            {
                foreach (var p in patt)
                    if (n.Contains(p)) return true;
                return false;
            }
            bool WholeWord(string patt)
            {
                return System.Text.RegularExpressions.Regex.IsMatch(n,
                    @"\b" + System.Text.RegularExpressions.Regex.Escape(patt) + @"\b");
            }

            // ORDEM IMPORTA: vermelho (incendio) checado antes de laranja
            // (gas) e demais, pra "INCEND_GAS" cair em incendio em vez de gas.
            if (Hit("INCEND", "SPRINK", "SPK", "HIDRANT"))
                return (_IconeRaio(),       _Hex("#D04020"), "Vermelho",  "Incêndio");

            if (Hit("PISC", "PISCINA"))
                return (_IconeGotaAgua(),   _Hex("#0098C8"), "Azul claro","Piscina");

            if (Hit("HVAC", "AVAC", "AR COND", "AR_COND", "CHILLER", "FANCOIL", "VRF"))
                return (_IconeVentilador(), _Hex("#20A088"), "Verde agua","HVAC");
            if (Hit("MECAN"))
                return (_IconeVentilador(), _Hex("#20A088"), "Verde agua","Mecânica");

            if (Hit("ELETR", "ELÉTR", "ELET"))
                return (_IconeRaio(),       _Hex("#E6B800"), "Amarelo",   "Elétrica");
            if (Hit("CABEAM", "TELECO", "TELEFON", "LOGIC"))
                return (_IconeRaio(),       _Hex("#E6B800"), "Amarelo",   "Cabeamento");

            if (Hit("PLUV"))
                return (_IconeGotaAgua(),   _Hex("#3090A0"), "Azul",      "Pluvial");

            if (Hit("ESGOT", "SANIT"))
                return (_IconeGotaAgua(),   _Hex("#B06018"), "Marrom",    "Esgoto");

            if (Hit("HIDROSSAN", "HIDRO", "HIDR", "HIDRAUL"))
                return (_IconeGotaAgua(),   _Hex("#1E78C8"), "Azul",      "Hidráulica");
            if (Hit("AGUA QUENTE", "AQ "))
                return (_IconeGotaAgua(),   _Hex("#C84020"), "Vermelho",  "Água Quente");
            if (Hit("AGUA FRIA", "AF "))
                return (_IconeGotaAgua(),   _Hex("#1E78C8"), "Azul",      "Água Fria");

            if (Hit("DRENAG", "DREN"))
                return (_IconeGotaAgua(),   _Hex("#3090A0"), "Azul",      "Drenagem");
            if (Hit("REUSO", "REÚSO"))
                return (_IconeGotaAgua(),   _Hex("#508070"), "Verde",     "Reúso");
            if (Hit("GAS", "GLP"))
                return (_IconeGenerico(),   _Hex("#FF8800"), "Laranja",   "Gás");

            if (Hit("ESTRUTU", "ESTRUT"))
                return (_IconeCubo(),       _Hex("#5C5C5C"), "Cinza",     "Estrutura");
            if (WholeWord("EST"))
                return (_IconeCubo(),       _Hex("#5C5C5C"), "Cinza",     "Estrutura");
            if (Hit("FUNDAC", "FUND"))
                return (_IconeCubo(),       _Hex("#404040"), "Cinza",     "Fundação");

            if (Hit("TOPOG", "TOPO"))
                return (_IconePredio(),     _Hex("#808060"), "Verde",     "Topografia");
            if (Hit("ARQUIT", "ARQ"))
                return (_IconePredio(),     _Hex("#C8C0B0"), "Branco",    "Arquitetura");
            if (Hit("CIVIL"))
                return (_IconePredio(),     _Hex("#A0907C"), "Bege",      "Civil");

            return (_IconeGenerico(), _Hex("#7355C8"), "Roxo", "Genérico");
        }

        /// <summary>
        /// Constroi o quadradinho do icone colorido a partir de uma
        /// geometria vetorial. Visual flat moderno (28x28, cantos 6px).
        /// </summary>
        private Border _BuildIconeBoxComGeometria(Geometry geom, System.Windows.Media.Color cor)
        {
            return new Border
            {
                Width = 28,
                Height = 28,
                Background = new SolidColorBrush(cor),
                CornerRadius = new System.Windows.CornerRadius(6),
                Child = new Path
                {
                    Data = geom,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Width = 16,
                    Height = 16,
                    Fill = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
        }

        // ─── Geometrias dos icones (16x16 viewbox, desenho abstrato) ────────
        // Linguagem visual de "engineering tools": geometria clean, sem gradiente.

        private Geometry _IconeCubo() =>
            Geometry.Parse("M3,5 L8,2 L13,5 L13,11 L8,14 L3,11 Z M3,5 L8,8 L13,5 M8,8 L8,14");

        private Geometry _IconeGotaAgua() =>
            Geometry.Parse("M8,1 C8,1 3,7 3,10.5 C3,13.5 5.2,15 8,15 C10.8,15 13,13.5 13,10.5 C13,7 8,1 8,1 Z");

        private Geometry _IconeRaio() =>
            Geometry.Parse("M9,1 L4,9 L7,9 L6,15 L12,7 L9,7 L10,1 Z");

        private Geometry _IconePredio() =>
            Geometry.Parse("M2,14 L2,6 L8,2 L14,6 L14,14 Z M5,14 L5,9 L11,9 L11,14");

        private Geometry _IconeVentilador() =>
            new GeometryGroup
            {
                Children =
                {
                    Geometry.Parse("M8,8 C8,8 6,3 8,1 C10,3 8,8 8,8 Z"),
                    Geometry.Parse("M8,8 C8,8 13,6 15,8 C13,10 8,8 8,8 Z"),
                    Geometry.Parse("M8,8 C8,8 6,13 8,15 C10,13 8,8 8,8 Z"),
                    Geometry.Parse("M8,8 C8,8 3,10 1,8 C3,6 8,8 8,8 Z"),
                    new EllipseGeometry(new System.Windows.Point(8, 8), 1.5, 1.5)
                }
            };

        private Geometry _IconeGenerico() =>
            Geometry.Parse("M2,4 L14,4 L14,12 L2,12 Z M5,4 L5,12 M11,4 L11,12 M2,8 L14,8");

        /// <summary>
        /// Pseudo-nome amigavel pra cor custom (RGB). Baseado em
        /// thresholds — devolve um nome de cor canonico quando a cor
        /// se encaixa nas faixas. Fallback "Cor personalizada".
        /// </summary>
        private string _NomeAmigavelCor(byte r, byte g, byte b)
        {
            int max = Math.Max(r, Math.Max(g, b));
            int min = Math.Min(r, Math.Min(g, b));
            int diff = max - min;

            if (diff < 25)
            {
                if (max < 70) return "Preto";
                if (max > 220) return "Branco";
                return "Cinza";
            }

            // Dominante
            if (r > g && r > b)
            {
                if (g > 100 && b < 80) return "Laranja";
                return "Vermelho";
            }
            if (g > r && g > b)
            {
                if (b > 100) return "Verde agua";
                return "Verde";
            }
            if (b > r && b > g)
            {
                if (r > 100) return "Roxo";
                return "Azul";
            }
            if (r > 200 && g > 150 && b < 80) return "Amarelo";
            if (r > 100 && g < 100 && b < 80) return "Marrom";
            return "Cor personalizada";
        }

        /// <summary>
        /// Tira a extensao .rvt do nome do link pra exibicao humana. O
        /// Revit normalmente inclui ".rvt" no Name do RevitLinkInstance,
        /// e o manual exemplifica "Estrutura" puro. Aqui normaliza.
        /// </summary>
        private string _NomeAmigavelLink(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return "(sem nome)";
            if (nome.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                nome = nome.Substring(0, nome.Length - 4);
            return nome;
        }

        /// <summary>
        /// Marca/desmarca a visibilidade do link RVT na vista 3D
        /// configurada para exportação colorida. Wraps localizados em
        /// transação silenciosa — falhas (vista sem permissão de modificar)
        /// são absorvidas.
        /// </summary>
        private void _SetVisibilidadeLinkNaVista(long linkIdValue, bool visivel)
        {
            if (_view3D == null) return;

            ElementId linkId = ElementIdCompat.DeId(linkIdValue);
            try
            {
                using (var t = new Transaction(_doc, "ArtemisX - Visibilidade do vinculo"))
                {
                    t.Start();
                    var ids = new List<ElementId> { linkId };
                    if (visivel)
                        _view3D.UnhideElements(ids);
                    else
                        _view3D.HideElements(ids);
                    t.Commit();
                }
            }
            catch (Exception)
            {
                // Vista pode ser template/somente leitura — nao bloqueia
                // a exportacao, so ignora silenciosamente.
            }
        }

        /// <summary>
        /// Popula o combo de fontes de cores com:
        ///   1. Padrao ArtemisX (UsarColorizacaoTab=true → fluxo Geral/Cor
        ///      da aba do projeto — comportamento anterior preservado).
        ///   2. Vista 3D dedicada de exportacao (se ja existir).
        ///   3. Vista ativa (caso o user queira reusar a que esta aberta).
        ///   4. Todos os View Templates do projeto.
        /// </summary>
        private void _PopularFontesCores()
        {
            _fontesCores.Clear();

            // Item 1 — preset Artemis (sempre presente)
            _fontesCores.Add(new FonteCoresItem
            {
                Label = "Padrao ArtemisX",
                Vista = null,
                UsarPrefs = false,
                UsarColorizacaoTab = true
            });

            // Item 2 — Vista 3D dedicada de exportacao
            if (_view3D != null)
            {
                _fontesCores.Add(new FonteCoresItem
                {
                    Label = "Vista 3D de exportacao: " + (_view3D.Name ?? "(sem nome)"),
                    Vista = _view3D,
                    UsarPrefs = false
                });
            }

            // Item 3 — Vista ativa (pulada se coincidir com a anterior)
            try
            {
                var vAtiva = _doc.ActiveView;
                if (vAtiva != null && (_view3D == null || vAtiva.Id != _view3D.Id))
                {
                    _fontesCores.Add(new FonteCoresItem
                    {
                        Label = "Vista ativa: " + (vAtiva.Name ?? "(sem nome)"),
                        Vista = vAtiva,
                        UsarPrefs = false
                    });
                }
            }
            catch { /* documentos sem vista ativa legivel — silencioso */ }

            // Item 4 — View Templates do projeto, ordenados por Name
            try
            {
                var templates = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.IsTemplate)
                    .OrderBy(v => v.Name);

                foreach (var t in templates)
                {
                    _fontesCores.Add(new FonteCoresItem
                    {
                        Label = "Template: " + t.Name,
                        Vista = t,
                        UsarPrefs = false
                    });
                }
            }
            catch { /* filtro por template pode falhar em projetos antigos — silencioso */ }

            _cboFonteCores.ItemsSource = _fontesCores;
            _cboFonteCores.SelectedIndex = 0;
        }

        /// <summary>
        /// Retorna o <see cref="FonteCoresItem"/> atualmente selecionado no
        /// combo. Defaulta pro primeiro item (Padrao ArtemisX) caso o
        /// SelectedItem nao esteja setado (nao deveria acontecer porque
        /// o combo eh populado antes do usuario interagir, mas defensivo).
        /// </summary>
        private FonteCoresItem _FonteAtual()
        {
            return _cboFonteCores.SelectedItem as FonteCoresItem
                ?? (_fontesCores.Count > 0 ? _fontesCores[0] : null);
        }

        /// <summary>
        /// Disparado quando o user troca o item do combo. Re-aplica as
        /// cores da nova fonte na hora, exceto enquanto uma exportacao
        /// estiver em andamento (_exportando=true), para nao abrir
        /// dialogos aninhados durante a tela de progresso.
        /// </summary>
        private void _AoTrocarFonteCores()
        {
            // Re-aplica sem reabrir o modal de progresso (silent).
            if (_exportando) return;
            _ReaplicarCoresAgora();
        }
    }
}
