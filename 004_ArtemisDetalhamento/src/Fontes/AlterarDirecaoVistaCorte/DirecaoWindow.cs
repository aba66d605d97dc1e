/*
 * Shows a modal WPF dialog with four arrow buttons for picking a cut direction, and stores the
 * choice as a one-letter code in Resultado. The window is built at runtime from an inline XAML
 * string. Its buttons are then found by name and given click handlers that store the code and
 * close the window. Callers construct the object with a suggested code, call ShowDialog, which
 * blocks until the window closes, and then read Resultado.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Xml;

namespace CriarVistas
{
    /// <summary>
    /// Wraps a WPF Window rather than deriving from one. A closed WPF window cannot be shown again,
    /// so each instance serves a single ShowDialog call.
    /// </summary>
    public class DirecaoWindow
    {
        private Window _window;
        /// <summary>
        /// Holds "N", "S", "L" or "O" after an arrow click. If the window is closed without
        /// clicking an arrow, it keeps the value given to the constructor.
        /// </summary>
        public string Resultado { get; private set; } = "N";

        /// <summary>
        /// The suggestion is stored in Resultado before the window is built, so it is the answer
        /// returned when the user dismisses the dialog without choosing.
        /// </summary>
        public DirecaoWindow(string sugestao = "N")
        {
            Resultado = sugestao;
            Initialize(sugestao);
        }

        private void Initialize(string sugestao)
        {
            // The XAML has no code-behind class, so it cannot name event handlers; the Name
            // attributes on the four buttons let FindName reach them after loading. Layout: btnN
            // sits top centre, btnO left, btnL right and btnS bottom, around a scissors badge that
            // cannot be clicked.
            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='Direção do Corte'
        Width='320' Height='320'
        WindowStartupLocation='CenterScreen'
        ResizeMode='NoResize'
        Background='#F4F5F9'>

    <Window.Resources>
        <Style x:Key='BtnSeta' TargetType='Button'>
            <Setter Property='Background'      Value='#1E78C8'/>
            <Setter Property='Foreground'      Value='White'/>
            <Setter Property='FontSize'        Value='36'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='Width'           Value='80'/>
            <Setter Property='Height'          Value='80'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border Background='{TemplateBinding Background}'
                                CornerRadius='8'
                                Width='{TemplateBinding Width}'
                                Height='{TemplateBinding Height}'>
                            <ContentPresenter HorizontalAlignment='Center'
                                              VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter Property='Background' Value='#1256A0'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
    </Window.Resources>

    <Grid>
        <Grid.RowDefinitions>
            <RowDefinition Height='40'/>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

        <Border Grid.Row='0' Background='#1E50A0'>
            <TextBlock Text='  Selecione a direção do corte'
                       Foreground='White' FontFamily='Segoe UI'
                       FontSize='13' FontWeight='SemiBold'
                       VerticalAlignment='Center'/>
        </Border>

        <Grid Grid.Row='1'>
            <Grid.RowDefinitions>
                <RowDefinition Height='*'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='*'/>
            </Grid.RowDefinitions>
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width='*'/>
                <ColumnDefinition Width='*'/>
                <ColumnDefinition Width='*'/>
            </Grid.ColumnDefinitions>

            <Button Name='btnN' Grid.Row='0' Grid.Column='1'
                    Content='↑' Style='{StaticResource BtnSeta}'
                    VerticalAlignment='Center' HorizontalAlignment='Center'/>

            <Button Name='btnO' Grid.Row='1' Grid.Column='0'
                    Content='←' Style='{StaticResource BtnSeta}'
                    VerticalAlignment='Center' HorizontalAlignment='Center'/>

            <Border Grid.Row='1' Grid.Column='1'
                    Width='70' Height='70'
                    BorderBrush='#1E78C8' BorderThickness='2'
                    CornerRadius='35'
                    HorizontalAlignment='Center'
                    VerticalAlignment='Center'
                    Background='White'>
                <TextBlock Text='✂' FontSize='28'
                           HorizontalAlignment='Center'
                           VerticalAlignment='Center'
                           Foreground='#1E78C8'/>
            </Border>

            <Button Name='btnL' Grid.Row='1' Grid.Column='2'
                    Content='→' Style='{StaticResource BtnSeta}'
                    VerticalAlignment='Center' HorizontalAlignment='Center'/>

            <Button Name='btnS' Grid.Row='2' Grid.Column='1'
                    Content='↓' Style='{StaticResource BtnSeta}'
                    VerticalAlignment='Center' HorizontalAlignment='Center'/>
        </Grid>
    </Grid>
</Window>";

            StringReader sr = new StringReader(xaml);
            XmlReader reader = XmlReader.Create(sr);
            // XamlReader.Load parses the markup and returns the root Window element, and the named
            // elements are registered in that window's name scope.
            _window = (Window)XamlReader.Load(reader);

            var btnN = _window.FindName("btnN") as Button;
            var btnS = _window.FindName("btnS") as Button;
            var btnL = _window.FindName("btnL") as Button;
            var btnO = _window.FindName("btnO") as Button;

            // Each handler sets Resultado before calling Close, so the value is final by the time
            // ShowDialog returns.
            btnN.Click += (s, e) => { Resultado = "N"; _window.Close(); };
            btnS.Click += (s, e) => { Resultado = "S"; _window.Close(); };
            btnL.Click += (s, e) => { Resultado = "L"; _window.Close(); };
            btnO.Click += (s, e) => { Resultado = "O"; _window.Close(); };

            // Only the button matching the suggestion is touched; any other value, including null,
            // matches no case and leaves every button as styled.
            switch (sugestao)
            {
                case "N": btnN.Opacity = 1.0; break;
                case "S": btnS.Opacity = 1.0; break;
                case "L": btnL.Opacity = 1.0; break;
                case "O": btnO.Opacity = 1.0; break;
            }
        }

        /// <summary>
        /// Blocks the calling thread until an arrow handler or the window's own close button ends
        /// the dialog.
        /// </summary>
        public void ShowDialog()
        {
            _window.ShowDialog();
        }
    }
}
