using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace FuracaoPlugin
{
    // JANELA PRINCIPAL DOS FUROS (não modal): o trabalho no modelo passa por um ExternalEvent
    public class FuracaoWindow : Window
    {
        private Document _doc;
        private UIDocument _uidoc;
        private ArtemisRequestHandler _handler;
        private ExternalEvent _exEvent;
        private HoleConfiguration _config = new HoleConfiguration();
        private ElementId _linkId = ElementId.InvalidElementId;
        private TextBlock _lblStatus;
        private ProgressBar _progresso;

        /// <summary>
        /// The layout is loaded from XAML into a temporary window, then its content and window
        /// settings are moved onto this instance. Every operation on the model is queued through
        /// _exEvent, so it runs inside Revit's API context and never directly in a click handler.
        /// </summary>
        public FuracaoWindow(Document doc, UIDocument uidoc)
        {
            _doc = doc;
            _uidoc = uidoc;
            _handler = new ArtemisRequestHandler();
            _exEvent = ExternalEvent.Create(_handler);

            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' 
        Title='Furação Artemis' Width='420' Height='590' WindowStartupLocation='CenterScreen' ResizeMode='NoResize'
        Background='#0D1B3E' WindowStyle='ToolWindow'>
    <Grid Margin='15'>
        <Grid.RowDefinitions>
            <RowDefinition Height='Auto'/>
            <RowDefinition Height='Auto'/>
            <RowDefinition Height='Auto'/>
            <RowDefinition Height='*'/>
            <RowDefinition Height='Auto'/>
        </Grid.RowDefinitions>
        <Border Grid.Row='0' Background='#1E50A0' Padding='12' CornerRadius='8' Margin='0,0,0,12'>
            <TextBlock Text='🔩 Furação Automática' FontSize='16' FontWeight='Bold' Foreground='White'/>
        </Border>
        <Border Grid.Row='1' Background='#15254A' CornerRadius='6' Padding='12' Margin='0,0,0,10'>
            <StackPanel>
                <TextBlock Text='Disciplina:' Foreground='#B0CCFF' FontSize='11'/>
                <ComboBox Name='cmbDisciplina' Height='26' Margin='0,2,0,8' SelectedIndex='0'>
                    <ComboBoxItem Content='HID'/><ComboBoxItem Content='SAN'/><ComboBoxItem Content='PLU'/>
                </ComboBox>
                <TextBlock Text='Formato do furo:' Foreground='#B0CCFF' FontSize='11'/>
                <ComboBox Name='cmbFormato' Height='26' Margin='0,2,0,8' SelectedIndex='0'>
                    <ComboBoxItem Content='Retangular'/><ComboBoxItem Content='Circular'/>
                </ComboBox>
                <TextBlock Text='Quando já existe um furo no ponto:' Foreground='#B0CCFF' FontSize='11'/>
                <ComboBox Name='cmbExistente' Height='26' Margin='0,2,0,8' SelectedIndex='0'>
                    <ComboBoxItem Content='Manter o original'/><ComboBoxItem Content='Substituir'/><ComboBoxItem Content='Criar shaft'/>
                </ComboBox>
                <CheckBox Name='chkLinks' Content='Selecionar também elementos de vínculos (links)' Foreground='White' IsChecked='True' Margin='0,0,0,10'/>
                <StackPanel Orientation='Horizontal'>
                    <Button Name='btnConfig' Content='⚙️ Configurações' Width='130' Height='32' Margin='0,0,10,0' Background='#6B4FA0' Foreground='White' BorderThickness='0' Cursor='Hand'/>
                    <Button Name='btnFurar' Content='🎯 Selecionar e Furar' Width='220' Height='32' Background='#1B6B3A' Foreground='White' FontWeight='Bold' BorderThickness='0' Cursor='Hand'/>
                </StackPanel>
            </StackPanel>
        </Border>
        <Border Grid.Row='2' Background='#15254A' CornerRadius='6' Padding='12'>
            <StackPanel>
                <TextBlock Text='📐 Detalhamento 2D (planta ativa)' Foreground='White' FontWeight='Bold' Margin='0,0,0,8'/>
                <StackPanel Orientation='Horizontal' Margin='0,0,0,6'>
                    <CheckBox Name='chkVigas' Content='Vigas' Foreground='White' IsChecked='True' Margin='0,0,15,0'/>
                    <CheckBox Name='chkLajes' Content='Lajes' Foreground='White' IsChecked='True' Margin='0,0,15,0'/>
                    <CheckBox Name='chkCotar' Content='Cotas' Foreground='White' IsChecked='True' Margin='0,0,15,0'/>
                    <CheckBox Name='chkTags' Content='Tags' Foreground='White' IsChecked='True'/>
                </StackPanel>
                <TextBlock Text='Afastamento da cota (cm):' Foreground='#B0CCFF' FontSize='11'/>
                <TextBox Name='txtOffset' Text='50' Height='26' Padding='3' Margin='0,2,0,8'/>
                <Button Name='btnDetalhar' Content='Detalhar Planta' Height='32' Background='#1E50A0' Foreground='White' FontWeight='Bold' BorderThickness='0' Cursor='Hand'/>
            </StackPanel>
        </Border>
        <StackPanel Grid.Row='3' VerticalAlignment='Bottom' Margin='0,10,0,10'>
            <ProgressBar Name='pbProgresso' Height='8' Minimum='0' Maximum='100'/>
            <TextBlock Name='lblStatus' Text='Pronto.' Foreground='#B0CCFF' FontSize='11' TextWrapping='Wrap' Margin='0,6,0,0'/>
        </StackPanel>
        <Button Grid.Row='4' Name='btnFechar' Content='Fechar' Width='100' Height='30' HorizontalAlignment='Right' Background='Transparent' Foreground='#C0C8DC' BorderThickness='0' Cursor='Hand'/>
    </Grid>
</Window>";

            Window win = (Window)XamlReader.Load(XmlReader.Create(new StringReader(xaml)));
            // Content is detached from the temporary window before it is reassigned, because a WPF
            // element can have only one logical parent.
            object conteudo = win.Content; win.Content = null;
            this.Content = conteudo; this.Background = win.Background; this.Title = win.Title;
            this.WindowStyle = win.WindowStyle; this.WindowStartupLocation = win.WindowStartupLocation; this.Width = win.Width; this.Height = win.Height;
            this.ResizeMode = win.ResizeMode;

            // The named controls are found through the temporary window's name scope, which still
            // resolves them after the content has moved.
            ComboBox cmbDisciplina = (ComboBox)win.FindName("cmbDisciplina"); ComboBox cmbFormato = (ComboBox)win.FindName("cmbFormato");
            ComboBox cmbExistente = (ComboBox)win.FindName("cmbExistente"); CheckBox chkLinks = (CheckBox)win.FindName("chkLinks");
            CheckBox chkVigas = (CheckBox)win.FindName("chkVigas"); CheckBox chkLajes = (CheckBox)win.FindName("chkLajes");
            CheckBox chkCotar = (CheckBox)win.FindName("chkCotar"); CheckBox chkTags = (CheckBox)win.FindName("chkTags");
            TextBox txtOffset = (TextBox)win.FindName("txtOffset");
            _lblStatus = (TextBlock)win.FindName("lblStatus"); _progresso = (ProgressBar)win.FindName("pbProgresso");

            ((Button)win.FindName("btnConfig")).Click += (s, e) => new ConfigFurosWindow(_config) { Owner = this }.ShowDialog();

            ((Button)win.FindName("btnFurar")).Click += (s, e) =>
            {
                var cat = new CategorySelectionWindow { Owner = this };
                // If the category dialog is cancelled, nothing is changed and no event is raised.
                if (cat.ShowDialog() != true) return;
                _config.CategoryMode = cat.SelectedCategory;
                _config.Discipline = ((ComboBoxItem)cmbDisciplina.SelectedItem).Content.ToString();
                _config.Shape = cmbFormato.SelectedIndex == 1 ? HoleShape.Circular : HoleShape.Rectangular;
                // This cast relies on the combo items ("Manter", "Substituir", "Criar shaft")
                // being in the same order as the ConflictResolution values.
                ConflictResolution resolucao = (ConflictResolution)cmbExistente.SelectedIndex;
                bool links = chkLinks.IsChecked == true;
                // The UI values are copied into locals now because the action runs later, when
                // Revit raises the event. Changing the controls after the click does not affect a
                // pending run.
                _handler.ActionToExecute = (app) => SelecionarEFurar(resolucao, links);
                _exEvent.Raise();
            };

            ((Button)win.FindName("btnDetalhar")).Click += (s, e) =>
            {
                // Commas are turned into dots so that "12,5" parses with the invariant culture. If
                // the text cannot be parsed, offsetCm stays 0 and the dimension search starts at
                // the hole.
                double.TryParse(txtOffset.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double offsetCm);
                bool vigas = chkVigas.IsChecked == true, lajes = chkLajes.IsChecked == true;
                bool cotar = chkCotar.IsChecked == true, tags = chkTags.IsChecked == true;
                // _linkId is read when the action runs, so it is the link picked in the most
                // recent hole run, or none.
                _handler.ActionToExecute = (app) =>
                    new MotorDetalhamento(_doc, _uidoc.ActiveView, offsetCm, _linkId).Processar(vigas, lajes, cotar, tags);
                _exEvent.Raise();
            };

            ((Button)win.FindName("btnFechar")).Click += (s, e) => this.Close();
        }

        // Roda dentro do ExternalEvent (contexto da API do Revit)
        private void SelecionarEFurar(ConflictResolution resolucao, bool links)
        {
            // The lists are emptied so each run holds only the current picks.
            _config.Pipes.Clear(); _config.Fittings.Clear(); _config.Structures.Clear();
            try
            {
                // Cancelling the host pick throws OperationCanceledException. It is swallowed so
                // the link pick still happens.
                FuracaoAction.AdicionarSelecao(_doc, _config, _uidoc.Selection.PickObjects(ObjectType.Element,
                    new LocalSelectionFilter(_config.CategoryMode), "Selecione tubos, peças e estruturas do modelo (Concluir para seguir)"));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            if (links)
            {
                try
                {
                    IList<Autodesk.Revit.DB.Reference> refsLink = _uidoc.Selection.PickObjects(ObjectType.LinkedElement,
                        new LinkSelectionFilter(_doc, _config.CategoryMode), "Selecione elementos nos vínculos (Concluir para seguir)");
                    FuracaoAction.AdicionarSelecao(_doc, _config, refsLink);
                    // For a linked pick, ElementId is the link instance, and it becomes the only
                    // link that detailing accepts hits from. If nothing is picked, the previous
                    // value is kept.
                    if (refsLink.Count > 0) _linkId = refsLink[0].ElementId;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            }

            // A run needs at least one pipe or fitting and at least one structure. Otherwise only
            // the status message is updated.
            if (_config.Pipes.Count + _config.Fittings.Count == 0 || _config.Structures.Count == 0)
            {
                Progresso("Selecione ao menos um tubo/peça e uma estrutura.", true, 0);
                return;
            }

            List<ReportItem> itens = FuracaoAction.Executar(_doc, _uidoc.ActiveView, _config, resolucao, Progresso, out string resumo);
            if (itens.Count > 0)
            {
                // The audit window is kept in a shared field of Furos and is shown modelessly.
                Furos._auditoriaWindow = new AuditoriaWindow(itens, _doc, _uidoc);
                Furos._auditoriaWindow.Show();
            }
        }

        private void Progresso(string mensagem, bool fim, double percentual)
        {
            // The label and progress bar are always updated through the window's Dispatcher.
            this.Dispatcher.Invoke(() =>
            {
                _lblStatus.Text = mensagem;
                _progresso.Value = percentual;
            });
        }
    }
}
