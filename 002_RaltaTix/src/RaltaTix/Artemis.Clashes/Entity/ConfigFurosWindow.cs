/*
 * Edits a HoleConfiguration in place through a tabbed form with beam, slab and general settings.
 * The constructor loads the layout from inline XAML, moves it onto this window, looks up each
 * control by name and fills it from the configuration. Nothing is written back until Salvar is
 * clicked. Its handler parses each text box, assigns only the values that parse, copies the check
 * boxes and closes the window. The caller sees the changes through the same object it passed in.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml;

namespace FuracaoPlugin
{
    // JANELA DE CONFIGURAÇÕES 
    public class ConfigFurosWindow : Window
    {
        /// <summary>
        /// The window keeps no copy of config; saving writes straight into the caller's object.
        /// </summary>
        public ConfigFurosWindow(HoleConfiguration config)
        {
            // The beam tab (suffix V) and the slab tab (suffix L) repeat the same four fields:
            // side clearance, extra length, a grouping toggle and a grouping distance. The general
            // tab holds the level search offsets, labelled in metres, and the void-handling flag.
            // Control names here must match the FindName lookups below.
            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' 
        Title='Config' Width='400' Height='500' WindowStartupLocation='CenterOwner' ResizeMode='NoResize'
        Background='Transparent' WindowStyle='None' AllowsTransparency='True'>
    <Border CornerRadius='8' Background='White' BorderBrush='#6B4FA0' BorderThickness='2' ClipToBounds='True'>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='50'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='50'/>
            </Grid.RowDefinitions>
            <Border Grid.Row='0' Background='#6B4FA0'>
                <TextBlock Text='⚙️ Configurações Avançadas' Foreground='White' FontWeight='SemiBold' VerticalAlignment='Center' Margin='15,0,0,0'/>
            </Border>
            <TabControl Grid.Row='1' Margin='10' BorderThickness='0' Background='Transparent'>
                <TabItem Header='VIGAS'>
                    <StackPanel Margin='10,15,10,0'>
                        <TextBlock Text='Folga Lateral Total (mm):' FontSize='12' FontWeight='SemiBold' Foreground='#333' Margin='0,0,0,4'/>
                        <TextBox Name='txtFolgaV' Height='28' Padding='4' Margin='0,0,0,15'/>
                        <TextBlock Text='Sobra de Comprimento Total (mm):' FontSize='12' FontWeight='SemiBold' Foreground='#333' Margin='0,0,0,4'/>
                        <TextBox Name='txtSobraV' Height='28' Padding='4' Margin='0,0,0,20'/>
                        <CheckBox Name='chkShaftV' Content='Agrupar Furos Próximos (Criar Shaft)' Margin='0,0,0,8' FontWeight='SemiBold' Foreground='#1E3A6A'/>
                        <TextBlock Text='Distância Max para Agrupar (mm):' FontSize='11' Foreground='#666' Margin='0,0,0,4'/>
                        <TextBox Name='txtDistShaftV' Height='28' Padding='4'/>
                    </StackPanel>
                </TabItem>
                <TabItem Header='LAJES'>
                    <StackPanel Margin='10,15,10,0'>
                        <TextBlock Text='Folga Lateral Total (mm):' FontSize='12' FontWeight='SemiBold' Foreground='#333' Margin='0,0,0,4'/>
                        <TextBox Name='txtFolgaL' Height='28' Padding='4' Margin='0,0,0,15'/>
                        <TextBlock Text='Sobra de Comprimento Total (mm):' FontSize='12' FontWeight='SemiBold' Foreground='#333' Margin='0,0,0,4'/>
                        <TextBox Name='txtSobraL' Height='28' Padding='4' Margin='0,0,0,20'/>
                        <CheckBox Name='chkShaftL' Content='Agrupar Furos Próximos (Criar Shaft)' Margin='0,0,0,8' FontWeight='SemiBold' Foreground='#1E3A6A'/>
                        <TextBlock Text='Distância Max para Agrupar (mm):' FontSize='11' Foreground='#666' Margin='0,0,0,4'/>
                        <TextBox Name='txtDistShaftL' Height='28' Padding='4'/>
                    </StackPanel>
                </TabItem>
                <TabItem Header='GERAL'>
                    <StackPanel Margin='10,15,10,0'>
                        <TextBlock Text='Limites de Busca de Pavimento:' FontSize='13' FontWeight='Bold' Foreground='#1E50A0' Margin='0,0,0,10'/>
                        <Grid Margin='0,0,0,20'>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='20'/>
                                <ColumnDefinition Width='*'/>
                            </Grid.ColumnDefinitions>
                            <StackPanel Grid.Column='0'>
                                <TextBlock Text='Acima (m):' FontSize='11' Foreground='#666'/>
                                <TextBox Name='txtUp' Height='28' Padding='4'/>
                            </StackPanel>
                            <StackPanel Grid.Column='2'>
                                <TextBlock Text='Abaixo (m):' FontSize='11' Foreground='#666'/>
                                <TextBox Name='txtDown' Height='28' Padding='4'/>
                            </StackPanel>
                        </Grid>
                        <TextBlock Text='Tratamento de Geometria:' FontSize='13' FontWeight='Bold' Foreground='#1E50A0' Margin='0,0,0,10'/>
                        <CheckBox Name='chkIgnoreVoids' Content='Ignorar Vazios/Furos (Tratar como Sólido)' Margin='0,0,0,8' FontWeight='SemiBold' Foreground='#1E3A6A'/>
                    </StackPanel>
                </TabItem>
            </TabControl>
            <Border Grid.Row='2' Background='#F0F2F8'>
                <Button Name='btnSalvar' Content='Salvar' Width='80' Height='30' Margin='0,0,15,0' HorizontalAlignment='Right' Background='White' BorderBrush='#C0C8DC' BorderThickness='1' Cursor='Hand'/>
            </Border>
        </Grid>
    </Border>
</Window>";

            // The parsed window serves only as a template: its content is detached and reattached
            // here along with size, placement, style and transparency.
            Window win = (Window)XamlReader.Load(XmlReader.Create(new StringReader(xaml)));
            object content = win.Content; win.Content = null;
            this.Content = content; this.Background = win.Background; this.AllowsTransparency = win.AllowsTransparency;
            this.WindowStyle = win.WindowStyle; this.WindowStartupLocation = win.WindowStartupLocation; this.Width = win.Width; this.Height = win.Height;

            // A control renamed in the XAML makes its lookup return null, and the first assignment
            // to it below then throws.
            TextBox txtFolgaV = (TextBox)win.FindName("txtFolgaV"); TextBox txtSobraV = (TextBox)win.FindName("txtSobraV");
            CheckBox chkShaftV = (CheckBox)win.FindName("chkShaftV"); TextBox txtDistShaftV = (TextBox)win.FindName("txtDistShaftV");
            TextBox txtFolgaL = (TextBox)win.FindName("txtFolgaL"); TextBox txtSobraL = (TextBox)win.FindName("txtSobraL");
            CheckBox chkShaftL = (CheckBox)win.FindName("chkShaftL"); TextBox txtDistShaftL = (TextBox)win.FindName("txtDistShaftL");
            TextBox txtUp = (TextBox)win.FindName("txtUp"); TextBox txtDown = (TextBox)win.FindName("txtDown");
            CheckBox chkIgnoreVoids = (CheckBox)win.FindName("chkIgnoreVoids");

            // Numbers are shown with the current culture, so a decimal may appear with a comma;
            // the save handler turns commas back into dots before parsing.
            txtFolgaV.Text = config.BeamSpacing.ToString(); txtSobraV.Text = config.BeamExcessLength.ToString();
            chkShaftV.IsChecked = config.BeamEnableShaft; txtDistShaftV.Text = config.BeamShaftGroupingDistance.ToString();
            txtFolgaL.Text = config.SlabSpacing.ToString(); txtSobraL.Text = config.SlabExcessLength.ToString();
            chkShaftL.IsChecked = config.SlabEnableShaft; txtDistShaftL.Text = config.SlabShaftGroupingDistance.ToString();
            // The level offsets are shown rounded to two decimals: a stored 1.234 appears as 1.23
            // and is written back as 1.23 on save even if the field was not touched.
            txtUp.Text = config.LevelOffsetUp.ToString("F2"); txtDown.Text = config.LevelOffsetDown.ToString("F2");
            chkIgnoreVoids.IsChecked = config.IgnoreExistingVoids;

            ((Button)win.FindName("btnSalvar")).Click += (s, e) => {
                // Replacing commas with dots and parsing with the invariant culture makes both
                // "12,5" and "12.5" yield 12.5 whatever the system locale.
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                // Each field is assigned only when it parses; an empty or non-numeric entry keeps
                // the previous value instead of turning it into zero. No unit conversion happens
                // here, so numbers are stored as typed.
                if (double.TryParse(txtFolgaV.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, culture, out double fv)) config.BeamSpacing = fv;
                if (double.TryParse(txtSobraV.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, culture, out double sv)) config.BeamExcessLength = sv;
                if (double.TryParse(txtDistShaftV.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, culture, out double dsv)) config.BeamShaftGroupingDistance = dsv;
                // IsChecked is nullable; comparing with true maps both unchecked and indeterminate
                // to false.
                config.BeamEnableShaft = chkShaftV.IsChecked == true;

                if (double.TryParse(txtFolgaL.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, culture, out double fl)) config.SlabSpacing = fl;
                if (double.TryParse(txtSobraL.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, culture, out double sl)) config.SlabExcessLength = sl;
                if (double.TryParse(txtDistShaftL.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, culture, out double dsl)) config.SlabShaftGroupingDistance = dsl;
                config.SlabEnableShaft = chkShaftL.IsChecked == true;

                // Any value that parses is stored, negative numbers included; no range check is
                // made here.
                if (double.TryParse(txtUp.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, culture, out double up)) config.LevelOffsetUp = up;
                if (double.TryParse(txtDown.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, culture, out double down)) config.LevelOffsetDown = down;
                config.IgnoreExistingVoids = chkIgnoreVoids.IsChecked == true;

                // There is no cancel button and the borderless window has no caption buttons, so
                // Salvar is the form's only on-screen way out.
                this.Close();
            };
        }
    }
}
