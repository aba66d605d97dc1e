/*
 * Shows a modeless, always-on-top window listing reported items, one card per item with a title, a
 * description and three buttons for the model element it refers to. The constructor builds the
 * window from inline XAML and binds the ListBox to an observable copy of the items. It routes
 * every card button through one click handler, keyed on the button caption and the ElementId in
 * its Tag. Model work, either isolating the element in a 3D view or deleting it, is placed on the
 * shared request handler and run by raising the external event, while keeping an item only edits
 * the list. The window closes itself once the list becomes empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml;
using System.Collections.ObjectModel; // Necessário para o ObservableCollection
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FuracaoPlugin
{
    public class AuditoriaWindow : Window
    {
        /// <summary>
        /// Shared by every card button: each click assigns a new ActionToExecute, replacing the
        /// previous one, before raising _exEvent.
        /// </summary>
        private ArtemisRequestHandler _handler;
        private ExternalEvent _exEvent;
        private Document _doc;
        private UIDocument _uidoc;

        // ObservableCollection para permitir remover da tela
        public ObservableCollection<ReportItem> WarningItems { get; set; }

        public AuditoriaWindow(List<ReportItem> items, Document doc, UIDocument uidoc)
        {
            _doc = doc;
            _uidoc = uidoc;
            _handler = new ArtemisRequestHandler();
            // Created once per window and reused by both buttons that need the model, so a click
            // never creates a new event.
            _exEvent = ExternalEvent.Create(_handler);

            // Converte a lista normal em Coleção Observável
            WarningItems = new ObservableCollection<ReportItem>(items);

            // Each card binds Title, Description and TargetId of a ReportItem; the three buttons
            // carry the same TargetId in Tag and are told apart later only by their caption text.
            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' 
        Title='Auditoria Artemis' Height='600' Width='520' 
        WindowStartupLocation='CenterScreen' Background='#0D1B3E' WindowStyle='ToolWindow'>
    <Grid Margin='15'>
        <Grid.RowDefinitions>
            <RowDefinition Height='Auto'/>
            <RowDefinition Height='*'/>
            <RowDefinition Height='Auto'/>
        </Grid.RowDefinitions>
        
        <Border Grid.Row='0' Background='#C83C3C' Padding='15' CornerRadius='8' Margin='0,0,0,15'>
            <StackPanel>
                <TextBlock Text='⚠️ Regras de Furação Violadas' FontSize='16' FontWeight='Bold' Foreground='White'/>
                <TextBlock Text='O Artemis criou os furos ortogonais, mas as leis normativas abaixo foram quebradas. Revise e decida o que fazer com cada um:' 
                           FontSize='12' Foreground='#FFD0D0' Margin='0,5,0,0' TextWrapping='Wrap'/>
            </StackPanel>
        </Border>

        <ListBox Name='lstItems' Grid.Row='1' BorderThickness='0' Background='#0A1428'
                 ScrollViewer.VerticalScrollBarVisibility='Auto'>
            <ListBox.ItemTemplate>
                <DataTemplate>
                    <Border Background='#15254A' CornerRadius='6' Margin='0,0,0,8' Padding='10'>
                        <Grid>
                            <Grid.RowDefinitions>
                                <RowDefinition Height='Auto'/>
                                <RowDefinition Height='Auto'/>
                                <RowDefinition Height='Auto'/>
                            </Grid.RowDefinitions>
                            <TextBlock Grid.Row='0' Text='{Binding Title}' FontWeight='Bold' Foreground='#FF6B6B' FontSize='13'/>
                            <TextBlock Grid.Row='1' Text='{Binding Description}' Foreground='#B0CCFF' FontSize='11' Margin='0,4,0,8' TextWrapping='Wrap'/>
                            <StackPanel Grid.Row='2' Orientation='Horizontal'>
                                <Button Content='👁️ 3D' Tag='{Binding TargetId}' Background='#1E50A0' Foreground='White' Padding='12,4' BorderThickness='0' Margin='0,0,10,0' Cursor='Hand'/>
                                <Button Content='🗑️ Apagar Furo' Tag='{Binding TargetId}' Background='#C83C3C' Foreground='White' Padding='12,4' BorderThickness='0' Margin='0,0,10,0' Cursor='Hand'/>
                                <Button Content='✔️ Manter' Tag='{Binding TargetId}' Background='#1B6B3A' Foreground='White' Padding='12,4' BorderThickness='0' Cursor='Hand'/>
                            </StackPanel>
                        </Grid>
                    </Border>
                </DataTemplate>
            </ListBox.ItemTemplate>
        </ListBox>
    </Grid>
</Window>";

            // The XAML is parsed into a throwaway Window; its Content is detached next because a
            // WPF element can have only one logical parent, then the tree and the window settings
            // are copied onto this instance.
            Window win = (Window)System.Windows.Markup.XamlReader.Load(XmlReader.Create(new StringReader(xaml)));

            object conteudo = win.Content; win.Content = null;
            this.Content = conteudo;
            this.Background = win.Background;
            this.Title = win.Title;
            this.Height = win.Height;
            this.Width = win.Width;
            this.WindowStartupLocation = win.WindowStartupLocation;
            // Topmost keeps the list above Revit while the user inspects the model behind it.
            this.Topmost = true;

            // FindName is asked of the parsed window, whose name scope owns the names declared in
            // the XAML, not of this instance.
            var lstItems = (ListBox)win.FindName("lstItems");

            // Vincula a lista observável diretamente na interface
            lstItems.ItemsSource = WarningItems;

            // One handler on the ListBox catches Click events bubbling up from every templated
            // button, so no per-item wiring is needed when items are added or removed.
            lstItems.AddHandler(Button.ClickEvent, new RoutedEventHandler((s, e) => {
                var btn = e.OriginalSource as Button;
                if (btn != null)
                {
                    var idRaw = btn.Tag;
                    // Buttons whose Tag is not an ElementId are ignored.
                    if (idRaw is ElementId id)
                    {
                        // Matched by ElementId equality; if two items share a target, only the
                        // first one is found and removed.
                        var report = WarningItems.FirstOrDefault(r => r.TargetId == id);

                        // Dispatch rests on caption substrings ("3D", "Apagar", "Manter");
                        // renaming a button in the XAML without changing these checks leaves that
                        // button doing nothing.
                        if (((Button)e.OriginalSource).Content.ToString().Contains("3D"))
                        {
                            _handler.ActionToExecute = (app) =>
                            {
                                // Isolation switches views and opens transactions, so it is handed
                                // to the external event instead of running inside the WPF click.
                                IsolarElemento3D(id);
                            };
                            _exEvent.Raise();
                        }
                        else if (((Button)e.OriginalSource).Content.ToString().Contains("Apagar"))
                        {
                            _handler.ActionToExecute = (app) =>
                            {
                                // Deletion has its own transaction; if Delete throws, the item
                                // stays listed because the removal below is never reached.
                                using (Transaction t = new Transaction(_doc, "Apagar Furo Crítico"))
                                {
                                    t.Start();
                                    _doc.Delete(id);
                                    t.Commit();
                                }

                                // Remove o item da lista e atualiza a tela
                                this.Dispatcher.Invoke(() => {
                                    // The list is edited through the window's Dispatcher because
                                    // this code runs from the external event, not from the click,
                                    // and only after the commit succeeded.
                                    WarningItems.Remove(report);
                                    if (WarningItems.Count == 0) this.Close(); // Fecha se não houver mais erros
                                });
                            };
                            _exEvent.Raise();
                        }
                        else if (((Button)e.OriginalSource).Content.ToString().Contains("Manter"))
                        {
                            // Remove apenas da tela
                            WarningItems.Remove(report);
                            // Keeping an item leaves the element in the model and only drops its
                            // card; removing the last card closes the window, as after a deletion.
                            if (WarningItems.Count == 0) this.Close();
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Picks or creates a 3D view and makes it active. It then crops a section box around the
        /// element and isolates the element together with every Revit link instance. Finally it
        /// selects the element and zooms to it.
        /// </summary>
        private void IsolarElemento3D(ElementId id)
        {
            // The active view is used when it is already 3D; otherwise the first non-template 3D
            // view named "3D Artemis" (case-insensitive) is reused.
            View3D view3d = _uidoc.ActiveView as View3D;

            // 1. Lógica de busca da vista
            if (view3d == null)
            {
                view3d = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(v => v.Name.Equals("3D Artemis", StringComparison.OrdinalIgnoreCase) && !v.IsTemplate);
            }

            // Only when neither exists is an isometric view created, in a separate transaction
            // committed before the view is activated.
            if (view3d == null)
            {
                using (Transaction tCriar = new Transaction(_doc, "Criar 3D"))
                {
                    tCriar.Start();
                    var vft = new FilteredElementCollector(_doc)
                        .OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>()
                        .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);

                    view3d = View3D.CreateIsometric(_doc, vft.Id);
                    // A naming failure is swallowed, so the new view may keep a default name and
                    // will not be found by name next time.
                    try { view3d.Name = "3D Artemis"; } catch { }
                    tCriar.Commit();
                }
            }

            // The active view is switched outside any transaction and only when it differs.
            if (_uidoc.ActiveView.Id != view3d.Id)
                _uidoc.ActiveView = view3d;

            using (Transaction t = new Transaction(_doc, "Isolar"))
            {
                t.Start();

                try
                {
                    // Clearing the template lets detail level and display style be set; any
                    // failure in these three steps is ignored and isolation still proceeds.
                    view3d.ViewTemplateId = ElementId.InvalidElementId;
                    view3d.DetailLevel = ViewDetailLevel.Fine;
                    view3d.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }
                catch { }

                // An existing temporary hide/isolate is cleared so the new isolation starts from a
                // fully visible view.
                if (view3d.IsTemporaryHideIsolateActive())
                    view3d.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);

                // 2. Busca o elemento pelo ID genérico
                Element targetElement = _doc.GetElement(id);
                // If the element no longer exists, returning here leaves the transaction
                // uncommitted, so its disposal rolls back the view settings changed above.
                if (targetElement == null) return;

                // Passing null asks for the model-space bounding box instead of one tied to a
                // view.
                BoundingBoxXYZ bb = targetElement.get_BoundingBox(null);

                if (bb != null)
                {
                    // The box grows by 2 internal units (feet) on every side: an element spanning
                    // (10,10,0)–(12,11,3) gets a section box of (8,8,−2)–(14,13,5). An element
                    // without a bounding box gets no section box but is still isolated.
                    XYZ margin = new XYZ(2.0, 2.0, 2.0);
                    view3d.SetSectionBox(new BoundingBoxXYZ
                    {
                        Min = bb.Min - margin,
                        Max = bb.Max + margin
                    });
                }

                // Mantém os links de projeto sempre visíveis no isolamento
                var linkIds = new FilteredElementCollector(_doc)
                                .OfClass(typeof(RevitLinkInstance))
                                .ToElementIds();

                // Link instance ids are kept with the target so linked models stay visible around
                // the isolated element.
                var keepVisible = new List<ElementId>(linkIds) { id };
                view3d.IsolateElementsTemporary(keepVisible);

                // 3. Seleciona na tela e dá o zoom suave
                _uidoc.Selection.SetElementIds(new List<ElementId> { id });
                // Selection and zoom run before the commit, inside the same transaction as the
                // isolation.
                _uidoc.ShowElements(id);

                t.Commit();
            }
        }
    }
}
