// Botões de minimizar/maximizar/fechar para janelas sem o chrome do Windows.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Botões da barra de título, no visual de ProdutividadeUI.BotaoTitulo e DlgUI.BotaoJanela:
    /// botão plano com glifo Segoe MDL2, hover cinza (fechar: vermelho).</summary>
    public static class TitleBarButtons
    {
        public static UIElement CriarMinimizar(Action acao) => _Botao("\uE921", acao, false);

        public static UIElement CriarMaximizar(Action acao) => _Botao("\uE922", acao, false);

        public static UIElement CriarFechar(Action acao) => _Botao("\uE8BB", acao, true);

        private static Button _Botao(string glifo, Action acao, bool fechar)
        {
            var b = new Button
            {
                Content = glifo,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 10,
                Width = 34, Height = 26,
                Margin = new Thickness(2, 0, 0, 0),
                Background = Brushes.Transparent,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0)
            };
            // Template sem hover visual próprio — o hover é tratado pelos handlers abaixo.
            try
            {
                b.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>"
                  + "<Border Background='{TemplateBinding Background}' CornerRadius='6' SnapsToDevicePixels='True'>"
                  + "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>"
                  + "</Border></ControlTemplate>");
            }
            catch { /* usar template padrão */ }
            b.MouseEnter += (s, e) =>
            {
                b.Background = fechar ? new SolidColorBrush(Color.FromRgb(0xE8, 0x11, 0x23)) : ArtemisTheme.BordaSutilBrush;
                b.Foreground = fechar ? Brushes.White : ArtemisTheme.TextoTituloBrush;
            };
            b.MouseLeave += (s, e) =>
            {
                b.Background = Brushes.Transparent;
                b.Foreground = ArtemisTheme.TextoDicaBrush;
            };
            b.Click += (s, e) => { try { acao?.Invoke(); } catch { } };
            return b;
        }
    }
}
