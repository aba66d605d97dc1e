/*
 * Shows a read-only list of pipe pairs where one pipe runs inside another, taken from
 * ConflitosInternosAction.Varrer on the active document, and lets the user select a pair in the
 * model. The window is parsed from an inline XAML string, and its content and size settings are
 * moved onto this instance. The list, the summary label and the three buttons are then looked up
 * by name. The constructor runs the first scan. Varrer later refills the same _conflitos list that
 * the select button indexes into.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FurosArtemis.ConflitosInternos;

namespace Artemis.FrontEnd.Furos
{
    // RELATÓRIO DE CONFLITOS INTERNOS: tubos que correm por dentro de outros tubos (só leitura)
    public class ConflitosInternosModerna : Window
    {
        private UIDocument _uidoc;
        /// <summary>
        /// Kept in the same order as the ListBox rows, so a selected row index is also an index
        /// into this list; each scan replaces it.
        /// </summary>
        private List<ConflitoDetectado> _conflitos = new List<ConflitoDetectado>();
        private ListBox _lst;
        private TextBlock _lblResumo;

        public ConflitosInternosModerna(UIDocument uidoc)
        {
            _uidoc = uidoc;

            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' 
        Title='Conflitos Internos' Height='560' Width='560' 
        WindowStartupLocation='CenterScreen' Background='#0D1B3E' WindowStyle='ToolWindow'>
    <Grid Margin='15'>
        <Grid.RowDefinitions>
            <RowDefinition Height='Auto'/>
            <RowDefinition Height='*'/>
            <RowDefinition Height='Auto'/>
        </Grid.RowDefinitions>
        <Border Grid.Row='0' Background='#1E50A0' Padding='15' CornerRadius='8' Margin='0,0,0,15'>
            <StackPanel>
                <TextBlock Text='🔍 Conflitos Internos de Tubulação' FontSize='16' FontWeight='Bold' Foreground='White'/>
                <TextBlock Name='lblResumo' FontSize='12' Foreground='#D0E0FF' Margin='0,5,0,0' TextWrapping='Wrap'/>
            </StackPanel>
        </Border>
        <ListBox Name='lstConflitos' Grid.Row='1' BorderThickness='0' Background='#0A1428' Foreground='#B0CCFF'
                 ScrollViewer.VerticalScrollBarVisibility='Auto'/>
        <StackPanel Grid.Row='2' Orientation='Horizontal' HorizontalAlignment='Right' Margin='0,12,0,0'>
            <Button Name='btnSelecionar' Content='👁️ Selecionar no modelo' Padding='12,4' Margin='0,0,10,0' Background='#1E50A0' Foreground='White' BorderThickness='0' Cursor='Hand'/>
            <Button Name='btnVarrer' Content='🔄 Varrer novamente' Padding='12,4' Margin='0,0,10,0' Background='#1B6B3A' Foreground='White' BorderThickness='0' Cursor='Hand'/>
            <Button Name='btnFechar' Content='Fechar' Padding='12,4' Background='Transparent' Foreground='#C0C8DC' BorderThickness='0' Cursor='Hand'/>
        </StackPanel>
    </Grid>
</Window>";

            // Parses the XAML into a throwaway Window and moves its Content here. Content is
            // cleared on the source first because a WPF element can have only one parent. Only
            // background, title, size and startup location are copied from it.
            Window win = (Window)XamlReader.Load(XmlReader.Create(new StringReader(xaml)));
            object conteudo = win.Content; win.Content = null;
            this.Content = conteudo; this.Background = win.Background; this.Title = win.Title;
            this.Height = win.Height; this.Width = win.Width; this.WindowStartupLocation = win.WindowStartupLocation;

            // FindName still works after the move because the names were registered in the name
            // scope of the parsed root window.
            _lst = (ListBox)win.FindName("lstConflitos");
            _lblResumo = (TextBlock)win.FindName("lblResumo");

            ((Button)win.FindName("btnVarrer")).Click += (s, e) => Varrer();
            ((Button)win.FindName("btnFechar")).Click += (s, e) => this.Close();
            ((Button)win.FindName("btnSelecionar")).Click += (s, e) =>
            {
                // With nothing selected the index is -1 and the click does nothing.
                if (_lst.SelectedIndex < 0) return;
                ConflitoDetectado c = _conflitos[_lst.SelectedIndex];
                // Selects both pipes of the pair, but ShowElements brings only the first one into
                // view.
                _uidoc.Selection.SetElementIds(new List<ElementId> { c.TuboA, c.TuboB });
                _uidoc.ShowElements(c.TuboA);
            };

            Varrer();
        }

        private void Varrer()
        {
            // The rescan button calls this again, reading the document afresh and replacing both
            // the list and the rows built from it.
            _conflitos = ConflitosInternosAction.Varrer(_uidoc.Document);
            // Each row is a string with both element ids and the penetration, axis distance and
            // radius sum, in millimetres to one decimal. Rows follow _conflitos order, so the
            // summary's deepest-first wording depends on the order Varrer returns.
            _lst.ItemsSource = _conflitos.Select(c =>
                $"Tubo {ElementIdCompat.ValorId(c.TuboA)} × Tubo {ElementIdCompat.ValorId(c.TuboB)} — penetração {c.Penetracao:F1} mm " +
                $"(distância entre eixos {c.DistanciaMm:F1} mm, soma dos raios {c.SomaRaiosMm:F1} mm)").ToList();
            // An empty result shows a message instead of a count.
            _lblResumo.Text = _conflitos.Count == 0
                ? "Nenhum tubo correndo por dentro de outro."
                : $"{_conflitos.Count} conflito(s), do mais profundo ao mais raso.";
        }
    }
}
