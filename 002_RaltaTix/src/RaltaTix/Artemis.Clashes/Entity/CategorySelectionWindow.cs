/*
 * Modal chooser that records which category the automatic hole creation should target. The
 * constructor loads a borderless, transparent layout from inline XAML, moves its content onto this
 * window and wires four buttons. Three of them store a TargetCategory in SelectedCategory and set
 * DialogResult to true, while Cancelar sets it to false. Callers should read SelectedCategory only
 * after ShowDialog returns true.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml;

namespace FuracaoPlugin
{
    public class CategorySelectionWindow : Window
    {
        /// <summary>
        /// Written only from the constructor's click handlers; when the dialog is cancelled it
        /// keeps its default value.
        /// </summary>
        public TargetCategory SelectedCategory { get; private set; }

        public CategorySelectionWindow()
        {
            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' 
        Title='Alvo' Width='360' Height='260' WindowStartupLocation='CenterOwner' ResizeMode='NoResize'
        Background='Transparent' WindowStyle='None' AllowsTransparency='True'>
    <Border CornerRadius='12' Background='#0D1B3E' BorderBrush='#00D9FF' BorderThickness='1' ClipToBounds='True'>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='50'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='50'/>
            </Grid.RowDefinitions>
            <Border Grid.Row='0' Background='#1E50A0'>
                <TextBlock Text='🎯 Alvo da Furação Automática' Foreground='White' FontWeight='Bold' VerticalAlignment='Center' HorizontalAlignment='Center' FontSize='15'/>
            </Border>
            <StackPanel Grid.Row='1' Margin='30,15,30,15' VerticalAlignment='Center'>
                <Border Background='#1E50A0' CornerRadius='6' Margin='0,0,0,10'>
                    <Button Name='btnVigas' Content='Somente VIGAS' Height='35' Background='Transparent' Foreground='White' FontWeight='Bold' BorderThickness='0' Cursor='Hand'/>
                </Border>
                <Border Background='#1B6B3A' CornerRadius='6' Margin='0,0,0,10'>
                    <Button Name='btnLajes' Content='Somente LAJES' Height='35' Background='Transparent' Foreground='White' FontWeight='Bold' BorderThickness='0' Cursor='Hand'/>
                </Border>
                <Border Background='#E67E22' CornerRadius='6'>
                    <Button Name='btnAmbos' Content='AMBOS (Vigas e Lajes)' Height='35' Background='Transparent' Foreground='White' FontWeight='Bold' BorderThickness='0' Cursor='Hand'/>
                </Border>
            </StackPanel>
            <Border Grid.Row='2' Background='#0A1428'>
                <Button Name='btnCancelar' Content='Cancelar' Width='100' Height='30' Background='Transparent' Foreground='#C0C8DC' FontWeight='SemiBold' BorderThickness='0' Cursor='Hand'/>
            </Border>
        </Grid>
    </Border>
</Window>";

            // Content is detached from the parsed window before being reattached here, since an
            // element cannot have two parents.
            Window win = (Window)XamlReader.Load(XmlReader.Create(new StringReader(xaml)));
            object conteudo = win.Content; win.Content = null;
            // AllowsTransparency and WindowStyle are copied together because a transparent window
            // must be borderless, and both have to be set before the window is shown.
            this.Content = conteudo; this.Background = win.Background; this.AllowsTransparency = win.AllowsTransparency;
            // Setting DialogResult in the handlers below closes the dialog and is valid only when
            // it was opened with ShowDialog; there is no other close path, as the borderless
            // window has no caption buttons.
            this.WindowStyle = win.WindowStyle; this.WindowStartupLocation = win.WindowStartupLocation; this.Width = win.Width; this.Height = win.Height;

            ((Button)win.FindName("btnVigas")).Click += (s, e) => { SelectedCategory = TargetCategory.Vigas; this.DialogResult = true; };
            ((Button)win.FindName("btnLajes")).Click += (s, e) => { SelectedCategory = TargetCategory.Lajes; this.DialogResult = true; };
            ((Button)win.FindName("btnAmbos")).Click += (s, e) => { SelectedCategory = TargetCategory.Ambos; this.DialogResult = true; };
            ((Button)win.FindName("btnCancelar")).Click += (s, e) => { this.DialogResult = false; };
        }
    }
}
