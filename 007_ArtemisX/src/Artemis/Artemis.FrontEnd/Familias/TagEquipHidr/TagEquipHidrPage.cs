/*
 * Builds and runs a borderless modal WPF dialog, entirely in code, that creates or edits a
 * CondicaoPeca. A condition has a name, the tag family and type to apply, and a list of parameter
 * rules. The method edits a copy of the incoming condition and fills the form from it. It writes
 * the form back into that copy only when Save passes its checks, returning the copy on
 * confirmation and null otherwise. The adicionarRegra closure builds rule rows and tracks them in
 * regraWidgets in the same order as their visual rows, while actualizar re-derives each row's
 * operator list and redraws the logic preview. Parameter names and storage types come from three
 * presets plus a sample of plumbing equipment read from the Revit document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Xml;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;

namespace Artemis.FrontEnd.Familias.TagEquipHidr
{
    public partial class TagEquipHidrPage : ITagPage
    {
        /// <summary>
        /// Returns a new CondicaoPeca reflecting the dialog when Save succeeds, or null when the
        /// window closes any other way. The argument is only read, because all editing happens on a
        /// deep copy. Passing null opens the dialog in create mode, and a condition without rules
        /// gets one blank rule row.
        /// </summary>
        private CondicaoPeca _AbrirDialogCondicao(CondicaoPeca existente)
        {
            // BrushConverter parses the theme's hex strings. brByHex wraps the conversion and the
            // cast, so each theme color becomes a SolidColorBrush. The null-forgiving operator
            // means a string that fails to parse surfaces as an exception rather than a null
            // brush.
            var bcConv = new System.Windows.Media.BrushConverter();
            var brByHex = new Func<string, System.Windows.Media.SolidColorBrush>(hex =>
                (System.Windows.Media.SolidColorBrush)bcConv.ConvertFromString(hex)!);
            var brFund     = brByHex(ArtemisTheme.FundoJanelaHex);
            var brCard     = brByHex(ArtemisTheme.FundoCardHex);
            var brTexto    = (System.Windows.Media.SolidColorBrush)bcConv.ConvertFromString(ArtemisTheme.TextoTituloHex)!;
            var brCorpo    = brByHex(ArtemisTheme.TextoCorpoHex);
            var brDica     = brByHex(ArtemisTheme.TextoDicaHex);
            var brBorder   = brByHex(ArtemisTheme.BordaHex);
            var brInput    = brByHex(ArtemisTheme.InputFundoHex);
            var brBlue     = brByHex(ArtemisTheme.BotaoPrimarioHex);
            var brAccent   = brByHex(ArtemisTheme.AccentSecundarioHex);
            // brDim here, and brDimText in the header, are plain aliases of brDica, so all
            // secondary text shares one brush instance.
            var brDim      = brDica;

            // These colors are fixed RGB values that do not follow the theme. brConnLine paints
            // the short vertical bar in the link row above every rule after the first.
            var brGreen      = new SolidColorBrush(Color.FromRgb(5, 150, 82));
            var brConnLine   = new SolidColorBrush(Color.FromRgb(199, 210, 254));

            // Deep-copies the incoming condition, including a new RegraPeca per rule. Edits made
            // in the dialog therefore never reach existente, and Cancel needs no rollback. The
            // rows built later reference these copies, not the caller's objects.
            var cond = existente is null
                ? new CondicaoPeca()
                : new CondicaoPeca
                  {
                      Nome           = existente.Nome,
                      TagFamiliaNome = existente.TagFamiliaNome,
                      TagTipoNome    = existente.TagTipoNome,
                      OperadorLogico = existente.OperadorLogico,
                      Regras         = existente.Regras.Select(r => new RegraPeca
                      {
                          Parametro = r.Parametro,
                          Operador  = r.Operador,
                          Valor     = r.Valor,
                          Unidade   = r.Unidade,
                          Conector  = r.Conector
                      }).ToList()
                  };

            // Only families with a PrimeiroSimboloId are offered as tags, sorted by name.
            // _familias is read again later, by popularTipos, to find the chosen family's types.
            var tagNomes = _familias
                .Where(f => f.PrimeiroSimboloId is not null)
                .Select(f => f.Nome)
                .OrderBy(n => n)
                .ToList();

            // WPF only accepts AllowsTransparency together with WindowStyle.None. Together they
            // drop the system frame, so the rounded card built below draws its own edges and
            // shadow. The title text also appears inside the custom header.
            var win = new Window
            {
                Title               = existente is null ? "Criar Condicao" : "Editar Condicao",
                Width               = 744,
                Height              = 684,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode          = ResizeMode.NoResize,
                Background          = Brushes.Transparent,
                AllowsTransparency  = true,
                WindowStyle         = WindowStyle.None,
                FontFamily          = new FontFamily("Segoe UI"),
            };

            // WindowChrome with a 42-pixel caption makes the top strip of the window act as a drag
            // area without a system title bar. The resize border is zero to match
            // ResizeMode.NoResize. If the chrome cannot be applied, the empty catch still leaves a
            // working window.
            try
            {
                var chrome = new WindowChrome
                {
                    CaptionHeight          = 42,
                    CornerRadius           = new CornerRadius(0),
                    GlassFrameThickness    = new Thickness(0),
                    ResizeBorderThickness  = new Thickness(0),
                    UseAeroCaptionButtons  = false,
                };
                WindowChrome.SetWindowChrome(win, chrome);
            }
            catch { }

            // Replaces the transparent background set in the initializer with the theme's window
            // color.
            win.Background = brFund;

            // ---- Estilos do RegraBuilder ----
            try
            {
                // Runs a XAML string through ArtemisStyles.AplicarTema and parses the result into
                // a ResourceDictionary. It holds an implicit Button style that reduces buttons to
                // a bare content presenter, a rounded TextBox style, and a ComboBox style with its
                // own toggle template and item style. RcbToggle and RcbItem must stay above
                // RComboBox, because StaticResource references inside a loose XAML dictionary only
                // resolve keys defined earlier in it.
                var rDictStr = ArtemisStyles.AplicarTema(@"<ResourceDictionary
    xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
    xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">

  <!-- Button default — strip do chrome WPF (sem hover sharp/quadrado) -->
  <Style TargetType=""{x:Type Button}"">
    <Setter Property=""OverridesDefaultStyle"" Value=""True""/>
    <Setter Property=""SnapsToDevicePixels"" Value=""True""/>
    <Setter Property=""Background"" Value=""Transparent""/>
    <Setter Property=""BorderThickness"" Value=""0""/>
    <Setter Property=""Cursor"" Value=""Hand""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type Button}"">
          <ContentPresenter HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}""
                            VerticalAlignment=""{TemplateBinding VerticalContentAlignment}""/>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <Style x:Key=""RTextBox"" TargetType=""{x:Type TextBox}"">
    <Setter Property=""BorderBrush"" Value=""#D1D5DB""/>
    <Setter Property=""BorderThickness"" Value=""1""/>
    <Setter Property=""Background"" Value=""White""/>
    <Setter Property=""Foreground"" Value=""#1F2937""/>
    <Setter Property=""FontSize"" Value=""12""/>
    <Setter Property=""Padding"" Value=""12,0,12,0""/>
    <Setter Property=""Height"" Value=""36""/>
    <Setter Property=""VerticalContentAlignment"" Value=""Center""/>
    <Setter Property=""SnapsToDevicePixels"" Value=""True""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type TextBox}"">
          <Border x:Name=""Bd"" CornerRadius=""8""
                  Background=""{TemplateBinding Background}""
                  BorderBrush=""{TemplateBinding BorderBrush}""
                  BorderThickness=""{TemplateBinding BorderThickness}"">
            <ScrollViewer x:Name=""PART_ContentHost"" Focusable=""False""
                          HorizontalScrollBarVisibility=""Hidden""
                          VerticalScrollBarVisibility=""Hidden""
                          Padding=""{TemplateBinding Padding}""
                          VerticalAlignment=""Center""/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsMouseOver"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""BorderBrush"" Value=""#9CA3AF""/>
            </Trigger>
            <Trigger Property=""IsFocused"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""BorderBrush"" Value=""#1464BE""/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <ControlTemplate x:Key=""RcbToggle"" TargetType=""{x:Type ToggleButton}"">
    <Border x:Name=""Bd""
            Background=""{TemplateBinding Background}""
            BorderBrush=""{TemplateBinding BorderBrush}""
            BorderThickness=""{TemplateBinding BorderThickness}""
            CornerRadius=""8"">
      <Grid>
        <Grid.ColumnDefinitions>
          <ColumnDefinition Width=""*""/>
          <ColumnDefinition Width=""28""/>
        </Grid.ColumnDefinitions>
        <Path Grid.Column=""1"" Fill=""#6B7280""
              HorizontalAlignment=""Center"" VerticalAlignment=""Center""
              Data=""M 0 0 L 4 4 L 8 0 Z""/>
      </Grid>
    </Border>
    <ControlTemplate.Triggers>
      <Trigger Property=""IsMouseOver"" Value=""True"">
        <Setter TargetName=""Bd"" Property=""BorderBrush"" Value=""#9CA3AF""/>
      </Trigger>
    </ControlTemplate.Triggers>
  </ControlTemplate>

  <Style x:Key=""RcbItem"" TargetType=""{x:Type ComboBoxItem}"">
    <Setter Property=""FontSize"" Value=""12""/>
    <Setter Property=""Foreground"" Value=""#1F2937""/>
    <Setter Property=""Padding"" Value=""12,8,12,8""/>
    <Setter Property=""Cursor"" Value=""Hand""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ComboBoxItem}"">
          <Border x:Name=""Bd"" Background=""{TemplateBinding Background}""
                  Padding=""{TemplateBinding Padding}""
                  CornerRadius=""5"" Margin=""2,1,2,1"">
            <ContentPresenter VerticalAlignment=""Center""/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsHighlighted"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""Background"" Value=""#EEF4FF""/>
            </Trigger>
            <Trigger Property=""IsSelected"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""Background"" Value=""#DBEAFE""/>
              <Setter Property=""Foreground"" Value=""#1464BE""/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <Style x:Key=""RComboBox"" TargetType=""{x:Type ComboBox}"">
    <Setter Property=""BorderBrush"" Value=""#D1D5DB""/>
    <Setter Property=""BorderThickness"" Value=""1""/>
    <Setter Property=""Background"" Value=""White""/>
    <Setter Property=""Foreground"" Value=""#1F2937""/>
    <Setter Property=""FontSize"" Value=""12""/>
    <Setter Property=""Padding"" Value=""12,0,12,0""/>
    <Setter Property=""Height"" Value=""36""/>
    <Setter Property=""Cursor"" Value=""Hand""/>
    <Setter Property=""ItemContainerStyle"" Value=""{StaticResource RcbItem}""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ComboBox}"">
          <Grid>
            <ToggleButton Focusable=""False""
                          IsChecked=""{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}""
                          ClickMode=""Press""
                          Background=""{TemplateBinding Background}""
                          BorderBrush=""{TemplateBinding BorderBrush}""
                          BorderThickness=""{TemplateBinding BorderThickness}""
                          Template=""{StaticResource RcbToggle}""/>
            <ContentPresenter IsHitTestVisible=""False""
                              Content=""{TemplateBinding SelectionBoxItem}""
                              ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""
                              Margin=""{TemplateBinding Padding}""
                              VerticalAlignment=""Center""
                              HorizontalAlignment=""Left""
                              TextBlock.Foreground=""{TemplateBinding Foreground}""
                              TextBlock.FontSize=""{TemplateBinding FontSize}""/>
            <Popup Placement=""Bottom"" IsOpen=""{TemplateBinding IsDropDownOpen}""
                   AllowsTransparency=""True"" Focusable=""False"" PopupAnimation=""Fade"">
              <Grid SnapsToDevicePixels=""True""
                    MinWidth=""{TemplateBinding ActualWidth}""
                    MaxHeight=""{TemplateBinding MaxDropDownHeight}""
                    Margin=""0,4,0,0"">
                <Border Background=""White"" BorderThickness=""1""
                        BorderBrush=""#D1D5DB"" CornerRadius=""8""/>
                <ScrollViewer Margin=""4"" SnapsToDevicePixels=""True"">
                  <StackPanel IsItemsHost=""True"" KeyboardNavigation.DirectionalNavigation=""Contained""/>
                </ScrollViewer>
              </Grid>
            </Popup>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>");
                // XamlReader.Load reads the markup through an XmlReader over the string, and the
                // using declarations dispose both readers when the block ends. Merging the result
                // into win.Resources makes the implicit Button style apply across the window and
                // the keyed styles reachable by name.
                using var rDictSR = new System.IO.StringReader(rDictStr);
                using var rDictXR = System.Xml.XmlReader.Create(rDictSR);
                var rDictL  = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(rDictXR);
                win.Resources.MergedDictionaries.Add(rDictL);
            }
            catch { /* se XAML falhar, custom styles ficam ausentes mas controles usam defaults */ }
            // The ResourceDictionary indexer yields null for a missing key, so both values stay
            // null when parsing failed. Every later assignment checks them first, and the controls
            // then keep their default templates.
            var styleTB = win.Resources["RTextBox"]  as Style;
            var styleCB = win.Resources["RComboBox"] as Style;

            // The root grid has eight rows: header, divider, name and tag form, rules header, the
            // rules scroll list (the only star row), connector tip, logic preview and footer. The
            // Grid.SetRow calls below rely on exactly these indexes.
            var root = new Grid();
            for (int i = 0; i < 4; i++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 3; i++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The 12-pixel margin keeps the card inside the transparent window, so its drop shadow
            // has room to render. The card, not the window, carries the rounded corners.
            var body = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background   = brCard,
                Margin       = new Thickness(12),
                Effect       = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 0, Opacity = 0.28, Color = Colors.Black },
                SnapsToDevicePixels = true,
                Child        = root
            };
            win.Content = body;

            // ---- Header ----
            var brBorderLine = brBorder;
            var brDimText    = brDica;

            // The header has a stretching column for the icon and titles, and an auto column for
            // the minimize and close buttons pinned to the right edge.
            var headerRow = new Grid();
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The right margin is zero because the caption buttons in the second column sit flush
            // with the card's top-right corner.
            var headerGrid = new Grid
            {
                Margin = new Thickness(24, 20, 0, 16)
            };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Icon tile drawn with a Segoe MDL2 Assets glyph in the primary button color, on the
            // input background.
            var iconBox = new Border
            {
                Width  = 40, Height = 40,
                CornerRadius = new CornerRadius(10),
                Background   = brInput,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Child  = new TextBlock
                {
                    Text       = "\uE71C",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize   = 18,
                    Foreground = brBlue,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(iconBox, 0);
            headerGrid.Children.Add(iconBox);

            // The title repeats the create or edit wording chosen for the window title. The
            // subtitle is fixed text.
            var headerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            headerText.Children.Add(new TextBlock
            {
                Text       = existente is null ? "Criar Condicao" : "Editar Condicao",
                FontSize   = 18,
                FontWeight = FontWeights.Bold,
                Foreground = brTexto
            });
            headerText.Children.Add(new TextBlock
            {
                Text       = "Defina regras para aplicar uma tag automaticamente.",
                FontSize   = 12,
                Foreground = brDimText,
                Margin     = new Thickness(0, 4, 0, 0)
            });
            Grid.SetColumn(headerText, 1);
            headerGrid.Children.Add(headerText);

            Grid.SetColumn(headerGrid, 0);
            headerRow.Children.Add(headerGrid);

            // Controle de janela (canto superior direito)
            var winControlBtns = new StackPanel
            {
                Orientation         = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment   = System.Windows.VerticalAlignment.Top,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            // Local factory for the two caption buttons. Each button is 38 by 42, so its height
            // matches the 42-pixel caption strip set on WindowChrome.
            Button Ctrl(string icon, SolidColorBrush bg, Brush fg,
                CornerRadius cr) => new Button
            {
                Content    = new TextBlock
                {
                    Text       = icon,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize   = 10,
                    Foreground = fg,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                },
                Width      = 38,
                Height     = 42,
                Background = bg,
                BorderThickness = new Thickness(0),
                Padding    = new Thickness(0),
                Cursor     = System.Windows.Input.Cursors.Hand,
                Style      = null,
            };
            var ctrlMin   = Ctrl("\uE921", brInput, brTexto,
                new CornerRadius());
            // The close button uses a fixed red background and a white glyph, independent of the
            // theme.
            var ctrlClose = Ctrl("\uE8BB",
                new SolidColorBrush(Color.FromRgb(232, 17, 35)), Brushes.White,
                new CornerRadius(0, 12, 0, 0));
            // Minimize only changes WindowState. Close sets DialogResult to false, so ShowDialog
            // returns false and the method returns null, the same outcome as Cancel.
            ctrlMin.Click   += (_, _) => win.WindowState = WindowState.Minimized;
            ctrlClose.Click += (_, _) => { win.DialogResult = false; win.Close(); };
            winControlBtns.Children.Add(ctrlMin);
            winControlBtns.Children.Add(ctrlClose);
            Grid.SetColumn(winControlBtns, 1);
            headerRow.Children.Add(winControlBtns);

            Grid.SetRow(headerRow, 0);
            root.Children.Add(headerRow);

            // ---- Divider ----
            var headerDivider = new Border
            {
                Height     = 1,
                Background = brBorderLine,
            };
            Grid.SetRow(headerDivider, 1);
            root.Children.Add(headerDivider);

            // ---- Nome da condicao + Tag a aplicar ----
            var formGrid = new Grid
            {
                Margin = new Thickness(24, 16, 24, 12)
            };
            // Two equal star columns with a fixed 16-pixel gutter between them. The name goes in
            // column 0 and the tag pickers in column 2.
            formGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            formGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            formGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Coluna 0: Nome
            var colNome = new StackPanel();
            colNome.Children.Add(new TextBlock { Text = "Nome da condicao", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = brTexto, Margin = new Thickness(0, 0, 0, 6) });
            // Local values take precedence over style setters, so these properties win even after
            // RTextBox is applied. The style mainly contributes its rounded template and its hover
            // and focus border triggers, which target the template's inner border. The box starts
            // from the copied condition's name.
            var txtNome = new TextBox
            {
                FontSize            = 12,
                Padding             = new Thickness(12, 0, 12, 0),
                Text                = cond.Nome,
                BorderBrush         = brBorder,
                BorderThickness     = new Thickness(1),
                Height              = 36,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            if (styleTB is not null) txtNome.Style = styleTB;
            colNome.Children.Add(txtNome);
            Grid.SetColumn(colNome, 0);
            formGrid.Children.Add(colNome);

            // Coluna 2: Tag dropdowns
            var colTag = new StackPanel();
            colTag.Children.Add(new TextBlock { Text = "Tag a ser aplicada", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = brTexto, Margin = new Thickness(0, 0, 0, 6) });
            // Height and font size are set locally so the combo keeps the same metrics when
            // RComboBox could not be loaded.
            var cmbTag = new ComboBox
            {
                FontSize = 12,
                Height   = 36,
            };
            if (styleCB is not null) cmbTag.Style = styleCB;
            foreach (var n in tagNomes) cmbTag.Items.Add(n);
            // Preselects the stored family by its position in the sorted list. A name missing from
            // the list gives -1 and leaves nothing selected, which Save later rejects. This
            // selection happens before the SelectionChanged handler is attached, so it does not
            // fill the types.
            int tagIdx = tagNomes.IndexOf(cond.TagFamiliaNome);
            if (tagIdx >= 0) cmbTag.SelectedIndex = tagIdx;
            colTag.Children.Add(cmbTag);
            colTag.Children.Add(new TextBlock { Text = "Tipo a ser aplicado", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = brTexto, Margin = new Thickness(0, 10, 0, 6) });
            var cmbTagTipo = new ComboBox
            {
                FontSize = 12,
                Height   = 36,
            };
            if (styleCB is not null) cmbTagTipo.Style = styleCB;
            colTag.Children.Add(cmbTagTipo);

            // Rebuilds the type list for a family name. It lists the family's Tipos when it has
            // any. Otherwise it adds a single item holding the family name itself, so a family
            // named, say, X with no types offers the one choice X.
            Action<string> popularTipos = nomeFamilia =>
            {
                cmbTagTipo.Items.Clear();
                var fam = _familias.FirstOrDefault(f => f.Nome == nomeFamilia);
                if (fam is { Tipos.Count: > 0 })
                    foreach (var t in fam.Tipos) cmbTagTipo.Items.Add(t);
                else
                    cmbTagTipo.Items.Add(nomeFamilia);
            };

            // Refills the types whenever the user picks another family; the previously chosen type
            // is dropped with the old items.
            cmbTag.SelectionChanged += (_, _) =>
            {
                if (cmbTag.SelectedItem is string fam)
                    popularTipos(fam);
            };

            // Inicializa tipos
            popularTipos(cond.TagFamiliaNome);
            // Because the handler was attached after the initial selection, the types were filled
            // explicitly just above. The stored type is matched by its ToString text, and the
            // first equal item is selected. With no match, nothing is selected and Save falls back
            // to the family name.
            if (!string.IsNullOrEmpty(cond.TagTipoNome))
            {
                for (int i = 0; i < cmbTagTipo.Items.Count; i++)
                    if (cmbTagTipo.Items[i]?.ToString() == cond.TagTipoNome)
                    {
                        cmbTagTipo.SelectedIndex = i;
                        break;
                    }
            }

            Grid.SetColumn(colTag, 2);
            formGrid.Children.Add(colTag);

            Grid.SetRow(formGrid, 2);
            root.Children.Add(formGrid);

            // ---- Secao de Regras: titulo + pill "Adicionar regra" ----
            var regrasHeader = new Grid
            {
                Margin = new Thickness(24, 4, 24, 8),
            };
            // A stretching column holds the section title and subtitle, and an auto column holds
            // the pill-shaped add button.
            regrasHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            regrasHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var regrasTitleStack = new StackPanel();
            regrasTitleStack.Children.Add(new TextBlock { Text = "Regras", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = brTexto });
            regrasTitleStack.Children.Add(new TextBlock { Text = "Condicoes que devem ser atendidas para aplicar esta tag.", FontSize = 11, Foreground = brDim, Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(regrasTitleStack, 0);
            regrasHeader.Children.Add(regrasTitleStack);

            // With the implicit Button style loaded, a button shows only its content. The visible
            // pill is therefore the inner Border, and hover feedback comes from the MouseEnter and
            // MouseLeave handlers swapping that border's background.
            var btnAdd = new Button
            {
                VerticalAlignment = VerticalAlignment.Center,
                Padding           = new Thickness(0),
                BorderThickness   = new Thickness(0),
                Background        = Brushes.Transparent,
                Cursor            = Cursors.Hand,
            };

            var btnAddInner = new Border
            {
                CornerRadius    = new CornerRadius(6),
                BorderBrush     = brBlue,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(12, 6, 12, 6),
                Background      = Brushes.Transparent,
            };
            var btnAddPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            btnAddPanel.Children.Add(new TextBlock
            {
                Text       = "+",
                FontSize   = 13,
                FontWeight = FontWeights.Bold,
                Foreground = brBlue,
                VerticalAlignment = VerticalAlignment.Center,
                Margin     = new Thickness(0, 0, 5, 0)
            });
            btnAddPanel.Children.Add(new TextBlock
            {
                Text       = "Adicionar regra",
                FontSize   = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = brBlue,
                VerticalAlignment = VerticalAlignment.Center,
            });
            btnAddInner.Child = btnAddPanel;
            btnAdd.Content = btnAddInner;
            btnAdd.MouseEnter += (_, _) =>
            {
                btnAddInner.Background = brInput;
            };
            btnAdd.MouseLeave += (_, _) =>
            {
                btnAddInner.Background = Brushes.Transparent;
            };

            Grid.SetColumn(btnAdd, 1);
            regrasHeader.Children.Add(btnAdd);

            Grid.SetRow(regrasHeader, 3);
            root.Children.Add(regrasHeader);

            // ---- Lista de regras (scroll) ----
            var stackRegras = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };

            // Capped at 240 pixels, so a long rule list scrolls inside the star row instead of
            // pushing the preview and footer out of the fixed-height window.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight                   = 240,
                Margin                      = new Thickness(24, 0, 24, 0),
                Content                     = stackRegras,
            };
            Grid.SetRow(scroll, 4);
            root.Children.Add(scroll);

            // ---- Dica do conector (acima do preview) ----
            var dicaStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(24, 8, 24, 8) };
            // A glyph plus hint text in root row 5, sitting between the rule list and the preview.
            dicaStack.Children.Add(new TextBlock { Text = "\uE946", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 12, Foreground = brBlue, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            dicaStack.Children.Add(new TextBlock { Text = "Clique no conector E / OU entre as regras para alternar o operador logico.", FontSize = 11, Foreground = brDim, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetRow(dicaStack, 5);
            root.Children.Add(dicaStack);

            // ---- Preview da condição ----
            var lblLogica = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 22 };

            // Holds two fixed captions and lblLogica. actualizar replaces lblLogica's inlines on
            // every refresh.
            var logicaBox = new Border
            {
                Margin          = new Thickness(24, 0, 24, 16),
                Padding         = new Thickness(16, 12, 16, 12),
                Background      = brInput,
                CornerRadius    = new CornerRadius(8),
                BorderBrush     = brBorder,
                BorderThickness = new Thickness(1),
                Child           = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = "Preview da logica", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = brTexto, Margin = new Thickness(0, 0, 0, 2) },
                        new TextBlock { Text = "Sera aplicada quando:", FontSize = 10, Foreground = brDim, Margin = new Thickness(0, 0, 0, 6) },
                        lblLogica
                    }
                }
            };
            Grid.SetRow(logicaBox, 6);
            root.Children.Add(logicaBox);

            // ---- Rodape ----
            int btnRow = 7;

            // The footer has the divider in its first row and the right-aligned Cancel and Save
            // buttons in its second. It goes into root row 7 through btnRow.
            var footer = new Grid();
            footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var footerDivider = new Border
            {
                Height = 1,
                Background = brBorderLine,
            };
            Grid.SetRow(footerDivider, 0);
            footer.Children.Add(footerDivider);

            var btnStack = new StackPanel
            {
                Orientation         = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin              = new Thickness(24, 12, 24, 18)
            };

            var btnCancel = new Button
            {
                Padding         = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background      = Brushes.Transparent,
                Margin          = new Thickness(0, 0, 8, 0),
                Cursor          = Cursors.Hand,
            };
            var btnCancelInner = new Border
            {
                CornerRadius    = new CornerRadius(6),
                BorderBrush     = brBorder,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(20, 9, 20, 9),
                Background      = Brushes.Transparent,
                Child           = new TextBlock { Text = "Cancelar", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = brTexto }
            };
            btnCancel.Content = btnCancelInner;
            // The Cancel hover color is picked from two hex values depending on
            // ArtemisTheme.IsEscuro; the Save hover color below works the same way.
            var brCancelHover = (System.Windows.Media.SolidColorBrush)bcConv.ConvertFromString(
                ArtemisTheme.IsEscuro ? "#2A3458" : "#EEF2F8")!;
            btnCancel.MouseEnter += (_, _) => btnCancelInner.Background = brCancelHover;
            btnCancel.MouseLeave += (_, _) => btnCancelInner.Background = Brushes.Transparent;

            var brBlueHover = (System.Windows.Media.SolidColorBrush)bcConv.ConvertFromString(
                ArtemisTheme.IsEscuro ? "#0E4D99" : "#163E80")!;

            var btnSave = new Button
            {
                Padding         = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background      = Brushes.Transparent,
                Cursor          = Cursors.Hand,
            };
            // The Save pill is filled with the primary color and restored to it on mouse leave,
            // unlike Cancel, which returns to transparent.
            var btnSaveInner = new Border
            {
                CornerRadius = new CornerRadius(6),
                Background   = brBlue,
                Padding      = new Thickness(20, 9, 20, 9),
                Child        = new TextBlock { Text = "Salvar condicao", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White }
            };
            btnSave.Content = btnSaveInner;
            btnSave.MouseEnter += (_, _) => btnSaveInner.Background = brBlueHover;
            btnSave.MouseLeave += (_, _) => btnSaveInner.Background = brBlue;

            btnStack.Children.Add(btnCancel);
            btnStack.Children.Add(btnSave);
            Grid.SetRow(btnStack, 1);
            footer.Children.Add(btnStack);

            Grid.SetRow(footer, btnRow);
            root.Children.Add(footer);

            // ---- RegraBuilder inline (closures) ----
            var paramMap = new Dictionary<string, StorageType>
            {
                ["Nome da familia"] = StorageType.String,
                ["Tipo da familia"] = StorageType.String,
                ["Sistema"]         = StorageType.String,
            };

            // paramMap starts with three preset text parameters. The sample then adds every other
            // parameter name found on up to 30 plumbing equipment instances in _doc, with its
            // StorageType. The first storage type seen for a name is kept, and the presets are
            // never replaced. An exception keeps whatever was gathered before it, and at least the
            // presets always remain.
            try
            {
                // The collector takes non-type elements of the plumbing equipment category, and
                // Take(30) bounds how many are read in large models.
                var amostra = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PlumbingEquipment)
                    .WhereElementIsNotElementType()
                    .Take(30)
                    .ToList();
                foreach (var el in amostra)
                {
                    foreach (Parameter p in el.Parameters)
                    {
                        // Skips parameters without a definition and names that are empty or
                        // whitespace.
                        if (p?.Definition is null) continue;
                        var name = p.Definition.Name;
                        if (!string.IsNullOrWhiteSpace(name) && !paramMap.ContainsKey(name))
                            paramMap[name] = p.StorageType;
                    }
                }
            }
            catch { /* fallback: presets */ }

            // The three preset names are sorted by single control-character keys in place of their
            // text, and every other name by its own text. The resulting array is the shared
            // ItemsSource of every rule's parameter combo.
            string[] parametros = paramMap.Keys
                .OrderBy(n => n == "Nome da familia" ? "\0" : n == "Tipo da familia" ? "\u0001" : n == "Sistema" ? "\u0002" : n)
                .ToArray();

            // Operator lists are chosen by storage type: opsTexto for String parameters, opsNumero
            // for any other. A name missing from paramMap leaves TryGetValue at the default
            // StorageType, which is not String, so it gets the numeric list. Saved rules store the
            // operator text itself.
            string[] opsTexto  = { "contem", "nao contem", "e igual a", "diferente de" };
            string[] opsNumero = { "e igual a", "maior que", "menor que", "maior ou igual", "menor ou igual" };

            // Each tuple holds a row's parameter combo, operator combo, value box, unit combo,
            // connector combo, the parameter list, and the row Grid. A tuple's index equals its
            // row's position in stackRegras, which the remove handler relies on. Rows are
            // registered with null in the unit and connector slots, so code reading them uses null
            // checks.
            var regraWidgets = new List<(ComboBox, ComboBox, TextBox, ComboBox, ComboBox, string[], Grid)>();

            // Declared before assignment so the remove handler inside adicionarRegra can capture
            // actualizar. Both variables receive their lambdas below, before the first call.
            Action actualizar = null!;
            Action<RegraPeca?> adicionarRegra = null!;
            // Maps a row Grid to the RegraPeca it was built from. Save uses it to carry over
            // fields the row does not edit: Conector, and Unidade when no unit is selected. Rows
            // added blank have no entry.
            var regrasOrigem = new Dictionary<Grid, RegraPeca>();

            // For every row with a parameter chosen, rebuilds the operator list for that
            // parameter's storage type. It keeps the current operator when the new list contains
            // it and falls back to the first entry otherwise. For example, a row on "contem"
            // switched to a numeric parameter ends on "e igual a". It then redraws the preview
            // from all rows.
            actualizar = () =>
            {
                foreach (var (cmbP, cmbO, txtV, cmbU, _, _, _) in regraWidgets)
                {
                    // Rows without a parameter keep their operators untouched. They still appear
                    // in the preview, with "?" for the missing parts.
                    if (cmbP.SelectedItem == null) continue;
                    var nomeP = cmbP.SelectedItem.ToString()!;
                    paramMap.TryGetValue(nomeP, out var st);
                    // Lowercased only for the unit keyword checks below; the storage type lookup
                    // above already used the exact name.
                    nomeP = nomeP.ToLowerInvariant();

                    var operadores = st == StorageType.String ? opsTexto : opsNumero;
                    var opAtual = cmbO.SelectedItem as string;
                    // Clearing the items resets the selection, which is why the current operator
                    // text was captured first.
                    cmbO.Items.Clear();
                    foreach (var op in operadores) cmbO.Items.Add(op);
                    // IndexOf returns -1 when the old operator is absent from the new list, and
                    // the next line turns that into the first operator.
                    cmbO.SelectedIndex = Array.IndexOf(operadores, opAtual);
                    if (cmbO.SelectedIndex < 0) cmbO.SelectedIndex = 0;

                    // A row with a unit combo gets the four units only when its parameter is not
                    // text and its lowercased name contains one of the listed substrings. For any
                    // other row the combo is disabled, with its list left empty.
                    if (cmbU is null) continue;
                    cmbU.Items.Clear();
                    if ((nomeP.Contains("comprimento") || nomeP.Contains("altura") ||
                         nomeP.Contains("largura")     || nomeP.Contains("esp")    ||
                         nomeP.Contains("dim")         || nomeP.Contains("raio"))
                        && st != StorageType.String)
                    {
                        cmbU.Items.Add("mm"); cmbU.Items.Add("cm");
                        cmbU.Items.Add("m");  cmbU.Items.Add("pol");
                        cmbU.IsEnabled = true;
                    }
                    else
                        cmbU.IsEnabled = false;

                    // A freshly filled, enabled unit combo defaults to its first entry, mm.
                    if (cmbU.IsEnabled && cmbU.SelectedIndex < 0)
                        cmbU.SelectedIndex = 0;
                }

                // Preview da condição
                var construir = new Func<ValueTuple<ComboBox, ComboBox, TextBox, ComboBox, ComboBox, string[], Grid>, string>(t =>
                {
                    // Renders one row as parameter, operator, value and optional unit, passing the
                    // value through _normalizar. Trim removes the trailing space left when the
                    // value and unit are empty, so an empty value shows as just the parameter and
                    // operator.
                    var cmbP = t.Item1; var cmbO = t.Item2; var txtV = t.Item3; var cmbU = t.Item4;
                    var nomeP = cmbP.SelectedItem?.ToString() ?? "?";
                    var nomeO = cmbO.SelectedItem?.ToString() ?? "?";
                    var rawValue = _normalizar(txtV.Text);
                    var unidade  = cmbU?.SelectedItem?.ToString() ?? "";
                    var valor    = rawValue + (unidade.Length > 0 ? " " + unidade : "");
                    return $"{nomeP} {nomeO} {valor}".Trim();
                });

                // With no rows, the preview shows an italic gray notice instead of rule runs and
                // returns before any XAML is built.
                if (regraWidgets.Count == 0)
                {
                    lblLogica.Text       = "Nenhuma regra. Tag aplicada a todos os tubos.";
                    lblLogica.FontStyle  = FontStyles.Italic;
                    lblLogica.Foreground = System.Windows.Media.Brushes.Gray;
                    return;
                }

                var tags = new List<(string, string)>();
                for (int i = 0; i < regraWidgets.Count; i++)
                {
                    var tag = construir(regraWidgets[i]);
                    // The connector comes from the row's fifth slot when one exists; otherwise it
                    // becomes an empty string after escaping.
                    var conector = regraWidgets[i].Item5?.SelectedItem?.ToString();
                    // Long rule text is cut to 35 characters plus "...": a 40-character rule shows
                    // its first 35 characters and the ellipsis.
                    tag = tag.Length > 35 ? tag.Substring(0, 35) + "..." : tag;
                    // Escaping is required because both strings are spliced into XAML attribute
                    // values. SecurityElement.Escape turns characters such as quotes, ampersands
                    // and angle brackets into entities, so the markup still parses.
                    tag = System.Security.SecurityElement.Escape(tag);
                    conector = System.Security.SecurityElement.Escape(conector ?? "");
                    // Only rules before the last carry their connector. The last rule always gets
                    // an empty one, so nothing dangles after it.
                    var conStr = i < regraWidgets.Count - 1 ? conector : "";
                    tags.Add((tag, conStr));
                }

                // Builds a TextBlock as a XAML string with two bold Runs per rule: the rule text
                // in a fixed gray, and the connector padded with spaces. The connector is green
                // when it is exactly "E" and pale indigo otherwise, and an empty connector
                // produces an empty Run.
                var xml = $"<TextBlock xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' FontSize='13' TextWrapping='Wrap' LineHeight='22'>";
                foreach (var (tag, conector) in tags)
                {
                    var cStr = conector == "" ? "" : " " + conector + " ";
                    var cColor = conector == "E" ? "#059652" : "#C7D2FE";
                    xml += $"<Run Text=\"{tag}\" Foreground=\"#B0BEC5\" FontWeight=\"Bold\"/><Run Text=\"{cStr}\" Foreground=\"{cColor}\" FontWeight=\"Bold\" Background=\"#11C7D2FE\"/>";
                }
                xml += "</TextBlock>";

                // In the dark theme the string is parsed directly; otherwise it goes through
                // ArtemisTheme.AplicarSintaxeXaml first. Only a TextBlock result is used. Its
                // inlines are snapshotted into a list before being added to lblLogica, whose
                // previous inlines are cleared, so the label object itself stays in the tree.
                var xamlObj = ArtemisTheme.IsEscuro
                    ? System.Windows.Markup.XamlReader.Parse(xml)
                    : ArtemisTheme.AplicarSintaxeXaml(xml);
                lblLogica.Inlines.Clear();
                if (xamlObj is TextBlock parsed)
                    lblLogica.Inlines.AddRange(parsed.Inlines.ToList());
            };

            // Appends one rule row to both stackRegras and regraWidgets, optionally filled from an
            // existing RegraPeca. It does not call actualizar, so the caller must, or a new row's
            // operator combo stays empty. The initial load and the add button both follow it with
            // actualizar.
            adicionarRegra = regraExistente =>
            {
                // The count before adding is the new row's zero-based index. The third rule gets
                // regraNum 2 and badge "3", and, like every row after the first, a link row above
                // its card.
                var regraNum  = regraWidgets.Count;
                var isConnOk  = regraNum > 0;

                var regraRow = new Grid
                {
                    Margin       = new Thickness(0, 0, 0, 12),
                    SnapsToDevicePixels = true,
                };

                // Rows after the first get two auto rows: the link line in row 0 and the card in
                // row 1. The first row defines no rows and places its card in row 0.
                if (isConnOk)
                {
                    regraRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    regraRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                    // Linha 0: ligacao com a regra anterior, acima do card
                    var linkRowPanel = new StackPanel
                    {
                        Orientation         = System.Windows.Controls.Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin              = new Thickness(0, 0, 0, 8),
                    };
                    linkRowPanel.Children.Add(new Border
                    {
                        Width    = 3,
                        Height   = 26,
                        Background = brConnLine,
                        Margin   = new Thickness(0, 0, 8, 0),
                    });
                    var connStackDal = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    connStackDal.Children.Add(new TextBlock
                    {
                        Text              = "↻",
                        FontSize          = 13,
                        FontWeight        = FontWeights.Bold,
                        Foreground        = brBlue,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin            = new Thickness(0, 0, 6, 0),
                    });
                    connStackDal.Children.Add(new TextBlock
                    {
                        Text              = "respeita as regras abaixo",
                        FontSize          = 11,
                        Foreground        = brDim,
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                    linkRowPanel.Children.Add(connStackDal);
                    Grid.SetRow(linkRowPanel, 0);
                    regraRow.Children.Add(linkRowPanel);
                }

                // Linha 1: Card completo da regra (parametro / operador / valor)
                var rowBorder = new Border
                {
                    BorderBrush     = brBorder,
                    BorderThickness = new Thickness(1),
                    Background      = isConnOk ? brInput : brCard,
                    CornerRadius    = new CornerRadius(8),
                    Padding         = new Thickness(14, 12, 14, 12),
                };
                // The card's columns are the number badge, a stretching parameter combo, a
                // fixed-width operator combo, a fixed-width value box and the remove button. Cards
                // after the first use the input background, and the first uses the card
                // background.
                var rowBorderContent = new Grid();
                rowBorderContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rowBorderContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowBorderContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rowBorderContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rowBorderContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Badge de numero redondo
                var numberBadge = new Border
                {
                    Width           = 24,
                    Height          = 24,
                    CornerRadius    = new CornerRadius(12),
                    Background      = brBlue,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin          = new Thickness(0, 0, 10, 0),
                    Child           = new TextBlock
                    {
                        Text            = (regraNum + 1).ToString(),
                        FontSize        = 11,
                        FontWeight      = FontWeights.Bold,
                        Foreground      = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment   = VerticalAlignment.Center
                    }
                };
                Grid.SetColumn(numberBadge, 0);
                rowBorderContent.Children.Add(numberBadge);

                // Every row shares the same parametros array as ItemsSource. The operator combo is
                // filled through Items instead, because actualizar rewrites it per row.
                var cmbParam = new ComboBox
                {
                    ItemsSource = parametros,
                    Height      = 36,
                    FontSize    = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin      = new Thickness(0, 0, 8, 0),
                };
                if (styleCB is not null) cmbParam.Style = styleCB;
                Grid.SetColumn(cmbParam, 1);
                rowBorderContent.Children.Add(cmbParam);

                var cmbOp = new ComboBox
                {
                    Width          = 130,
                    Height         = 36,
                    FontSize       = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin         = new Thickness(0, 0, 8, 0),
                };
                if (styleCB is not null) cmbOp.Style = styleCB;
                Grid.SetColumn(cmbOp, 2);
                rowBorderContent.Children.Add(cmbOp);

                var txtValor = new TextBox
                {
                    Width     = 160,
                    Height    = 36,
                    FontSize  = 12,
                    Padding   = new Thickness(12, 0, 12, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    BorderBrush     = brBorder,
                    BorderThickness = new Thickness(1),
                };
                if (styleTB is not null) txtValor.Style = styleTB;
                Grid.SetColumn(txtValor, 3);
                rowBorderContent.Children.Add(txtValor);

                // The remove button uses fixed red tones for its border, fill and glyph,
                // independent of the theme.
                var btnRemoveRow = new Button
                {
                    VerticalAlignment   = VerticalAlignment.Center,
                    Padding             = new Thickness(8, 6, 8, 6),
                    BorderThickness     = new Thickness(1),
                    BorderBrush         = new SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 202, 202)),
                    Background          = new SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 242, 242)),
                    Content             = new TextBlock
                    {
                        Text          = "✕",
                        FontSize      = 10,
                        FontWeight    = FontWeights.Bold,
                        Foreground    = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment   = VerticalAlignment.Center,
                    },
                    Cursor              = Cursors.Hand,
                };
                Grid.SetColumn(btnRemoveRow, 4);
                rowBorderContent.Children.Add(btnRemoveRow);

                rowBorder.Child = rowBorderContent;
                // The card's grid row depends on whether a link row was added above it: 1 for
                // later rules, 0 for the first.
                Grid.SetRow(rowBorder, isConnOk ? 1 : 0);
                regraRow.Children.Add(rowBorder);

                stackRegras.Children.Add(regraRow);

                btnRemoveRow.Click += (_, _) =>
                {
                    // The row's position in stackRegras equals its index in regraWidgets, because
                    // both are appended together and removed together here. One index therefore
                    // removes both, and actualizar then refreshes the operators and the preview
                    // for the remaining rows.
                    var idx = stackRegras.Children.IndexOf(regraRow);
                    if (idx >= 0)
                    {
                        stackRegras.Children.RemoveAt(idx);
                        regraWidgets.RemoveAt(idx);
                        actualizar();
                    }
                };

                // Popula param combobox
                int defaultParamIdx = 0;
                // The default parameter is the case-insensitive match of "Nome da familia", or
                // index 0 when no such name is in the list.
                for (int pi = 0; pi < parametros.Length; pi++)
                    if (parametros[pi].Equals("Nome da familia", StringComparison.OrdinalIgnoreCase))
                    { defaultParamIdx = pi; break; }

                // For an existing rule, selects its parameter and fills the operators for that
                // parameter's storage type. It then selects the stored operator when the list
                // contains it and restores the value text. All of this runs before the
                // SelectionChanged handler is attached, so building rows triggers no refresh.
                if (regraExistente != null)
                {
                    var pidx = Array.IndexOf(parametros, regraExistente.Parametro);
                    if (pidx >= 0) cmbParam.SelectedIndex = pidx;
                    else if (parametros.Length > 0) cmbParam.SelectedIndex = defaultParamIdx;

                    paramMap.TryGetValue(regraExistente.Parametro, out var st0);
                    var ops = st0 == StorageType.String ? opsTexto : opsNumero;
                    foreach (var op in ops) cmbOp.Items.Add(op);
                    var oidx = Array.IndexOf(ops, regraExistente.Operador);
                    if (oidx >= 0) cmbOp.SelectedIndex = oidx;

                    txtValor.Text      = regraExistente.Valor;
                    // The final parameter selection is the stored name's index, or index 0 when
                    // the name is not in parametros.
                    cmbParam.SelectedIndex = Array.IndexOf(parametros, regraExistente.Parametro);
                    if (cmbParam.SelectedIndex < 0 && parametros.Length > 0) cmbParam.SelectedIndex = 0;
                }
                else if (parametros.Length > 0)
                    cmbParam.SelectedIndex = defaultParamIdx;

                // Only rows built from an existing rule are recorded, keyed by their row Grid.
                if (regraExistente != null) regrasOrigem[regraRow] = regraExistente;
                regraWidgets.Add((cmbParam, cmbOp, txtValor, null!, null!, parametros, regraRow));
                // A parameter change refreshes every row's operators and the whole preview, not
                // only this row.
                cmbParam.SelectionChanged += (_, _) => actualizar();
            };

            // A condition with rules gets one row per rule, in order; otherwise a single blank
            // row, so the dialog never opens with an empty list.
            if (cond.Regras.Count > 0)
                foreach (var rr in cond.Regras) adicionarRegra(rr);
            else
                adicionarRegra(null);

            // The add button appends a blank row and then refreshes, which fills that row's
            // operator list. The call after it fills the operators of the initial rows and draws
            // the first preview.
            btnAdd.Click  += (_, _) => { adicionarRegra(null); actualizar(); };
            actualizar();

            // ---- Confirmar / Cancelar ----
            btnSave.Click += (_, _) =>
            {
                // Save requires a non-blank name and a selected tag family, reported through a
                // Revit TaskDialog. On failure the dialog stays open and cond is left as it was.
                if (string.IsNullOrWhiteSpace(txtNome.Text))
                {
                    Autodesk.Revit.UI.TaskDialog.Show("Artemis", "Informe um nome para a condicao.");
                    return;
                }
                if (cmbTag.SelectedItem is not string nomeFamilia)
                {
                    Autodesk.Revit.UI.TaskDialog.Show("Artemis", "Selecione uma tag.");
                    return;
                }

                // The copy is written only after both checks pass. The type falls back to the
                // family name when none is selected. Rules are rebuilt from scratch, so removed
                // rows disappear and the saved order follows the rows on screen.
                cond.Nome           = txtNome.Text.Trim();
                cond.TagFamiliaNome = nomeFamilia;
                cond.TagTipoNome    = cmbTagTipo.SelectedItem?.ToString() ?? nomeFamilia;
                cond.Regras         = new List<RegraPeca>();

                foreach (var (cmbP, cmbO, txtV, cmbU, _, _, rowW) in regraWidgets)
                {
                    // Rows with no parameter selected are left out of the saved condition.
                    if (cmbP.SelectedItem is not string param) continue;
                    regrasOrigem.TryGetValue(rowW, out var orig);
                    paramMap.TryGetValue(param, out var st2);
                    // The operator defaults to the first entry of the storage type's list when
                    // none is selected. Text values are stored trimmed as typed, and values of any
                    // other storage type are passed through _normalizar.
                    var opsArr   = st2 == StorageType.String ? opsTexto : opsNumero;
                    var operador = cmbO.SelectedItem as string ?? opsArr[0];
                    var valor    = txtV.Text.Trim();
                    var finalValor = st2 == StorageType.String ? valor : _normalizar(valor);
                    var regraNova = new RegraPeca
                    {
                        Parametro = param,
                        Operador  = operador,
                        Valor     = finalValor,
                        Unidade   = cmbU?.SelectedItem as string ?? orig?.Unidade ?? ""
                    };
                    // Conector has no editor in the row, so it is copied from the original rule
                    // and keeps RegraPeca's default for new rules.
                    if (orig is not null) regraNova.Conector = orig.Conector;
                    cond.Regras.Add(regraNova);
                }

                // A true DialogResult makes ShowDialog return true, the only path on which the
                // method returns cond.
                win.DialogResult = true;
                win.Close();
            };

            // Cancel has the same outcome as the close caption button: DialogResult false and a
            // null return.
            btnCancel.Click += (_, _) =>
            {
                win.DialogResult = false;
                win.Close();
            };

            // ShowDialog blocks until the window closes. Only Save yields true, so any other way
            // of closing returns null and the caller's condition stays as it was.
            var ok = win.ShowDialog();
            return ok == true ? cond : null;
        }
    }
}
