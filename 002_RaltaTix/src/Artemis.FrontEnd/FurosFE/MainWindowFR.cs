/*
 * Shows a borderless confirmation dialog that explains the automatic hole workflow, reports how
 * many Artemis holes the document already has, and records the user's choice. The layout comes
 * from an inline XAML string whose content and window settings are moved onto this instance. The
 * caller opens it and reads Executar afterwards.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FuracaoPlugin;

namespace Artemis.FrontEnd.FurosFE
{
    // JANELA DE ENTRADA DOS FUROS: explica o fluxo e pergunta se executa
    public class MainWindowFR : Window
    {
        /// <summary>
        /// False until the Execute button is clicked; Cancel, or closing the window any other way,
        /// leaves it false.
        /// </summary>
        public bool Executar { get; private set; }

        /// <summary>
        /// The document is queried once, during construction, for the count of existing holes
        /// through FuracaoAction.ColetarFurosExistentes, and the label is not refreshed while the
        /// dialog stays open. The button handlers set DialogResult, which closes the window and is
        /// only valid when the window was opened with ShowDialog.
        /// </summary>
        public MainWindowFR(Document doc, UIDocument uidoc)
        {
            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' 
        Title='Furos' Width='420' Height='300' WindowStartupLocation='CenterScreen' ResizeMode='NoResize'
        Background='Transparent' WindowStyle='None' AllowsTransparency='True'>
    <Border CornerRadius='12' Background='#0D1B3E' BorderBrush='#00D9FF' BorderThickness='1' ClipToBounds='True'>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='50'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='50'/>
            </Grid.RowDefinitions>
            <Border Grid.Row='0' Background='#1E50A0'>
                <TextBlock Text='🔩 Furação Automática ArtemisX' Foreground='White' FontWeight='Bold' VerticalAlignment='Center' HorizontalAlignment='Center' FontSize='15'/>
            </Border>
            <StackPanel Grid.Row='1' Margin='25,15,25,10'>
                <TextBlock Text='Selecione tubos, peças e estruturas (vigas, lajes, pilares), no modelo ou em vínculos. O Artemis acha as interferências e cria os furos (Artemis_Furo_Viga / Artemis_Furo_Laje), agrupa shafts e aponta os furos que ferem as regras.' 
                           Foreground='#B0CCFF' FontSize='12' TextWrapping='Wrap'/>
                <TextBlock Name='lblExistentes' Foreground='#00D9FF' FontSize='12' FontWeight='SemiBold' Margin='0,12,0,0'/>
            </StackPanel>
            <Border Grid.Row='2' Background='#0A1428'>
                <StackPanel Orientation='Horizontal' HorizontalAlignment='Right' Margin='0,0,15,0'>
                    <Button Name='btnCancelar' Content='Cancelar' Width='90' Height='30' Margin='0,0,10,0' Background='Transparent' Foreground='#C0C8DC' FontWeight='SemiBold' BorderThickness='0' Cursor='Hand'/>
                    <Border Background='#1B6B3A' CornerRadius='6'>
                        <Button Name='btnExecutar' Content='Executar' Width='100' Height='30' Background='Transparent' Foreground='White' FontWeight='Bold' BorderThickness='0' Cursor='Hand'/>
                    </Border>
                </StackPanel>
            </Border>
        </Grid>
    </Border>
</Window>";

            // The parsed window's content is detached before reuse because an element can belong
            // to only one parent. AllowsTransparency and WindowStyle None are both copied because
            // WPF shows a transparent window only without a standard frame. That lets the rounded
            // Border with its cyan outline form the visible edge of the dialog.
            Window win = (Window)XamlReader.Load(XmlReader.Create(new StringReader(xaml)));
            object conteudo = win.Content; win.Content = null;
            this.Content = conteudo; this.Background = win.Background; this.AllowsTransparency = win.AllowsTransparency;
            this.WindowStyle = win.WindowStyle; this.WindowStartupLocation = win.WindowStartupLocation; this.Width = win.Width; this.Height = win.Height;

            ((TextBlock)win.FindName("lblExistentes")).Text = $"Furos Artemis já no projeto: {FuracaoAction.ColetarFurosExistentes(doc).Count}";
            ((Button)win.FindName("btnExecutar")).Click += (s, e) => { Executar = true; this.DialogResult = true; };
            ((Button)win.FindName("btnCancelar")).Click += (s, e) => { Executar = false; this.DialogResult = false; };
        }
    }
}
