/*
 * Builds a three-column WPF panel for choosing a multi-category tag family from the Revit
 * document, previewing its types, keeping tag-selection conditions and setting family-name
 * keywords to skip. The family list holds only families whose first symbol is in the tag category,
 * and a selection there drives the preview area, which can open the family's document. Conditions
 * are edited in a modal dialog, each one a list of parameter/operator/value rules joined by E or
 * OU, with values sampled from plumbing fixtures. All settings are prefixed lines in one shared
 * preferencias.cfg, which the constructor reads before building the controls.
 */
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Familias.TagPeca
{
    /// <summary>
    /// Página de tags para Peças (aparelhos hidrossanitários) — usa famílias de tag multicategoria,
    /// independentes da categoria do host, com condições de seleção automática da tag.
    /// </summary>
    public class TagPecaPage : ITagPage
    {
        /// <summary>
        /// Category that the family list, the condition dialog's tag list and the family actions
        /// filter on. Families are compared through the category id of their first symbol, cast to
        /// long.
        /// </summary>
        private const BuiltInCategory CATEGORIA_FILTRO = BuiltInCategory.OST_MultiCategoryTags;
        private const string _cfgPrefix = "metodo_peca";

        /// <summary>
        /// Host project document. It supplies the family symbols checked against the filter, the
        /// families whose types fill the dialog's type combo, and the plumbing fixture instances
        /// sampled for rule parameters and values.
        /// </summary>
        private readonly Document _doc;
        private readonly Window _window;
        private UIElement _root;
        /// <summary>
        /// Families are collected once in the constructor. The family actions receive this field by
        /// ref together with the list box, so after an import, copy, rename or delete it may refer
        /// to a different list from the one first collected.
        /// </summary>
        private List<FamiliaInfo> _familias;
        /// <summary>
        /// Family matching the list box selection, or null when nothing is selected. The preview,
        /// the family buttons and SalvarDisciplinas all read it.
        /// </summary>
        private FamiliaInfo _famSelecionada;
        /// <summary>
        /// Family document opened for the current selection, plus one of its views. Both are passed
        /// by ref to the edit, preview and close actions. _RefreshPreview opens a new family
        /// document only while the document field is null.
        /// </summary>
        private Document _familyDocAberto;
        private View _viewPreviewAberta;

        /// <summary>
        /// Name of the selected family, rewritten on every list selection change. It is null when
        /// the selection is cleared.
        /// </summary>
        public string FamiliaSelecionada { get; private set; }
        public Dictionary<string, string> TiposPorDisciplina { get; private set; } = null;

        // ── Widgets ──
        private ListBox _lstFamilias;
        /// <summary>
        /// The placeholder is the literal "Buscar familia...". The focus handlers and the filter
        /// compare the box's text against that exact string.
        /// </summary>
        private TextBox _txtBusca;
        private TextBlock _lblInfo;
        private TextBlock _lblPreviewVazio;
        private Border _panelPreviewTag;
        private System.Windows.Controls.Image _imgPreview;
        private TextBlock _lblTagNome;
        private TextBlock _lblTagTipo;
        private ComboBox _cmbPreviewTipo;
        /// <summary>
        /// Comma-separated keywords. Its text is what SalvarMetodos writes under
        /// peca_skip_keywords=.
        /// </summary>
        private TextBox _txtSkipKeywords;

        /// <summary>
        /// Type name restored into the preview combo. It is read from the seltipo_peca= line,
        /// updated when the user picks a type, and set to an empty string when one family replaces
        /// another. An empty value means no type.
        /// </summary>
        private string _tipoSalvoCfg;
        /// <summary>
        /// Raised while _RefreshPreview fills the preview combo, so the selection made there is not
        /// written back to the config file as if the user had chosen it.
        /// </summary>
        private bool _suppressTipoPersist;
        /// <summary>
        /// Raised while the focus handlers swap the placeholder in or out, so that swap does not
        /// run the filter. Filtering clears the list box, which would also drop the current
        /// selection.
        /// </summary>
        private bool _suppressBusca;
        /// <summary>
        /// Conditions shown as cards and written by SalvarMetodos. CarregarMetodos replaces this
        /// list before the page is built.
        /// </summary>
        private List<CondicaoPeca> _condicoes = new();
        private StackPanel _stackCondicoes;

        /// <summary>
        /// Keywords shown when the config holds no peca_skip_keywords= line. SalvarMetodos also
        /// writes them if the keyword box was never found.
        /// </summary>
        private const string SKIP_KEYWORDS_DEFAULT = "antiespuma, porta grelha, porta-grelha, prolongamento, " +
                                                      "grelha quadrada, torneira boia, torneira boia";

        /// <summary>
        /// XAML for a resource dictionary merged into each condition dialog. It holds a keyless
        /// Button style that strips the default chrome from buttons in that window, keyed text box
        /// and combo box styles, and a keyless scroll bar style. StaticResource references are
        /// resolved as the string is parsed, top to bottom, so RcbToggle, RcbItem and RsbThumb must
        /// stay above the styles that use them.
        /// </summary>
        private const string ResourcesXmlBlock = """
        <ResourceDictionary
            xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
            xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">

          <!-- Button default — strip do chrome WPF (sem hover sharp/quadrado) -->
          <Style TargetType="{x:Type Button}">
            <Setter Property="OverridesDefaultStyle" Value="True"/>
            <Setter Property="SnapsToDevicePixels" Value="True"/>
            <Setter Property="Background" Value="Transparent"/>
            <Setter Property="BorderThickness" Value="0"/>
            <Setter Property="Cursor" Value="Hand"/>
            <Setter Property="Template">
              <Setter.Value>
                <ControlTemplate TargetType="{x:Type Button}">
                  <ContentPresenter HorizontalAlignment="{TemplateBinding HorizontalContentAlignment}"
                                    VerticalAlignment="{TemplateBinding VerticalContentAlignment}"/>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>

          <Style x:Key="RTextBox" TargetType="{x:Type TextBox}">
            <Setter Property="BorderBrush" Value="#D1D5DB"/>
            <Setter Property="BorderThickness" Value="1"/>
            <Setter Property="Background" Value="White"/>
            <Setter Property="Foreground" Value="#1F2937"/>
            <Setter Property="FontSize" Value="12"/>
            <Setter Property="Padding" Value="12,0,12,0"/>
            <Setter Property="Height" Value="36"/>
            <Setter Property="VerticalContentAlignment" Value="Center"/>
            <Setter Property="SnapsToDevicePixels" Value="True"/>
            <Setter Property="Template">
              <Setter.Value>
                <ControlTemplate TargetType="{x:Type TextBox}">
                  <Border x:Name="Bd" CornerRadius="8"
                          Background="{TemplateBinding Background}"
                          BorderBrush="{TemplateBinding BorderBrush}"
                          BorderThickness="{TemplateBinding BorderThickness}">
                    <ScrollViewer x:Name="PART_ContentHost" Focusable="False"
                                  HorizontalScrollBarVisibility="Hidden"
                                  VerticalScrollBarVisibility="Hidden"
                                  Padding="{TemplateBinding Padding}"
                                  VerticalAlignment="Center"/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property="IsMouseOver" Value="True">
                      <Setter TargetName="Bd" Property="BorderBrush" Value="#9CA3AF"/>
                    </Trigger>
                    <Trigger Property="IsFocused" Value="True">
                      <Setter TargetName="Bd" Property="BorderBrush" Value="#1464BE"/>
                    </Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>

          <ControlTemplate x:Key="RcbToggle" TargetType="{x:Type ToggleButton}">
            <Border x:Name="Bd"
                    Background="{TemplateBinding Background}"
                    BorderBrush="{TemplateBinding BorderBrush}"
                    BorderThickness="{TemplateBinding BorderThickness}"
                    CornerRadius="8">
              <Grid>
                <Grid.ColumnDefinitions>
                  <ColumnDefinition Width="*"/>
                  <ColumnDefinition Width="28"/>
                </Grid.ColumnDefinitions>
                <Path Grid.Column="1" Fill="#6B7280"
                      HorizontalAlignment="Center" VerticalAlignment="Center"
                      Data="M 0 0 L 4 4 L 8 0 Z"/>
              </Grid>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property="IsMouseOver" Value="True">
                <Setter TargetName="Bd" Property="BorderBrush" Value="#9CA3AF"/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>

          <Style x:Key="RcbItem" TargetType="{x:Type ComboBoxItem}">
            <Setter Property="FontSize" Value="12"/>
            <Setter Property="Foreground" Value="#1F2937"/>
            <Setter Property="Padding" Value="12,8,12,8"/>
            <Setter Property="Cursor" Value="Hand"/>
            <Setter Property="Template">
              <Setter.Value>
                <ControlTemplate TargetType="{x:Type ComboBoxItem}">
                  <Border x:Name="Bd" Background="{TemplateBinding Background}"
                          Padding="{TemplateBinding Padding}"
                          CornerRadius="5" Margin="2,1,2,1">
                    <ContentPresenter VerticalAlignment="Center"/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property="IsHighlighted" Value="True">
                      <Setter TargetName="Bd" Property="Background" Value="#EEF4FF"/>
                    </Trigger>
                    <Trigger Property="IsSelected" Value="True">
                      <Setter TargetName="Bd" Property="Background" Value="#DBEAFE"/>
                      <Setter Property="Foreground" Value="#1464BE"/>
                    </Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>

          <Style TargetType="{x:Type Thumb}" x:Key="RsbThumb">
            <Setter Property="IsTabStop" Value="False"/>
            <Setter Property="Focusable" Value="False"/>
            <Setter Property="Template">
              <Setter.Value>
                <ControlTemplate TargetType="{x:Type Thumb}">
                  <Border x:Name="Bd" Background="#CBD5E1" CornerRadius="4" Margin="2,0,2,0"/>
                  <ControlTemplate.Triggers>
                    <Trigger Property="IsMouseOver" Value="True">
                      <Setter TargetName="Bd" Property="Background" Value="#94A3B8"/>
                    </Trigger>
                    <Trigger Property="IsDragging" Value="True">
                      <Setter TargetName="Bd" Property="Background" Value="#64748B"/>
                    </Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>

          <Style TargetType="{x:Type ScrollBar}">
            <Setter Property="Background" Value="Transparent"/>
            <Setter Property="BorderThickness" Value="0"/>
            <Setter Property="Width" Value="10"/>
            <Setter Property="MinWidth" Value="10"/>
            <Setter Property="SnapsToDevicePixels" Value="True"/>
            <Setter Property="Template">
              <Setter.Value>
                <ControlTemplate TargetType="{x:Type ScrollBar}">
                  <Grid Background="Transparent">
                    <Track x:Name="PART_Track" IsDirectionReversed="True" Focusable="False">
                      <Track.Thumb>
                        <Thumb Style="{StaticResource RsbThumb}"/>
                      </Track.Thumb>
                      <Track.IncreaseRepeatButton>
                        <RepeatButton Command="ScrollBar.PageDownCommand" Opacity="0" Focusable="False"/>
                      </Track.IncreaseRepeatButton>
                      <Track.DecreaseRepeatButton>
                        <RepeatButton Command="ScrollBar.PageUpCommand" Opacity="0" Focusable="False"/>
                      </Track.DecreaseRepeatButton>
                    </Track>
                  </Grid>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
            <Style.Triggers>
              <Trigger Property="Orientation" Value="Horizontal">
                <Setter Property="Width" Value="Auto"/>
                <Setter Property="MinWidth" Value="0"/>
                <Setter Property="Height" Value="10"/>
                <Setter Property="MinHeight" Value="10"/>
                <Setter Property="Template">
                  <Setter.Value>
                    <ControlTemplate TargetType="{x:Type ScrollBar}">
                      <Grid Background="Transparent">
                        <Track x:Name="PART_Track" IsDirectionReversed="False" Focusable="False">
                          <Track.Thumb>
                            <Thumb Style="{StaticResource RsbThumb}"/>
                          </Track.Thumb>
                          <Track.IncreaseRepeatButton>
                            <RepeatButton Command="ScrollBar.PageRightCommand" Opacity="0" Focusable="False"/>
                          </Track.IncreaseRepeatButton>
                          <Track.DecreaseRepeatButton>
                            <RepeatButton Command="ScrollBar.PageLeftCommand" Opacity="0" Focusable="False"/>
                          </Track.DecreaseRepeatButton>
                        </Track>
                      </Grid>
                    </ControlTemplate>
                  </Setter.Value>
                </Setter>
              </Trigger>
            </Style.Triggers>
          </Style>

          <Style x:Key="RComboBox" TargetType="{x:Type ComboBox}">
            <Setter Property="BorderBrush" Value="#D1D5DB"/>
            <Setter Property="BorderThickness" Value="1"/>
            <Setter Property="Background" Value="White"/>
            <Setter Property="Foreground" Value="#1F2937"/>
            <Setter Property="FontSize" Value="12"/>
            <Setter Property="Padding" Value="12,0,12,0"/>
            <Setter Property="Height" Value="36"/>
            <Setter Property="Cursor" Value="Hand"/>
            <Setter Property="ItemContainerStyle" Value="{StaticResource RcbItem}"/>
            <Setter Property="Template">
              <Setter.Value>
                <ControlTemplate TargetType="{x:Type ComboBox}">
                  <Grid>
                    <ToggleButton Focusable="False"
                                  IsChecked="{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}"
                                  ClickMode="Press"
                                  Background="{TemplateBinding Background}"
                                  BorderBrush="{TemplateBinding BorderBrush}"
                                  BorderThickness="{TemplateBinding BorderThickness}"
                                  Template="{StaticResource RcbToggle}"/>
                    <ContentPresenter IsHitTestVisible="False"
                                      Content="{TemplateBinding SelectionBoxItem}"
                                      ContentTemplate="{TemplateBinding SelectionBoxItemTemplate}"
                                      Margin="{TemplateBinding Padding}"
                                      VerticalAlignment="Center"
                                      HorizontalAlignment="Left"
                                      TextBlock.Foreground="{TemplateBinding Foreground}"
                                      TextBlock.FontSize="{TemplateBinding FontSize}"/>
                    <Popup Placement="Bottom" IsOpen="{TemplateBinding IsDropDownOpen}"
                           AllowsTransparency="True" Focusable="False" PopupAnimation="Fade">
                      <Grid SnapsToDevicePixels="True"
                            MinWidth="{TemplateBinding ActualWidth}"
                            MaxHeight="{TemplateBinding MaxDropDownHeight}"
                            Margin="0,4,0,0">
                        <Border Background="White" BorderThickness="1"
                                BorderBrush="#D1D5DB" CornerRadius="8"/>
                        <ScrollViewer Margin="4" SnapsToDevicePixels="True">
                          <StackPanel IsItemsHost="True" KeyboardNavigation.DirectionalNavigation="Contained"/>
                        </ScrollViewer>
                      </Grid>
                    </Popup>
                  </Grid>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>
        </ResourceDictionary>
        """;

        /// <summary>
        /// Loads the families, the keyword and condition settings, and the saved family and type
        /// before calling _Build. _Build reads _skipKeywordsSalvas, _condicoes, _famSalvaCfg and
        /// _tipoSalvoCfg while it fills the controls, so calling it first would show defaults
        /// instead of the saved values.
        /// </summary>
        public TagPecaPage(Document doc, Window window)
        {
            _doc = doc;
            _window = window;
            _familias = ColetarFamiliasAction.Execute(doc);
            CarregarMetodos();
            CarregarDisciplinas();
            _Build();
        }

        public UIElement GetContent() => _root;

        // ─────────────────────────────────────────────
        // BUILD
        // ─────────────────────────────────────────────
        private void _Build()
        {
            // cores dinâmicas (dark ou light)
            bool dk = ArtemisTheme.IsEscuro;
            // These are theme-dependent replacements for the four colours written literally in the
            // XAML below. The template is authored with light-theme values, and each light value
            // equals its literal, so the Replace calls change nothing in the light theme and swap
            // in the dark palette otherwise.
            string azulTxt = dk ? "#6FB3FF" : "#1E50A0";
            string tituloTxt = dk ? ArtemisTheme.TextoTituloHex : "#0F1B3D";
            string dimTxt = dk ? ArtemisTheme.NavTextoHex : "#6B7280";
            string borderHex = dk ? ArtemisTheme.BordaHex : "#E5E8F0";

            // The layout is a fixed 260-pixel family column, two 8-pixel gaps, and two equal star
            // columns for preview/conditions and filters/positioning. The shared resources are
            // spliced into Grid.Resources before the Replace calls run, so the colour swaps also
            // reach those four literals inside the shared resource text. The named elements are
            // fetched later by name, so renaming one here means renaming its lookup as well.
            var xaml = ArtemisStyles.AplicarTema(@"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      Margin='10,8,10,6'>

    <Grid.Resources>
" + ArtemisStyles.ResourcesXaml + @"
    </Grid.Resources>

    <Grid.ColumnDefinitions>
        <ColumnDefinition Width='260'/>
        <ColumnDefinition Width='8'/>
        <ColumnDefinition Width='*'/>
        <ColumnDefinition Width='8'/>
        <ColumnDefinition Width='*'/>
    </Grid.ColumnDefinitions>

    <!-- COLUNA 0 — FAMILIAS -->
    <Border Grid.Column='0' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='8'>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
            </Grid.RowDefinitions>

            <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,12,12,8'>
                <TextBlock Text='&#xE1CB;' FontFamily='Segoe MDL2 Assets' FontSize='14'
                           Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                <TextBlock Text='Famílias de Anotação' FontSize='13' FontWeight='SemiBold'
                           Foreground='#0F1B3D' VerticalAlignment='Center'/>
            </StackPanel>

            <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

            <Border Grid.Row='2' Margin='10,8,10,4' Background='White'
                    BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='6'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='Auto'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>
                    <TextBlock Grid.Column='0' Text='&#xE721;' FontFamily='Segoe MDL2 Assets' FontSize='12'
                               Foreground='#6B7280' VerticalAlignment='Center' Margin='8,0,6,0'/>
                    <TextBox Name='txtBuscarFamilia' Grid.Column='1' Text='Buscar família...'
                             Foreground='#6B7280' FontSize='11' BorderThickness='0'
                             Background='Transparent' VerticalAlignment='Center' Padding='0,6,8,6'/>
                </Grid>
            </Border>

            <ListBox Name='lstFamilias' Grid.Row='3' BorderThickness='0'
                     ScrollViewer.VerticalScrollBarVisibility='Auto'
                     ScrollViewer.HorizontalScrollBarVisibility='Disabled'/>

            <Border Grid.Row='4' Height='1' Background='#E5E8F0'/>

            <Button Name='btnImportarFamilia' Grid.Row='5' Style='{StaticResource BtnPillPrimary}'
                    HorizontalAlignment='Stretch' Padding='8,6' Margin='10,8,10,6'>
                <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                    <TextBlock Text='&#xE109;' FontFamily='Segoe MDL2 Assets' FontSize='12'
                               VerticalAlignment='Center' Margin='0,0,6,0'/>
                    <TextBlock Text='Importar Família' VerticalAlignment='Center'/>
                </StackPanel>
            </Button>

            <StackPanel Grid.Row='6' Orientation='Horizontal' HorizontalAlignment='Center' Margin='0,0,0,8'>
                <Button Name='btnCopiarFamilia' Style='{StaticResource BtnPillOutline}'
                        FontSize='10' Padding='8,4' Margin='0,0,4,0'>
                    <StackPanel Orientation='Horizontal'>
                        <TextBlock Text='&#xE8C8;' FontFamily='Segoe MDL2 Assets' FontSize='10' Margin='0,0,4,0'/>
                        <TextBlock Text='Copiar'/>
                    </StackPanel>
                </Button>
                <Button Name='btnRenomearFamilia' Style='{StaticResource BtnPillOutline}'
                        FontSize='10' Padding='8,4' Margin='0,0,4,0'>
                    <StackPanel Orientation='Horizontal'>
                        <TextBlock Text='&#xE70F;' FontFamily='Segoe MDL2 Assets' FontSize='10' Margin='0,0,4,0'/>
                        <TextBlock Text='Renomear'/>
                    </StackPanel>
                </Button>
                <Button Name='btnExcluirFamilia' Style='{StaticResource BtnPillOutline}'
                        FontSize='10' Padding='8,4'>
                    <StackPanel Orientation='Horizontal'>
                        <TextBlock Text='&#xE74D;' FontFamily='Segoe MDL2 Assets' FontSize='10' Margin='0,0,4,0'/>
                        <TextBlock Text='Excluir'/>
                    </StackPanel>
                </Button>
            </StackPanel>

            <Border Grid.Row='7' BorderBrush='#E5E8F0' BorderThickness='0,1,0,0' Padding='12,8,12,10'>
                <TextBlock Name='lblInfo' Text='Nenhuma família selecionada.'
                           FontSize='11' Foreground='#6B7280' TextWrapping='Wrap'/>
            </Border>
        </Grid>
    </Border>

    <!-- COLUNA 1 — PREVIEW + CONDICOES -->
    <Grid Grid.Column='2'>
        <Grid.RowDefinitions>
            <RowDefinition Height='220'/>
            <RowDefinition Height='8'/>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

        <!-- Preview -->
        <Border Grid.Row='0' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='8'>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                    <RowDefinition Height='Auto'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,12,12,8'>
                    <TextBlock Text='&#xE890;' FontFamily='Segoe MDL2 Assets' FontSize='14'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Preview da Tag Selecionada' FontSize='13' FontWeight='SemiBold'
                               Foreground='#0F1B3D' VerticalAlignment='Center'/>
                </StackPanel>
                <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

                <Grid Grid.Row='2'>
                    <TextBlock Name='lblPreviewVazio'
                               Text='Selecione uma família para visualizar a tag.'
                               FontSize='12' Foreground='#6B7280'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    <Border Name='panelPreviewTag' Visibility='Collapsed' Margin='12,8'>
                        <Grid>
                            <Grid.RowDefinitions>
                                <RowDefinition Height='Auto'/>
                                <RowDefinition Height='*'/>
                            </Grid.RowDefinitions>
                            <StackPanel Grid.Row='0' Margin='4,4,4,8' HorizontalAlignment='Stretch'>
                                <TextBlock Name='lblTagNome' Text='Nome da Família'
                                           FontSize='14' FontWeight='SemiBold' Foreground='#1E50A0'
                                           TextWrapping='Wrap' HorizontalAlignment='Center' Margin='0,0,0,4'/>
                                <TextBlock Name='lblTagTipo' Text='Tipos disponiveis: --'
                                           FontSize='11' Foreground='#6B7280' HorizontalAlignment='Center' Margin='0,0,0,8'/>
                                <TextBlock Text='Visualizar tipo:' FontSize='10'
                                           Foreground='#6B7280' Margin='0,0,0,3'/>
                                <ComboBox Name='cmbPreviewTipo' FontSize='11'
                                          Height='26' Margin='0,0,0,2'/>
                            </StackPanel>
                            <Image Name='imgPreview' Grid.Row='1' Stretch='Uniform'
                                   HorizontalAlignment='Center' VerticalAlignment='Center'
                                   RenderOptions.BitmapScalingMode='HighQuality' Margin='8'/>
                        </Grid>
                    </Border>
                </Grid>

                <Border Grid.Row='3' BorderBrush='#E5E8F0' BorderThickness='0,1,0,0' Padding='12,8,12,10'>
                    <Button Name='btnEditarFamilia' Style='{StaticResource BtnPillOutline}'
                            HorizontalAlignment='Left' Padding='10,5'>
                        <StackPanel Orientation='Horizontal'>
                            <TextBlock Text='&#xE70F;' FontFamily='Segoe MDL2 Assets' FontSize='12'
                                       VerticalAlignment='Center' Margin='0,0,6,0'/>
                            <TextBlock Text='Editar Família' VerticalAlignment='Center'/>
                        </StackPanel>
                    </Button>
                </Border>
            </Grid>
        </Border>

        <!-- Condicoes de Tag -->
        <Border Grid.Row='2' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='8'>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <Grid Grid.Row='0' Margin='12,12,12,8'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='Auto'/>
                    </Grid.ColumnDefinitions>
                    <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                        <TextBlock Text='&#xE115;' FontFamily='Segoe MDL2 Assets' FontSize='14'
                                   Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                        <TextBlock Text='Condicoes de Tag' FontSize='13' FontWeight='SemiBold'
                                   Foreground='#0F1B3D' VerticalAlignment='Center'/>
                    </StackPanel>
                    <Button Name='btnAdicionarCondicao' Grid.Column='1'
                            Style='{StaticResource BtnPillOutline}' FontSize='10' Padding='8,4'>
                        <StackPanel Orientation='Horizontal'>
                            <TextBlock Text='&#xECC8;' FontFamily='Segoe MDL2 Assets' FontSize='10' Margin='0,0,4,0'/>
                            <TextBlock Text='Adicionar'/>
                        </StackPanel>
                    </Button>
                </Grid>

                <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

                <ScrollViewer Grid.Row='2' VerticalScrollBarVisibility='Auto'>
                    <StackPanel Name='stackCondicoes' Margin='8,6'/>
                </ScrollViewer>
            </Grid>
        </Border>
    </Grid>

    <!-- COLUNA 2 — FILTROS + METODO DE POSICIONAMENTO -->
    <Grid Grid.Column='4'>
        <Grid.RowDefinitions>
            <RowDefinition Height='Auto'/>
            <RowDefinition Height='8'/>
            <RowDefinition Height='Auto'/>
        </Grid.RowDefinitions>

        <!-- Filtros de Elementos -->
        <Border Grid.Row='0' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='8'>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,12,12,8'>
                    <TextBlock Text='&#xE71C;' FontFamily='Segoe MDL2 Assets' FontSize='14'
                               Foreground='#D96000' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Filtros de Elementos' FontSize='13' FontWeight='SemiBold'
                               Foreground='#0F1B3D' VerticalAlignment='Center'/>
                </StackPanel>
                <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

                <TextBlock Grid.Row='2' Text='Palavras-chave para ignorar:' FontSize='11'
                           FontWeight='SemiBold' Foreground='#0F1B3D' Margin='12,10,12,4'/>
                <TextBlock Grid.Row='3' FontSize='10' Foreground='#6B7280' Margin='12,0,12,6'
                           TextWrapping='Wrap'
                           Text='Pecas cujo nome de família contenha essas palavras serao ignoradas no detalhamento. Separadas por virgula.'/>
                <TextBox Name='txtSkipKeywords' Grid.Row='4' Height='72' Margin='12,0,12,12'
                         TextWrapping='Wrap' AcceptsReturn='False' VerticalScrollBarVisibility='Auto'
                         BorderBrush='#E5E8F0' BorderThickness='1'
                         Padding='8,6' FontSize='11'/>
            </Grid>
        </Border>

        <!-- Metodo de Posicionamento -->
        <Border Grid.Row='2' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='8'>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,12,12,8'>
                    <TextBlock Text='&#xE946;' FontFamily='Segoe MDL2 Assets' FontSize='14'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Metodo de Posicionamento' FontSize='13' FontWeight='SemiBold'
                               Foreground='#0F1B3D' VerticalAlignment='Center'/>
                </StackPanel>
                <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

                <StackPanel Grid.Row='2' Margin='12,12,12,12'>
                    <StackPanel Orientation='Horizontal' Margin='0,0,0,8'>
                        <Border Width='36' Height='36' CornerRadius='8'
                                Background='#EEF2FF' VerticalAlignment='Center' Margin='0,0,10,0'>
                            <TextBlock Text='AI' FontSize='13' FontWeight='Bold'
                                       Foreground='#1E50A0'
                                       HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <StackPanel VerticalAlignment='Center'>
                            <TextBlock Text='Automatico' FontSize='12' FontWeight='SemiBold'
                                       Foreground='#0F1B3D'/>
                            <TextBlock Text='O Artemis escolhe o melhor layout.'
                                       FontSize='10' Foreground='#6B7280'/>
                        </StackPanel>
                    </StackPanel>
                    <TextBlock FontSize='10' Foreground='#6B7280' TextWrapping='Wrap'
                               Text='5 layouts avaliados: Split, Cascata Esq/Dir, Coluna Esq/Dir. O algoritmo seleciona o com menos conflitos.'/>
                </StackPanel>
            </Grid>
        </Border>
    </Grid>
</Grid>")
            .Replace("#1E50A0", azulTxt)
            .Replace("#0F1B3D", tituloTxt)
            .Replace("#6B7280", dimTxt)
            .Replace("#E5E8F0", borderHex);

            // Parses the finished string. Any XAML error throws here and the page is not built.
            // That includes a StaticResource key such as BtnPillPrimary or BtnPillOutline that
            // cannot be resolved at load time.
            _root = (UIElement)System.Windows.Markup.XamlReader.Load(
                        System.Xml.XmlReader.Create(new System.IO.StringReader(xaml)));

            // The root element is a Grid, and it is the starting point for every name lookup
            // below.
            var grid = _root as Grid;

            // Each lookup returns null when the name is missing. That is why every later use of
            // these fields is guarded by a null check.
            _lstFamilias = _FindName<ListBox>(grid, "lstFamilias");
            _lblInfo = _FindName<TextBlock>(grid, "lblInfo");
            _lblPreviewVazio = _FindName<TextBlock>(grid, "lblPreviewVazio");
            _panelPreviewTag = _FindName<Border>(grid, "panelPreviewTag");
            _imgPreview = _FindName<System.Windows.Controls.Image>(grid, "imgPreview");
            _lblTagNome = _FindName<TextBlock>(grid, "lblTagNome");
            _lblTagTipo = _FindName<TextBlock>(grid, "lblTagTipo");
            _cmbPreviewTipo = _FindName<ComboBox>(grid, "cmbPreviewTipo");
            _txtSkipKeywords = _FindName<TextBox>(grid, "txtSkipKeywords");

            // Attached before any family is selected, so the first fill of the combo in
            // _RefreshPreview already goes through _OnPreviewTipoChanged.
            if (_cmbPreviewTipo != null)
                _cmbPreviewTipo.SelectionChanged += _OnPreviewTipoChanged;

            // _skipKeywordsSalvas is null only when no saved line was found. A saved empty line
            // keeps the box empty instead of restoring the defaults.
            if (_txtSkipKeywords != null)
                _txtSkipKeywords.Text = _skipKeywordsSalvas ?? SKIP_KEYWORDS_DEFAULT;

            // ── Busca de familia ──
            _txtBusca = _FindName<TextBox>(grid, "txtBuscarFamilia");
            if (_txtBusca != null)
            {
                // The XAML text is an accented placeholder, but the focus handlers and the filter
                // compare against this unaccented string, so it is overwritten here. This happens
                // before the TextChanged handler is attached, so it triggers no filtering.
                _txtBusca.Text = "Buscar familia...";
                _txtBusca.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ArtemisTheme.IsEscuro ? "#6B7280" : "#9CA3AF"));

                // On focus, the placeholder is cleared with filtering suppressed, and the text
                // colour switches to the body colour of the current theme.
                _txtBusca.GotFocus += (s, e) =>
                {
                    if (_txtBusca.Text == "Buscar familia...")
                    {
                        _suppressBusca = true;
                        try { _txtBusca.Text = ""; }
                        finally { _suppressBusca = false; }
                        _txtBusca.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ArtemisTheme.IsEscuro ? ArtemisTheme.TextoCorpoHex : "#1F2937"));
                    }
                };
                // When the box loses focus with blank text, the placeholder comes back, again
                // without filtering. Blank text is already treated as no filter, so the list would
                // not change anyway.
                _txtBusca.LostFocus += (s, e) =>
                {
                    if (string.IsNullOrWhiteSpace(_txtBusca.Text))
                    {
                        _suppressBusca = true;
                        try { _txtBusca.Text = "Buscar familia..."; }
                        finally { _suppressBusca = false; }
                        _txtBusca.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ArtemisTheme.IsEscuro ? "#6B7280" : "#9CA3AF"));
                    }
                };
                // Every real edit rebuilds the list. Placeholder text is mapped to an empty
                // search, which lists all tag families.
                _txtBusca.TextChanged += (s, e) =>
                {
                    if (_suppressBusca) return;
                    string busca = _txtBusca.Text == "Buscar familia..." ? "" : _txtBusca.Text;
                    _FiltrarListaFamilias(busca);
                };
            }

            var btnImportar = _FindName<Button>(grid, "btnImportarFamilia");
            var btnCopiar = _FindName<Button>(grid, "btnCopiarFamilia");
            var btnRenomear = _FindName<Button>(grid, "btnRenomearFamilia");
            var btnExcluir = _FindName<Button>(grid, "btnExcluirFamilia");
            var btnEditar = _FindName<Button>(grid, "btnEditarFamilia");

            // Import, copy and rename receive the family list by ref along with the list box and
            // the filter category, so they can change both the list and what the box shows.
            if (btnImportar != null)
                btnImportar.Click += (s, e) =>
                    ImportarFamiliaAction.Execute(_doc, _window, ref _familias, _lstFamilias, CATEGORIA_FILTRO);

            if (btnCopiar != null)
                btnCopiar.Click += (s, e) =>
                    CopiarFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_FILTRO);

            if (btnRenomear != null)
                btnRenomear.Click += (s, e) =>
                    RenomearFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_FILTRO);

            if (btnExcluir != null)
                btnExcluir.Click += (s, e) =>
                {
                    ExcluirFamiliaAction.Execute(_doc, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_FILTRO);
                    // The selection is cleared and the preview redrawn after every delete click,
                    // whether or not the action removed anything.
                    _famSelecionada = null;
                    _RefreshPreview();
                };

            // Editing receives the family document and view by ref. The first callback does
            // nothing and the second redraws the preview.
            if (btnEditar != null)
                btnEditar.Click += (s, e) =>
                    EditarFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familyDocAberto,
                                               ref _viewPreviewAberta, () => { }, () => _RefreshPreview());

            // ── Preenche lista inicial ──
            _PreencherListaFamilias();

            if (_lstFamilias != null)
            {
                _lstFamilias.SelectionChanged += (s, e) =>
                {
                    // This runs before the new family is resolved. _RefreshPreview opens a family
                    // document only while _familyDocAberto is null, and this call receives that
                    // field and the view by ref.
                    EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
                    // The list holds plain names, so the selected string is mapped back to its
                    // FamiliaInfo by the first entry with that exact name. Duplicate names resolve
                    // to the first.
                    var nomeSel = _lstFamilias.SelectedIndex >= 0 ? _lstFamilias.SelectedItem?.ToString() : null;
                    var nomeAnterior = _famSelecionada?.Nome;
                    _famSelecionada = !string.IsNullOrEmpty(nomeSel)
                        ? _familias.FirstOrDefault(f => f.Nome == nomeSel)
                        : null;
                    // Reset tipo salvo apenas se a familia realmente mudou
                    if (_famSelecionada != null && nomeAnterior != null && nomeAnterior != _famSelecionada.Nome)
                    {
                        // The saved type is cleared and written to the config only when one family
                        // replaces another. A change that passes through an empty selection, such
                        // as after a search rebuilds the list, leaves nomeAnterior null, so the
                        // saved type is kept. The first restore by _AplicarFamiliaSalva is such a
                        // case too.
                        _tipoSalvoCfg = "";
                        _SalvarTipoPadrao("");
                    }
                    // Redraws the preview and the type combo for the new selection, or shows the
                    // empty placeholder when the selection was cleared.
                    _RefreshPreview();
                    FamiliaSelecionada = _famSelecionada?.Nome;
                    TiposPorDisciplina = null;
                };
            }

            // Called after the SelectionChanged handler is attached, so selecting the saved family
            // here takes the same path as a user click and fills the preview.
            _AplicarFamiliaSalva();

            // ── Condicoes de Tag ──
            _stackCondicoes = _FindName<StackPanel>(grid, "stackCondicoes");
            // _condicoes already holds what CarregarMetodos read, so saved conditions appear as
            // cards right away.
            _RefreshCondicoes();

            var btnAddCondicao = _FindName<Button>(grid, "btnAdicionarCondicao");
            if (btnAddCondicao != null)
                btnAddCondicao.Click += (s, e) =>
                {
                    // Null means the dialog was cancelled or closed. A saved condition is appended
                    // at the end of the list and the cards are redrawn.
                    var c = _AbrirDialogCondicao(null);
                    if (c != null) { _condicoes.Add(c); _RefreshCondicoes(); }
                };
        }

        // ─────────────────────────────────────────────
        // LISTA DE FAMILIAS
        // ─────────────────────────────────────────────
        private void _PreencherListaFamilias()
        {
            // Appends without clearing. _Build calls it once on the empty list box; later rebuilds
            // go through _FiltrarListaFamilias, which clears first.
            if (_lstFamilias == null) return;
            foreach (var fam in _familias)
            {
                if (fam.PrimeiroSimboloId == null) continue;
                // Keeps a family only when its first symbol resolves to a FamilySymbol whose
                // category id equals the filter. A symbol with no category is compared as 0, and
                // families with no first symbol are skipped.
                if (_doc.GetElement(fam.PrimeiroSimboloId) is FamilySymbol fs &&
                    (fs.Category?.Id is ElementId catId ? ElementIdCompat.ValorId(catId) : 0) == (long)CATEGORIA_FILTRO)
                    _lstFamilias.Items.Add(fam.Nome);
            }
        }

        private void _FiltrarListaFamilias(string busca)
        {
            if (_lstFamilias == null) return;
            // Clearing the items also clears the selection. That fires the list's SelectionChanged
            // handler, and no family stays selected until the user picks again.
            _lstFamilias.Items.Clear();
            // A blank or whitespace search lists every tag family. Otherwise the match is a
            // case-insensitive substring test on the family name, so "bac" matches a family named
            // "Tag Bacia".
            bool semBusca = string.IsNullOrWhiteSpace(busca);
            foreach (var fam in _familias)
            {
                if (fam.PrimeiroSimboloId == null) continue;
                if (_doc.GetElement(fam.PrimeiroSimboloId) is not FamilySymbol fs) continue;
                if ((fs.Category?.Id is ElementId catId ? ElementIdCompat.ValorId(catId) : 0) != (long)CATEGORIA_FILTRO) continue;
                if (semBusca || fam.Nome.IndexOf(busca, StringComparison.OrdinalIgnoreCase) >= 0)
                    _lstFamilias.Items.Add(fam.Nome);
            }
        }

        // ─────────────────────────────────────────────
        // CONDICOES
        // ─────────────────────────────────────────────
        private void _RefreshCondicoes()
        {
            // Rebuilds the whole card list from _condicoes on every change rather than updating
            // single cards. An empty list shows a hint instead.
            if (_stackCondicoes == null) return;
            _stackCondicoes.Children.Clear();

            if (_condicoes.Count == 0)
            {
                _stackCondicoes.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Nenhuma condicao cadastrada. Clique em \"Adicionar\" para criar regras de selecao automatica de tag.",
                    FontSize = 11,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6B7280")),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(4, 4, 4, 4)
                });
                return;
            }

            // Iterates over a copy, so the card handlers that later add to or remove from
            // _condicoes never touch a collection being enumerated.
            foreach (var cond in _condicoes.ToList())
                _stackCondicoes.Children.Add(_CriarCardCondicao(cond));
        }

        /// <summary>
        /// Card estilizado da condição com pills coloridos de Editar (azul) / Excluir (vermelho).
        /// </summary>
        private UIElement _CriarCardCondicao(CondicaoPeca cond)
        {
            // The theme is read when the card is built. Because every change rebuilds all cards,
            // redrawn cards pick up the theme active at that moment.
            bool dk = ArtemisTheme.IsEscuro;
            var brBlue = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dk ? "#6FB3FF" : "#1E50A0"));
            // Resting pill fill, shared by both pills and restored when the mouse leaves.
            var pillBgRest = ArtemisTheme.InputFundoBrush;

            var card = new System.Windows.Controls.Border
            {
                Margin = new System.Windows.Thickness(0, 3, 0, 3),
                Padding = new System.Windows.Thickness(10, 8, 10, 8),
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(6)
            };

            var g = new System.Windows.Controls.Grid();
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var infoPanel = new System.Windows.Controls.StackPanel();
            infoPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = cond.Nome,
                FontSize = 12,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            infoPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Tag: " + cond.TagFamiliaNome,
                FontSize = 10,
                Foreground = brBlue,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            });
            // Summarises the rule count and the condition-level operator; two rules with
            // OperadorLogico "E" show "2 regra(s) — E". The per-rule connectors are not shown
            // here.
            var regrasInfo = cond.Regras.Count == 0 ? "Sem regras" : $"{cond.Regras.Count} regra(s) — {cond.OperadorLogico}";
            infoPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = regrasInfo,
                FontSize = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            });
            System.Windows.Controls.Grid.SetColumn(infoPanel, 0);
            g.Children.Add(infoPanel);

            // Botões pill (Editar e Excluir)
            var pillPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(8, 0, 0, 0)
            };

            // Helper local: cria pill flat com ícone MDL2 + label.
            System.Func<string, string, System.Windows.Media.SolidColorBrush,
                        System.Windows.Media.SolidColorBrush, System.Windows.Media.SolidColorBrush,
                        System.Windows.Media.SolidColorBrush,
                        (System.Windows.Controls.Button btn, System.Windows.Controls.Border pill)> makePill =
                (glyph, label, border, fg, hoverBg, hoverBd) =>
            {
                // Each pill is a chrome-less button holding a bordered Border. Hover colours come
                // from swapping the Border's background and border brushes in the mouse handlers,
                // not from a template trigger. Leaving restores the resting fill and the border
                // passed in.
                var btn = new System.Windows.Controls.Button
                {
                    Padding = new System.Windows.Thickness(0),
                    BorderThickness = new System.Windows.Thickness(0),
                    Background = System.Windows.Media.Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new System.Windows.Thickness(0, 0, 6, 0)
                };
                var pill = new System.Windows.Controls.Border
                {
                    CornerRadius = new System.Windows.CornerRadius(6),
                    BorderBrush = border,
                    BorderThickness = new System.Windows.Thickness(1),
                    Background = pillBgRest,
                    Padding = new System.Windows.Thickness(10, 5, 10, 5)
                };
                var sp = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal
                };
                var ico = new System.Windows.Controls.TextBlock
                {
                    Text = glyph,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 11,
                    Foreground = fg,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 0, 5, 0)
                };
                var lbl = new System.Windows.Controls.TextBlock
                {
                    Text = label,
                    FontSize = 10,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = fg,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                sp.Children.Add(ico);
                sp.Children.Add(lbl);
                pill.Child = sp;
                btn.Content = pill;

                btn.MouseEnter += (s, e) =>
                {
                    pill.Background = hoverBg;
                    pill.BorderBrush = hoverBd;
                };
                btn.MouseLeave += (s, e) =>
                {
                    pill.Background = pillBgRest;
                    pill.BorderBrush = border;
                };

                // Returns both the button and its Border; the callers below keep only the button.
                return (btn, pill);
            };

            // Edit and delete palettes. The resting border and the hover fill change with the
            // theme, while the text colour and the hover border are the same in both themes.
            var brEditBorder = dk
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 85, 142))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 213, 219));
            var brEditFg = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(20, 100, 190));
            var brEditHoverBg = dk
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 46, 85))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 244, 255));
            var brEditHoverBd = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(20, 100, 190));

            var brDelBorder = dk
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 42, 42))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 165, 165));
            var brDelFg = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(220, 38, 38));
            var brDelHoverBg = dk
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 31, 31))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 226, 226));
            var brDelHoverBd = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(220, 38, 38));

            var (btnEdit, _) = makePill("\uE70F", "Editar", brEditBorder, brEditFg,
                                     brEditHoverBg, brEditHoverBd);
            var (btnDel, _) = makePill("\uE74D", "Excluir", brDelBorder, brDelFg,
                                     brDelHoverBg, brDelHoverBd);
            // makePill gives every pill a 6-pixel right margin for spacing. The last pill in the
            // row does not need it.
            btnDel.Margin = new System.Windows.Thickness(0);

            pillPanel.Children.Add(btnEdit);
            pillPanel.Children.Add(btnDel);

            System.Windows.Controls.Grid.SetColumn(pillPanel, 1);
            g.Children.Add(pillPanel);

            card.Child = g;

            // Edits go through a copy. The result replaces the original at its current index. If
            // the original is no longer in _condicoes, the edit is dropped, but the cards are
            // still redrawn.
            btnEdit.Click += (s, e) =>
            {
                var editado = _AbrirDialogCondicao(cond);
                if (editado != null)
                {
                    int idx = _condicoes.IndexOf(cond);
                    if (idx >= 0) _condicoes[idx] = editado;
                    _RefreshCondicoes();
                }
            };
            // Deletes at once and redraws. The change reaches the config file only when
            // SalvarMetodos runs.
            btnDel.Click += (s, e) => { _condicoes.Remove(cond); _RefreshCondicoes(); };
            return card;
        }

        private CondicaoPeca _AbrirDialogCondicao(CondicaoPeca existente)
        {
            bool editando = existente != null;
            // Works on a copy and clones each rule as well, so dialog edits reach the original
            // condition only if the caller swaps the copy in after a save. Cancelling leaves the
            // original as it was.
            CondicaoPeca cond = editando
                ? new CondicaoPeca
                {
                    Nome = existente.Nome,
                    TagFamiliaNome = existente.TagFamiliaNome,
                    TagTipoNome = existente.TagTipoNome,
                    OperadorLogico = existente.OperadorLogico,
                    Regras = existente.Regras.Select(r => new RegraPeca
                    {
                        Parametro = r.Parametro,
                        Operador = r.Operador,
                        Valor = r.Valor,
                        Unidade = r.Unidade,
                        Conector = r.Conector
                    }).ToList()
                }
                : new CondicaoPeca();

            // Uses the same category test as the family list. Each check is wrapped, so an element
            // that throws is left out, and the names are sorted for the combo.
            var tagsDisponiveis = _familias
                .Where(f => f.PrimeiroSimboloId != null)
                .Where(f =>
                {
                    try
                    {
                        if (_doc.GetElement(f.PrimeiroSimboloId) is not FamilySymbol fs) return false;
                        return (fs.Category?.Id is ElementId catId ? ElementIdCompat.ValorId(catId) : 0) == (long)CATEGORIA_FILTRO;
                    }
                    catch { return false; }
                })
                .Select(f => f.Nome)
                .OrderBy(n => n)
                .ToList();

            // A borderless, transparent, fixed-size window. The visible frame is the rounded card
            // inside it, and the card's margin leaves transparent room for its shadow.
            var win = new Window
            {
                Title = editando ? "Editar Condicao" : "Criar Condicao",
                Width = 744,
                Height = 684,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = Brushes.Transparent,
                AllowsTransparency = true,
                WindowStyle = WindowStyle.None,
                FontFamily = new FontFamily("Segoe UI")
            };

            // Theme colours are read from hex strings once per dialog, so the brushes stay as they
            // were when the dialog opened.
            var brBg = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.FundoJanelaHex);
            var brCard = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.FundoCardHex);
            var brText = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.TextoTituloHex);
            var brTexto = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.TextoCorpoHex);
            var brDica = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.TextoDicaHex);
            var brBorder = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.BordaHex);
            var brInput = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.InputFundoHex);
            var brBlue = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.BotaoPrimarioHex);
            var brAccent = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.AccentSecundarioHex);

            // The window has no system frame, so WindowChrome makes its top 42 pixels act as the
            // caption for dragging. If setting it fails, the error is swallowed and the dialog
            // still opens.
            try
            {
                var chrome = new System.Windows.Shell.WindowChrome
                {
                    CaptionHeight = 42,
                    ResizeBorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(0),
                    GlassFrameThickness = new Thickness(0),
                    UseAeroCaptionButtons = false
                };
                System.Windows.Shell.WindowChrome.SetWindowChrome(win, chrome);
            }
            catch { }

            // Aplica resources (RTextBox + RComboBox) no Window via merged dictionary
            try
            {
                // Parsing happens inside the try. A parse error loses only these styles, and
                // nothing is merged into the window.
                using (var stringReader = new System.IO.StringReader(ArtemisStyles.AplicarTema(ResourcesXmlBlock)))
                using (var xmlReader = System.Xml.XmlReader.Create(stringReader))
                {
                    var resDict = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(xmlReader);
                    win.Resources.MergedDictionaries.Add(resDict);
                }
            }
            catch { }

            // The indexer also searches merged dictionaries. When the merge failed, both lookups
            // give null and the inputs keep the plain properties set in their initializers.
            var styleTB = win.Resources["RTextBox"] as Style;
            var styleCB = win.Resources["RComboBox"] as Style;
            // ═════════════════════════════════════════════
            // SHELL (header + body + footer)
            // ═════════════════════════════════════════════
            const double CARD_MARGIN = 12;
            // Card corner radius. The close button's top-right corner uses the same value of 12.
            const double CARD_RADIUS = 12;
            // Eight rows, all auto-sized except the rules row, which takes whatever height of the
            // fixed-size window is left.
            var shell = new Grid();
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // divisão
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // nome / tag / tipo
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // cabeçalho das regras
            shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // rules
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // hint
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // preview
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // footer

            var win_card = new Border
            {
                CornerRadius = new CornerRadius(CARD_RADIUS),
                Background = brCard,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 22,
                    ShadowDepth = 0,
                    Opacity = 0.28,
                    Color = System.Windows.Media.Colors.Black
                },
                SnapsToDevicePixels = true,
                Margin = new Thickness(CARD_MARGIN), // espaço para a sombra não ser cortada
                Child = shell
            };

            win.Content = win_card;

            var brDividerSoft = brBorder;
            var brDim = brDica;

            // HEADER (ícone + título | minimizar + fechar)
            var headerRow = new Grid();
            // The title block stretches in the first column, and the window buttons sit in the
            // auto-sized second column, aligned to the top right.
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var header = new Grid { Margin = new Thickness(24, 20, 0, 16) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // caixa de ícone à esquerda (filtro)
            var iconBox = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(10),
                Background = brInput,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            iconBox.Child = new TextBlock
            {
                Text = "\uE71C", // Filter
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 18,
                Foreground = brBlue,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(iconBox, 0);
            header.Children.Add(iconBox);

            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock
            {
                Text = editando ? "Editar Condicao" : "Criar Condicao",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = brText
            });
            titleStack.Children.Add(new TextBlock
            {
                Text = "Defina regras para aplicar uma tag automaticamente.",
                FontSize = 12,
                Foreground = brDim,
                Margin = new Thickness(0, 4, 0, 0)
            });
            Grid.SetColumn(titleStack, 1);
            header.Children.Add(titleStack);

            Grid.SetColumn(header, 0);
            headerRow.Children.Add(header);

            // minimizar + fechar no canto superior direito
            var closeButton = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            // Builds a caption button with its own template, which replaces the one the merged
            // keyless Button style would give it. The template's trigger swaps the Border
            // background through the name Bd. The glyph colour is swapped in the mouse handlers
            // because the trigger does not reach the content.
            Button MakeWinBtn(string glyph, System.Windows.Media.SolidColorBrush hoverBg,
                              System.Windows.Media.SolidColorBrush hoverFg, CornerRadius cr)
            {
                var b = new Button
                {
                    Width = 44, Height = 36,
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch
                };
                // Without this, clicks inside the 42-pixel caption strip would go to the chrome
                // for dragging instead of reaching the button.
                System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(b, true);
                var tpl = new ControlTemplate(typeof(Button));
                var bd = new FrameworkElementFactory(typeof(Border), "Bd");
                bd.SetValue(Border.CornerRadiusProperty, cr);
                bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                var cpr = new FrameworkElementFactory(typeof(ContentPresenter));
                cpr.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                cpr.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                bd.AppendChild(cpr);
                tpl.VisualTree = bd;
                var trig = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                trig.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "Bd"));
                tpl.Triggers.Add(trig);
                b.Template = tpl;
                var t = new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 10,
                    Foreground = brDim,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                b.Content = t;
                b.MouseEnter += (s, e) => t.Foreground = hoverFg;
                b.MouseLeave += (s, e) => t.Foreground = brDim;
                return b;
            }

            // O botão mais à direita recebe arredondamento no canto superior direito
            // para acompanhar o CornerRadius=12 do card.
            var btnMin = MakeWinBtn("\uE921", brInput, brText, new CornerRadius(0));
            var btnClose = MakeWinBtn("\uE8BB",
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 17, 35)),
                System.Windows.Media.Brushes.White,
                new CornerRadius(0, 12, 0, 0));
            // Minimise only changes the window state. Close sets DialogResult to false, so
            // ShowDialog returns false and the method returns null.
            btnMin.Click += (s, e) => win.WindowState = WindowState.Minimized;
            btnClose.Click += (s, e) => { win.DialogResult = false; win.Close(); };
            closeButton.Children.Add(btnMin);
            closeButton.Children.Add(btnClose);
            Grid.SetColumn(closeButton, 1);
            headerRow.Children.Add(closeButton);

            Grid.SetRow(headerRow, 0);
            shell.Children.Add(headerRow);

            // Divisão
            var divider1 = new Border { Height = 1, Background = brDividerSoft };
            Grid.SetRow(divider1, 1);
            shell.Children.Add(divider1);

            // ── Linha dos labels (Nome / Tag / Tipo) ──
            var summaryGrid = new Grid { Margin = new Thickness(24, 16, 24, 12) };
            // Two equal columns split by a 16-pixel gap: the name on the left, and the tag and
            // type stacked on the right.
            summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Nome da condição
            var nomePanel = new StackPanel();
            nomePanel.Children.Add(new TextBlock
            {
                Text = "Nome da condicao",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = brText,
                Margin = new Thickness(0, 0, 0, 6)
            });

            // Starts with the copied name. The value is trimmed on save, and an empty result
            // blocks the save.
            var txtNome = new TextBox
            {
                FontSize = 12,
                Padding = new Thickness(12, 0, 12, 0),
                Text = cond.Nome,
                BorderBrush = brBorder,
                BorderThickness = new Thickness(1),
                Height = 36,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            if (styleTB != null) txtNome.Style = styleTB;
            nomePanel.Children.Add(txtNome);

            Grid.SetColumn(nomePanel, 0);
            summaryGrid.Children.Add(nomePanel);

            // Tag a aplicar + Tipo a aplicar (em uma coluna integrada)
            var tipoTagStack = new StackPanel();

            tipoTagStack.Children.Add(new TextBlock
            {
                Text = "Tag a ser aplicada",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = brText,
                Margin = new Thickness(0, 0, 0, 6)
            });

            var cmbTag = new ComboBox { FontSize = 12, Height = 36 };
            if (styleCB != null) cmbTag.Style = styleCB;
            // Pre-selects the condition's tag by exact name. A tag family no longer in the
            // document leaves the combo empty, and the save check then asks for a tag.
            foreach (var t in tagsDisponiveis) cmbTag.Items.Add(t);
            int idxTag = tagsDisponiveis.IndexOf(cond.TagFamiliaNome);
            if (idxTag >= 0) cmbTag.SelectedIndex = idxTag;
            tipoTagStack.Children.Add(cmbTag);

            // Segunda linha: Tipo
            tipoTagStack.Children.Add(new TextBlock
            {
                Text = "Tipo a ser aplicado",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = brText,
                Margin = new Thickness(0, 10, 0, 6)
            });

            var cmbTagTipo = new ComboBox { FontSize = 12, Height = 36 };
            if (styleCB != null) cmbTagTipo.Style = styleCB;
            tipoTagStack.Children.Add(cmbTagTipo);

            // popular tipos disponíveis da tag selecionada
            Action<string> popularTipos = (tipoInicial) =>
            {
                // Always puts "-- Qualquer --" at index 0, then adds every type of the family
                // whose Family.Name equals the chosen tag name, searched across the whole
                // document. Lookup errors are swallowed, leaving only the first entry.
                cmbTagTipo.Items.Clear();
                cmbTagTipo.Items.Add("-- Qualquer --");
                string famNome = cmbTag.SelectedItem?.ToString() ?? "";
                if (!string.IsNullOrEmpty(famNome))
                {
                    try
                    {
                        var fam = new FilteredElementCollector(_doc)
                            .OfClass(typeof(Family)).Cast<Family>()
                            .FirstOrDefault(f => f.Name == famNome);
                        if (fam != null)
                            foreach (var sid in fam.GetFamilySymbolIds())
                                if (_doc.GetElement(sid) is FamilySymbol s)
                                    cmbTagTipo.Items.Add(s.Name);
                    }
                    catch { }
                }
                // Selects tipoInicial by exact ordinal match, otherwise index 0. With types A and
                // X and tipoInicial "X", the items are "-- Qualquer --", A, X, and index 2 is
                // chosen.
                int idx = -1;
                if (!string.IsNullOrEmpty(tipoInicial))
                {
                    for (int i = 0; i < cmbTagTipo.Items.Count; i++)
                    {
                        if (string.Equals(cmbTagTipo.Items[i]?.ToString(), tipoInicial, StringComparison.Ordinal))
                        { idx = i; break; }
                    }
                }
                cmbTagTipo.SelectedIndex = idx >= 0 ? idx : 0;
            };
            // The copied type is restored once. After that, every change of tag refills the list
            // with an empty initial type, so the type falls back to "-- Qualquer --".
            popularTipos(cond.TagTipoNome);
            cmbTag.SelectionChanged += (s, e) => popularTipos("");

            Grid.SetColumn(tipoTagStack, 2);
            summaryGrid.Children.Add(tipoTagStack);

            Grid.SetRow(summaryGrid, 2);
            shell.Children.Add(summaryGrid);

            // ── Cabeçalho das regras + botão adicionar ──
            var rulesHeader = new Grid { Margin = new Thickness(24, 4, 24, 8) };
            rulesHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rulesHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var rulesTitleStack = new StackPanel();
            rulesTitleStack.Children.Add(new TextBlock
            {
                Text = "Regras",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = brText
            });
            rulesTitleStack.Children.Add(new TextBlock
            {
                Text = "Condicoes que devem ser atendidas para aplicar esta tag.",
                FontSize = 11,
                Foreground = brDim,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(rulesTitleStack, 0);
            rulesHeader.Children.Add(rulesTitleStack);

            // ── Botão "+ Adicionar regra" (pill outline azul) ──
            var btnAdd = new Button
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var btnAddInner = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(6),
                BorderBrush = brBlue,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 6, 12, 6),
                Background = Brushes.Transparent
            };
            var btnAddStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            btnAddStack.Children.Add(new TextBlock
            {
                Text = "+",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = brBlue,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            });
            btnAddStack.Children.Add(new TextBlock
            {
                Text = "Adicionar regra",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = brBlue,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            btnAddInner.Child = btnAddStack;
            btnAdd.Content = btnAddInner;
            // With the merged Button style in place the button has no chrome of its own, so the
            // hover effect is drawn by changing the inner Border's background.
            btnAdd.MouseEnter += (s, e) => btnAddInner.Background = brInput;
            btnAdd.MouseLeave += (s, e) => btnAddInner.Background = Brushes.Transparent;
            Grid.SetColumn(btnAdd, 1);
            rulesHeader.Children.Add(btnAdd);

            Grid.SetRow(rulesHeader, 3);
            shell.Children.Add(rulesHeader);

            // ── Painel com scroll contendo os itens de regra ──
            var stackRegras = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
            // Rules start scrolling beyond 240 pixels, which keeps the hint, preview and footer
            // visible in the fixed-size window.
            var scrollRegras = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 240,
                Content = stackRegras,
                Margin = new Thickness(24, 0, 24, 0)
            };
            Grid.SetRow(scrollRegras, 4);
            shell.Children.Add(scrollRegras);

            // ── Dica sobre conectores ──
            var hintPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(24, 8, 24, 8)
            };
            hintPanel.Children.Add(new TextBlock
            {
                Text = "\uE946",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                Foreground = brBlue,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            });
            hintPanel.Children.Add(new TextBlock
            {
                Text = "Clique no conector E / OU entre as regras para alternar o operador logico.",
                FontSize = 11,
                Foreground = brDim,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            Grid.SetRow(hintPanel, 5);
            shell.Children.Add(hintPanel);

            // ── Preview da lógica ──
            var lblLogica = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 22 };

            // Holds lblLogica, which atualizar rewrites on every rule change.
            var previewCard = new Border
            {
                Margin = new Thickness(24, 0, 24, 16),
                Padding = new Thickness(16, 12, 16, 12),
                Background = brInput,
                CornerRadius = new CornerRadius(8),
                BorderBrush = brBorder,
                BorderThickness = new Thickness(1)
            };
            var previewStack = new StackPanel();
            previewStack.Children.Add(new TextBlock
            {
                Text = "Preview da logica",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = brText,
                Margin = new Thickness(0, 0, 0, 2)
            });
            previewStack.Children.Add(new TextBlock
            {
                Text = "Sera aplicada quando:",
                FontSize = 10,
                Foreground = brDim,
                Margin = new Thickness(0, 0, 0, 6)
            });
            previewStack.Children.Add(lblLogica);
            previewCard.Child = previewStack;
            Grid.SetRow(previewCard, 6);
            shell.Children.Add(previewCard);

            // ── Footer: Cancelar + Salvar ──
            var footerGrid = new Grid();
            footerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            footerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Divider acima do footer
            var footerDivider = new System.Windows.Controls.Border
            {
                Height = 1,
                Background = brBorder
            };
            Grid.SetRow(footerDivider, 0);
            footerGrid.Children.Add(footerDivider);

            // Right-aligned pair: Cancelar first, then the primary Salvar condicao.
            var footerPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(24, 12, 24, 18)
            };

            // Pill "Cancelar" (esquerda do par, borda sutil, texto escuro)
            var brCancelHover = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.IsEscuro ? "#2A3458" : "#EEF2F8");
            var btnCancel = new Button
            {
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var btnCancelInner = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(6),
                BorderBrush = brBorder,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(20, 9, 20, 9),
                Background = Brushes.Transparent
            };
            btnCancelInner.Child = new TextBlock
            {
                Text = "Cancelar",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = brText
            };
            btnCancel.Content = btnCancelInner;
            btnCancel.MouseEnter += (s, e) => btnCancelInner.Background = brCancelHover;
            btnCancel.MouseLeave += (s, e) => btnCancelInner.Background = Brushes.Transparent;

            // Pill primário "Salvar condicao" (direita do par, azul sólido, hover azul mais escuro)
            var brBlueHover = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.IsEscuro ? "#0E4D99" : "#163E80");
            var btnSave = new Button
            {
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var btnSaveInner = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(6),
                Background = brBlue,
                Padding = new Thickness(20, 9, 20, 9)
            };
            btnSaveInner.Child = new TextBlock
            {
                Text = "Salvar condicao",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            };
            btnSave.Content = btnSaveInner;
            btnSave.MouseEnter += (s, e) => btnSaveInner.Background = brBlueHover;
            btnSave.MouseLeave += (s, e) => btnSaveInner.Background = brBlue;

            footerPanel.Children.Add(btnCancel);
            footerPanel.Children.Add(btnSave);
            Grid.SetRow(footerPanel, 1);
            footerGrid.Children.Add(footerPanel);
            Grid.SetRow(footerGrid, 7);
            shell.Children.Add(footerGrid);

            // Parameters offered in the rule combos; the storage type decides between numeric and
            // text operators. The three fixed entries come first and are always String. The rest
            // come from the parameters of at most 30 plumbing fixture instances, keeping the first
            // storage type seen for each name. A real parameter with one of the fixed names is not
            // added again. Errors are swallowed, leaving whatever was gathered.
            var paramMap = new Dictionary<string, StorageType>();
            paramMap["Nome da familia"] = StorageType.String;
            paramMap["Tipo da familia"] = StorageType.String;
            paramMap["Sistema"]         = StorageType.String;
            try
            {
                // The collector is turned into a full list before Take picks the first 30
                // elements.
                foreach (var el in new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                    .WhereElementIsNotElementType()
                    .ToList()
                    .Take(30))
                    foreach (Parameter p in el.Parameters)
                        if (p?.Definition != null)
                        {
                            var pNome = p.Definition.Name;
                            if (!string.IsNullOrWhiteSpace(pNome) && !paramMap.ContainsKey(pNome))
                                paramMap[pNome] = p.StorageType;
                        }
            }
            catch { }

            // The three fixed entries get one-character control-code sort keys, which puts them
            // ahead of the collected names. Every other name sorts by itself.
            var parametros = paramMap.Keys
                .OrderBy(n => n == "Nome da familia" ? "\0" :
                               n == "Tipo da familia" ? "\x01" :
                               n == "Sistema"         ? "\x02" : n)
                .ToArray();

            // Operator sets for text and numeric parameters. Only "e igual a" is in both, so that
            // operator survives a switch between parameter kinds. "e igual a" and "diferente de"
            // are the operators that replace the value box with a combo of existing values.
            string[] opsTexto = { "contem", "nao contem", "e igual a", "diferente de" };
            string[] opsNumero = { "e igual a", "maior que", "menor que", "maior ou igual", "menor ou igual" };

            var brGreen = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 82));
            var brConnLine = brBorder;
            // One entry per rule row, in display order. Item7 is the connector column, which is
            // hidden for whichever row is first. The connector is a one-element array, so the
            // badge handler and the stored tuple share the same changeable value.
            var regraWidgets = new List<(ComboBox cP, ComboBox cO, TextBox tV, ComboBox cV, ComboBox cU, string[] conector, Grid connGrid)>();

            Action atualizar = null;
            atualizar = () =>
            {
                // Rebuilds the logic preview from the rows in order. The first row's connector is
                // skipped, and each later one is printed in bold, green for OU. Rows
                // Sistema/contem/AF and, joined by OU, a numeric P/maior que/50 with unit mm
                // render as: Sistema contem "AF" OU P maior que "50 mm".
                lblLogica.Inlines.Clear();
                bool primeiro = true;
                foreach (var w in regraWidgets)
                {
                    if (!primeiro)
                    {
                        var conn = w.conector[0];
                        var ehOu = conn == "OU";
                        lblLogica.Inlines.Add(new System.Windows.Documents.Run(" " + conn + " ")
                        {
                            FontWeight = System.Windows.FontWeights.Bold,
                            Foreground = ehOu ? brGreen : brBlue
                        });
                    }
                    var param = w.cP.SelectedItem?.ToString() ?? "";
                    var op = w.cO.SelectedItem?.ToString() ?? "";
                    // The value comes from whichever of the combo and the text box is visible,
                    // which matches what the save handler stores.
                    string valor = w.cV.Visibility == Visibility.Visible
                        ? (w.cV.SelectedItem?.ToString() ?? "")
                        : w.tV.Text;
                    // Unit text is added inside the quotes only when the unit combo is shown,
                    // which is for numeric parameters.
                    var unidade = w.cU.Visibility == Visibility.Visible
                        ? " " + w.cU.SelectedItem?.ToString() : "";
                    lblLogica.Inlines.Add(new System.Windows.Documents.Run(param + " ") { Foreground = brTexto });
                    lblLogica.Inlines.Add(new System.Windows.Documents.Run(op + " ") { FontWeight = System.Windows.FontWeights.SemiBold, Foreground = brBlue });
                    lblLogica.Inlines.Add(new System.Windows.Documents.Run("\"" + valor + unidade + "\"") { FontWeight = System.Windows.FontWeights.Bold, Foreground = brBlue });
                    primeiro = false;
                }
                if (!regraWidgets.Any())
                    lblLogica.Inlines.Add(new System.Windows.Documents.Run("(sem regras)") { Foreground = brDica });
            };

            Action<RegraPeca> adicionarRegra = null;
            // Adds one rule row, filled from regra when given, otherwise blank with connector E.
            // Each row is a 48-pixel connector column beside a card holding the parameter,
            // operator, value, unit and delete controls.
            adicionarRegra = (regra) =>
            {
                bool primeiro = regraWidgets.Count == 0;
                // Boxed in an array so that the click handler and the tuple stored in regraWidgets
                // share one changeable value.
                var conector = new string[] { regra?.Conector ?? "E" };

                var itemWrap = new Grid { Margin = new Thickness(0, 0, 0, 2) };
                itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var connGrid = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = System.Windows.VerticalAlignment.Stretch };
                connGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                connGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                connGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                var lineTop = new Border { Width = 2, Background = brConnLine, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                Grid.SetRow(lineTop, 0);
                connGrid.Children.Add(lineTop);
                // The badge colour follows the connector: green for OU, the accent colour for E.
                bool connEhOu = conector[0] == "OU";
                var badgeBorder = new Border
                {
                    CornerRadius = new CornerRadius(11),
                    Background = connEhOu ? brGreen : brAccent,
                    Padding = new Thickness(12, 4, 12, 4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                var badgeTxt = new TextBlock
                {
                    Text = conector[0],
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                badgeBorder.Child = badgeTxt;
                Grid.SetRow(badgeBorder, 1);
                connGrid.Children.Add(badgeBorder);
                var lineBottom = new Border { Width = 2, Background = brConnLine, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                Grid.SetRow(lineBottom, 2);
                connGrid.Children.Add(lineBottom);

                // A click flips between E and OU, recolours the badge and redraws the preview. The
                // save handler reads the value from the shared array.
                badgeBorder.MouseLeftButtonUp += (s, e) =>
                {
                    conector[0] = conector[0] == "OU" ? "E" : "OU";
                    bool isOu = conector[0] == "OU";
                    badgeBorder.Background = isOu ? brGreen : brAccent;
                    badgeTxt.Text = conector[0];
                    atualizar?.Invoke();
                };

                // The first row has no earlier rule to join, so its connector is hidden. Hidden,
                // unlike Collapsed, still reserves the element's space.
                if (primeiro)
                    connGrid.Visibility = Visibility.Hidden;

                Grid.SetColumn(connGrid, 0);
                itemWrap.Children.Add(connGrid);

                // Columns are parameter (star), operator (130), value (star), unit (60) and delete
                // (30), with 10-pixel gaps between them. The value text box and value combo share
                // column 4, and only one of them is visible.
                var grid = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Center };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

                // Starts on the first parameter, then switches to the saved one if it is still
                // offered. A saved parameter missing from the sample keeps index 0.
                var cP = new ComboBox { FontSize = 12, Height = 34 }; if (styleCB != null) { cP.Style = styleCB; cP.Height = 34; }
                foreach (var p in parametros) cP.Items.Add(p);
                cP.SelectedIndex = 0;
                if (regra?.Parametro != null)
                    for (int pi = 0; pi < parametros.Length; pi++)
                        if (parametros[pi] == regra.Parametro) { cP.SelectedIndex = pi; break; }
                Grid.SetColumn(cP, 0); grid.Children.Add(cP);

                var cO = new ComboBox { FontSize = 12, Height = 34 }; if (styleCB != null) { cO.Style = styleCB; cO.Height = 34; }
                Grid.SetColumn(cO, 2); grid.Children.Add(cO);

                var tV = new TextBox { FontSize = 12, Height = 34, Padding = new Thickness(12, 0, 12, 0), Text = regra?.Valor ?? "", VerticalContentAlignment = System.Windows.VerticalAlignment.Center, BorderBrush = brBorder, BorderThickness = new Thickness(1) };
                if (styleTB != null) { tV.Style = styleTB; tV.Height = 34; }
                Grid.SetColumn(tV, 4); grid.Children.Add(tV);

                var cV = new ComboBox { FontSize = 12, Height = 34, Visibility = Visibility.Collapsed }; if (styleCB != null) { cV.Style = styleCB; cV.Height = 34; }
                Grid.SetColumn(cV, 4); grid.Children.Add(cV);

                // Units are mm, cm and m, defaulting to mm. The saved unit is restored by exact
                // text, and the combo only shows for numeric parameters.
                var cU = new ComboBox { FontSize = 12, Height = 34, Visibility = Visibility.Collapsed }; if (styleCB != null) { cU.Style = styleCB; cU.Height = 34; }
                foreach (var u in new[] { "mm", "cm", "m" }) cU.Items.Add(u);
                cU.SelectedIndex = 0;
                if (!string.IsNullOrEmpty(regra?.Unidade))
                    for (int ui = 0; ui < cU.Items.Count; ui++)
                        if (cU.Items[ui].ToString() == regra.Unidade) { cU.SelectedIndex = ui; break; }
                Grid.SetColumn(cU, 6); grid.Children.Add(cU);

                // Botão de remover regra (lixeira vermelha, hover rosa)
                var btnDel = new Button
                {
                    Width = 32, Height = 32,
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                var btnDelBg = new System.Windows.Controls.Border
                {
                    CornerRadius = new CornerRadius(6),
                    Background = Brushes.Transparent
                };
                btnDelBg.Child = new TextBlock
                {
                    Text = "\uE74D",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 14,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(239, 68, 68)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                btnDel.Content = btnDelBg;
                btnDel.MouseEnter += (s, e) => btnDelBg.Background =
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 226, 226));
                btnDel.MouseLeave += (s, e) => btnDelBg.Background = Brushes.Transparent;
                Grid.SetColumn(btnDel, 8); grid.Children.Add(btnDel);

                // Card envolvendo a grade de inputs
                var card = new Border
                {
                    Background = brCard,
                    BorderBrush = brBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 0),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 8,
                        ShadowDepth = 1,
                        Opacity = 0.06,
                        Color = System.Windows.Media.Colors.Black
                    },
                    Child = grid
                };
                Grid.SetColumn(card, 1);
                itemWrap.Children.Add(card);
                stackRegras.Children.Add(itemWrap);

                // Chooses the value widget from the operator. For "e igual a" and "diferente de",
                // the combo is refilled from _ObterValoresParametro, keeping the current choice or
                // the typed text and otherwise taking the first value. For other operators the
                // text box is shown and takes over the combo's choice: switching from "e igual a"
                // with AF selected to "contem" leaves AF typed in.
                Action atuValores = () =>
                {
                    var param = cP.SelectedItem?.ToString() ?? "";
                    var op = cO.SelectedItem?.ToString() ?? "";
                    if (op == "e igual a" || op == "diferente de")
                    {
                        var selAtual = cV.SelectedItem?.ToString() ?? tV.Text;
                        cV.Items.Clear();
                        foreach (var v in _ObterValoresParametro(param))
                            cV.Items.Add(v);
                        if (!string.IsNullOrEmpty(selAtual))
                            for (int vi = 0; vi < cV.Items.Count; vi++)
                                if (cV.Items[vi].ToString() == selAtual) { cV.SelectedIndex = vi; break; }
                        // When the parameter has no sampled values, the combo stays without a
                        // selection and the rule's value is empty.
                        if (cV.SelectedIndex < 0 && cV.Items.Count > 0)
                            cV.SelectedIndex = 0;
                        tV.Visibility = Visibility.Collapsed;
                        cV.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        if (cV.Visibility == Visibility.Visible)
                            tV.Text = cV.SelectedItem?.ToString() ?? tV.Text;
                        tV.Visibility = Visibility.Visible;
                        cV.Visibility = Visibility.Collapsed;
                    }
                };

                // Refills the operator list for the current parameter: numeric when its stored
                // type is Double or Integer, text otherwise, including names not in paramMap. The
                // previous operator is kept if the new list has it, else the first is chosen. Then
                // the unit combo's visibility and the value widget are updated.
                Action atuOps = () =>
                {
                    var param = cP.SelectedItem?.ToString() ?? "";
                    bool number = false;
                    StorageType stAtuOps;
                    if (paramMap.TryGetValue(param, out stAtuOps))
                        number = stAtuOps == StorageType.Double || stAtuOps == StorageType.Integer;
                    var ops = number ? opsNumero : opsTexto;
                    var selAtual = cO.SelectedItem?.ToString();
                    cO.Items.Clear();
                    foreach (var o in ops) cO.Items.Add(o);
                    if (selAtual != null)
                        for (int oi = 0; oi < cO.Items.Count; oi++)
                            if (cO.Items[oi].ToString() == selAtual) { cO.SelectedIndex = oi; break; }
                    if (cO.SelectedIndex < 0 && cO.Items.Count > 0)
                        cO.SelectedIndex = 0;
                    cU.Visibility = number ? Visibility.Visible : Visibility.Collapsed;
                    atuValores();
                };

                // Restores in this order: atuOps fills the operators and selects the first, the
                // saved operator is selected, atuValores runs again so the value widget matches
                // it, and the saved value is picked in the combo if shown. The change handlers are
                // attached only afterwards, so this restore does not trigger them.
                atuOps();
                if (regra?.Operador != null)
                    for (int ri = 0; ri < cO.Items.Count; ri++)
                        if (cO.Items[ri].ToString() == regra.Operador) { cO.SelectedIndex = ri; break; }
                atuValores();
                if (regra?.Valor != null && cV.Visibility == Visibility.Visible)
                    for (int rv = 0; rv < cV.Items.Count; rv++)
                        if (cV.Items[rv].ToString() == regra.Valor) { cV.SelectedIndex = rv; break; }

                // From here on, any change redraws the preview. Parameter changes also rebuild the
                // operators, and operator changes rebuild the value widget.
                cP.SelectionChanged += (s, e) => { atuOps(); atualizar?.Invoke(); };
                cO.SelectionChanged += (s, e) => { atuValores(); atualizar?.Invoke(); };
                tV.TextChanged += (s, e) => atualizar?.Invoke();
                cV.SelectionChanged += (s, e) => atualizar?.Invoke();
                cU.SelectionChanged += (s, e) => atualizar?.Invoke();

                var tuple = (cP, cO, tV, cV, cU, conector, connGrid);
                regraWidgets.Add(tuple);
                // Removing a row drops it from both the list and the panel, and whichever row is
                // now first gets its connector hidden. With no rows left, the preview shows "(sem
                // regras)".
                btnDel.Click += (s, e) =>
                {
                    regraWidgets.Remove(tuple);
                    stackRegras.Children.Remove(itemWrap);
                    if (regraWidgets.Count > 0)
                        regraWidgets[0].Item7.Visibility = Visibility.Hidden;
                    atualizar?.Invoke();
                };

                atualizar?.Invoke();
            };

            // Saved rules are restored in order. A new or rule-less condition opens with one blank
            // row.
            if (cond.Regras.Count > 0)
                foreach (var regra in cond.Regras) adicionarRegra(regra);
            else
                adicionarRegra(null);

            btnAdd.Click += (s, e) => adicionarRegra(null);
            atualizar();

            // Copies the dialog state into the copied condition, then validates. The copy is
            // changed even when validation stops the save, but the caller receives it only when
            // the dialog ends with DialogResult true.
            btnSave.Click += (s, e) =>
            {
                cond.Nome = txtNome.Text.Trim();
                cond.TagFamiliaNome = cmbTag.SelectedItem?.ToString() ?? "";
                string tipoSel = cmbTagTipo.SelectedItem?.ToString() ?? "";
                // The "-- Qualquer --" entry is stored as an empty type name.
                cond.TagTipoNome = tipoSel == "-- Qualquer --" ? "" : tipoSel;

                // The condition-level operator is written as "E" on every save; the per-rule
                // choice is kept in each rule's Conector.
                cond.OperadorLogico = "E";

                // Rules are read from the rows in display order. Value and unit come from the
                // visible widgets, so a hidden unit combo saves an empty unit, and a hidden value
                // combo means the typed text is saved.
                cond.Regras = regraWidgets.Select(w => new RegraPeca
                {
                    Parametro = w.cP.SelectedItem?.ToString() ?? "",
                    Operador = w.cO.SelectedItem?.ToString() ?? "",
                    Valor = w.cV.Visibility == Visibility.Visible
                        ? (w.cV.SelectedItem?.ToString() ?? "")
                        : w.tV.Text,
                    Unidade = w.cU.Visibility == Visibility.Visible
                        ? (w.cU.SelectedItem?.ToString() ?? "")
                        : "",
                    Conector = w.conector[0]
                }).ToList();

                // Only the name and the tag are required. Rules may be empty or hold empty values.
                if (string.IsNullOrWhiteSpace(cond.Nome))
                {
                    MessageBox.Show("Informe o nome da condicao.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (string.IsNullOrEmpty(cond.TagFamiliaNome))
                {
                    MessageBox.Show("Selecione a tag a ser aplicada.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                win.DialogResult = true;
                win.Close();
            };

            btnCancel.Click += (s, e) => { win.DialogResult = false; win.Close(); };

            // Blocks until the dialog closes. Only a successful save returns the copy; any other
            // close returns null.
            return win.ShowDialog() == true ? cond : null;
        }

        /// <summary>
        /// Collects the distinct non-empty values of one rule parameter across up to 500 plumbing
        /// fixture instances, for the equality value combo. Nome da familia and Tipo da familia
        /// read the instance's family and type names. Sistema reads string parameters with that
        /// name. Any other name reads the matching parameter by its storage type. An exception
        /// stops the scan, and the values found so far are returned.
        /// </summary>
        private List<string> _ObterValoresParametro(string nomeParametro)
        {
            // A case-insensitive set, so "AF" and "af" collapse into whichever was seen first.
            var valores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var elementos = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                    .WhereElementIsNotElementType()
                    .ToList()
                    .Take(500);

                foreach (var el in elementos)
                {
                    if (nomeParametro == "Nome da familia")
                    {
                        var valFam = (el as FamilyInstance)?.Symbol?.Family?.Name ?? "";
                        if (!string.IsNullOrEmpty(valFam)) valores.Add(valFam);
                    }
                    else if (nomeParametro == "Tipo da familia")
                    {
                        var valTipo = (el as FamilyInstance)?.Symbol?.Name ?? "";
                        if (!string.IsNullOrEmpty(valTipo)) valores.Add(valTipo);
                    }
                    else if (nomeParametro == "Sistema")
                    {
                        foreach (Parameter p in el.Parameters)
                        {
                            if (p?.Definition?.Name == "Sistema" && p.StorageType == StorageType.String)
                            {
                                var v = p.AsString();
                                if (!string.IsNullOrEmpty(v)) valores.Add(v);
                            }
                        }
                    }
                    else
                    {
                        foreach (Parameter p in el.Parameters)
                        {
                            if (p?.Definition?.Name != nomeParametro) continue;
                            // Strings are taken as stored and integers as decimal text. Doubles go
                            // through AsValueString, which formats them with the document's units.
                            // Other storage types give null and are skipped.
                            var v = p.StorageType == StorageType.String ? p.AsString()
                                  : p.StorageType == StorageType.Integer ? p.AsInteger().ToString()
                                  : p.StorageType == StorageType.Double ? p.AsValueString() : null;
                            if (!string.IsNullOrEmpty(v)) valores.Add(v);
                        }
                    }
                }
            }
            catch { }
            // Returned sorted with the default culture-sensitive string ordering.
            return valores.OrderBy(v => v).ToList();
        }

        /// <summary>
        /// Redraws the preview column for _famSelecionada: placeholder or panel, labels, type combo
        /// and image, then opens the family's document if none is open. With no selection, only the
        /// placeholder and the info text change.
        /// </summary>
        private void _RefreshPreview()
        {
            bool selecionada = _famSelecionada != null;

            if (_lblPreviewVazio != null)
                _lblPreviewVazio.Visibility = selecionada ? Visibility.Collapsed : Visibility.Visible;
            if (_panelPreviewTag != null)
                _panelPreviewTag.Visibility = selecionada ? Visibility.Visible : Visibility.Collapsed;

            if (!selecionada)
            {
                if (_lblInfo != null) _lblInfo.Text = "Nenhuma família selecionada.";
                return;
            }

            if (_lblTagNome != null) _lblTagNome.Text = _famSelecionada.Nome;
            // The counts come from the FamiliaInfo's Tipos list gathered with the families, not
            // from the document.
            if (_lblTagTipo != null) _lblTagTipo.Text = $"Tipos disponiveis: {_famSelecionada.Tipos.Count}";
            if (_lblInfo != null) _lblInfo.Text = $"{_famSelecionada.Nome}\n{_famSelecionada.Tipos.Count} tipo(s) disponivel(is).";

            // Popula o combo de tipos sem persistir a seleção feita aqui
            if (_cmbPreviewTipo != null)
            {
                // Filling the combo fires _OnPreviewTipoChanged. The flag stops that call from
                // saving, but it still renders an image.
                _suppressTipoPersist = true;
                try
                {
                    _cmbPreviewTipo.Items.Clear();
                    _cmbPreviewTipo.Items.Add("-- Nenhum --");
                    foreach (var tipo in _famSelecionada.Tipos)
                        _cmbPreviewTipo.Items.Add(tipo);
                    // Index 0 is "-- Nenhum --", so the search starts at 1. It falls back to 0
                    // when _tipoSalvoCfg is empty or not among this family's types.
                    int idx = 0;
                    if (!string.IsNullOrEmpty(_tipoSalvoCfg))
                        for (int i = 1; i < _cmbPreviewTipo.Items.Count; i++)
                            if (_cmbPreviewTipo.Items[i]?.ToString() == _tipoSalvoCfg)
                            { idx = i; break; }
                    _cmbPreviewTipo.SelectedIndex = idx;
                }
                finally { _suppressTipoPersist = false; }
            }

            // Gera preview do primeiro tipo da familia
            if (_imgPreview != null)
            {
                // Cleared first, so a failed or empty generation leaves no image from the previous
                // family. This runs after the combo was filled, so the image left at the end is
                // the one for PrimeiroSimboloId even when the combo restored another type.
                _imgPreview.Source = null;
                try
                {
                    var img = GerarPreviewAction.Execute(_doc,
                        _famSelecionada, ref _familyDocAberto, ref _viewPreviewAberta,
                        _famSelecionada.PrimeiroSimboloId);
                    if (img != null)
                        _imgPreview.Source = img;
                }
                catch { }
            }

            // Abre o documento da familia se ainda nao estiver aberto
            if (selecionada && _famSelecionada.PrimeiroSimboloId != null)
            {
                // Runs only when no family document is open after the preview step. It opens the
                // selected family for editing and keeps its first non-template printable view.
                // Errors are swallowed.
                try
                {
                    var symbol = _doc.GetElement(_famSelecionada.PrimeiroSimboloId) as FamilySymbol;
                    if (symbol != null && _familyDocAberto == null)
                    {
                        _familyDocAberto = _doc.EditFamily(symbol.Family);
                        if (_familyDocAberto != null)
                        {
                            _viewPreviewAberta = new FilteredElementCollector(_familyDocAberto)
                                .OfClass(typeof(View)).Cast<View>()
                                .FirstOrDefault(v => !v.IsTemplate && v.CanBePrinted);
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Handles type combo changes. It saves the choice unless the combo is being filled by
        /// _RefreshPreview, then renders the chosen type, or the family's first symbol for "--
        /// Nenhum --".
        /// </summary>
        private void _OnPreviewTipoChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_famSelecionada == null || _cmbPreviewTipo?.SelectedItem == null) return;
            string tipo = _cmbPreviewTipo.SelectedItem.ToString();

            // Persiste tipo escolhido (pra restaurar depois)
            if (!_suppressTipoPersist)
            {
                // "-- Nenhum --" is stored as empty, both in memory and in the seltipo_peca= line,
                // which is rewritten immediately.
                string tipoGravar = tipo == "-- Nenhum --" ? "" : tipo;
                _tipoSalvoCfg = tipoGravar;
                _SalvarTipoPadrao(tipoGravar);
            }

            if (_imgPreview == null) return;

            if (tipo == "-- Nenhum --")
            {
                try
                {
                    var img = GerarPreviewAction.Execute(_doc,
                        _famSelecionada, ref _familyDocAberto, ref _viewPreviewAberta,
                        _famSelecionada.PrimeiroSimboloId);
                    if (img != null) _imgPreview.Source = img;
                }
                catch { }
            }
            else
            {
                try
                {
                    // Finds the symbol by comparing each type's ALL_MODEL_TYPE_NAME value with the
                    // combo text, and renders the first match. If no type matches, the image is
                    // left unchanged.
                    var famSym = _doc.GetElement(_famSelecionada.PrimeiroSimboloId) as FamilySymbol;
                    if (famSym?.Family == null) return;
                    foreach (var sid in famSym.Family.GetFamilySymbolIds())
                    {
                        var s = _doc.GetElement(sid) as FamilySymbol;
                        if (s == null) continue;
                        var pTipo = s.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME);
                        if (pTipo?.AsString() != tipo) continue;
                        var img = GerarPreviewAction.Execute(_doc,
                            _famSelecionada, ref _familyDocAberto, ref _viewPreviewAberta, sid);
                        if (img != null) _imgPreview.Source = img;
                        break;
                    }
                }
                catch { }
            }
        }

        // ─────────────────────────────────────────────
        // BUSCA NA ARVORE
        // ─────────────────────────────────────────────
        /// <summary>Helper: procura um elemento pelo nome na árvore lógica.</summary>
        private static T _FindName<T>(DependencyObject parent, string name)
            where T : FrameworkElement
        {
            return _FindInTree<T>(parent, name);
        }

        /// <summary>
        /// Depth-first search of the logical tree that returns the first element of type T with the
        /// given Name, or null. Children that are not DependencyObjects, such as plain strings, are
        /// skipped. An element that does not match is still searched through its own children.
        /// </summary>
        private static T _FindInTree<T>(DependencyObject parent, string name)
            where T : FrameworkElement
        {
            if (parent == null) return null;
            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is T found && found.Name == name) return found;
                if (child is DependencyObject dep)
                {
                    var result = _FindInTree<T>(dep, name);
                    if (result != null) return result;
                }
            }
            return null;
        }

        // ─────────────────────────────────────────────
        // CONFIG (preferencias.cfg)
        // ─────────────────────────────────────────────
        public HashSet<string> GetMetodosSelecionados(string prefixo) => new HashSet<string>();

        private const string SKIP_KEYWORDS_CFG = "peca_skip_keywords=";
        private const string CONDICAO_CFG = "peca_condicao=";

        /// <summary>
        /// Rewrites preferencias.cfg keeping every line except the keyword and condition lines,
        /// then appends one keyword line and one line per condition in list order. Lines owned by
        /// other settings keep their relative order.
        /// </summary>
        public void SalvarMetodos()
        {
            // Salva skip keywords + condicoes no cfg unico
            string cfgPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");

            // Lê cfg existente, remove entradas antigas da Peca, escreve nova
            var linhas = new List<string>();
            if (System.IO.File.Exists(cfgPath))
            {
                foreach (var l in System.IO.File.ReadAllLines(cfgPath))
                {
                    // A prefix match, so only lines that start exactly with these keys are
                    // dropped. Every other setting in the shared file survives.
                    if (l.StartsWith(SKIP_KEYWORDS_CFG) ||
                        l.StartsWith(CONDICAO_CFG))
                        continue; // remove entradas antigas da Peca
                    linhas.Add(l);
                }
            }

            // Adiciona skip keywords
            string keywords = _txtSkipKeywords?.Text?.Trim() ?? SKIP_KEYWORDS_DEFAULT;
            // A missing keyword box saves the defaults. A present but empty box saves an empty
            // value, which later loads as empty rather than as the defaults.
            linhas.Add(SKIP_KEYWORDS_CFG + keywords);

            // Adiciona condicoes
            foreach (var c in _condicoes)
                linhas.Add(CONDICAO_CFG + c.Serializar());

            // Creates the Artemis folder on first save, since WriteAllLines does not create
            // directories. Each condition has to serialize to a single line, because loading reads
            // the file line by line.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cfgPath));
            System.IO.File.WriteAllLines(cfgPath, linhas);
        }

        /// <summary>
        /// Reloads keywords and conditions from the config file. Both are reset first, so a missing
        /// file leaves no saved keywords and an empty condition list.
        /// </summary>
        public void CarregarMetodos()
        {
            string cfgPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");

            _skipKeywordsSalvas = null;
            _condicoes = new List<CondicaoPeca>();

            if (!System.IO.File.Exists(cfgPath)) return;

            foreach (var l in System.IO.File.ReadAllLines(cfgPath))
            {
                if (l.StartsWith(SKIP_KEYWORDS_CFG))
                {
                    // If the key appears more than once, the last line wins.
                    _skipKeywordsSalvas = l.Substring(SKIP_KEYWORDS_CFG.Length);
                }
                else if (l.StartsWith(CONDICAO_CFG))
                {
                    // Conditions are added in file order. A line that Desserializar turns into
                    // null is skipped.
                    var cond = CondicaoPeca.Desserializar(l.Substring(CONDICAO_CFG.Length));
                    if (cond != null) _condicoes.Add(cond);
                }
            }
        }

        /// <summary>
        /// Null means there was no saved keyword line, so _Build shows the defaults.
        /// </summary>
        private string _skipKeywordsSalvas;

        // ── Disciplinas / tipos (preferencias.cfg unico) ──
        private static string _CfgPath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Artemis", "preferencias.cfg");

        /// <summary>
        /// Replaces only the seltipo_peca= line, appends it at the end, and writes the file at
        /// once. It runs on every persisted type choice and whenever one family replaces another in
        /// the list.
        /// </summary>
        private void _SalvarTipoPadrao(string nomeTipo)
        {
            string cfgPath = _CfgPath;
            var linhas = new List<string>();
            if (System.IO.File.Exists(cfgPath))
                foreach (var l in System.IO.File.ReadAllLines(cfgPath))
                    if (!l.StartsWith("seltipo_peca="))
                        linhas.Add(l);
            linhas.Add("seltipo_peca=" + nomeTipo);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cfgPath));
            System.IO.File.WriteAllLines(cfgPath, linhas);
        }

        /// <summary>
        /// Replaces the selfam_peca= and seltipo_peca= lines. With no family selected, the family
        /// line is dropped, so the next load restores nothing. The type comes from the combo when
        /// it has a selection, with "-- Nenhum --" saved as empty, and otherwise from
        /// _tipoSalvoCfg; a null value is written as an empty string.
        /// </summary>
        public void SalvarDisciplinas()
        {
            // Single-cfg: skip keywords sao salvas por SalvarMetodos.
            // Aqui so garantimos que selfam_peca e seltipo_peca fiquem persistidas.
            string cfgPath = _CfgPath;
            var linhas = new List<string>();
            if (System.IO.File.Exists(cfgPath))
                foreach (var l in System.IO.File.ReadAllLines(cfgPath))
                    if (!l.StartsWith("selfam_peca=") && !l.StartsWith("seltipo_peca="))
                        linhas.Add(l);

            // familia selecionada
            if (_famSelecionada != null)
                linhas.Add("selfam_peca=" + _famSelecionada.Nome);

            // tipo atual do preview combo
            string tipoAtual = _tipoSalvoCfg;
            if (_cmbPreviewTipo?.SelectedItem != null)
            {
                string tipoStr = _cmbPreviewTipo.SelectedItem.ToString();
                tipoAtual = tipoStr == "-- Nenhum --" ? "" : tipoStr;
            }
            linhas.Add("seltipo_peca=" + tipoAtual);

            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cfgPath));
            System.IO.File.WriteAllLines(cfgPath, linhas);
        }

        /// <summary>
        /// Reads the saved family and type. The last occurrence of each key wins.
        /// </summary>
        public void CarregarDisciplinas()
        {
            string cfgPath = _CfgPath;
            // With no file, the method returns before resetting, so both fields keep their current
            // values.
            if (!System.IO.File.Exists(cfgPath)) return;
            _famSalvaCfg = null;
            _tipoSalvoCfg = null;
            foreach (var l in System.IO.File.ReadAllLines(cfgPath))
            {
                if (l.StartsWith("selfam_peca="))          _famSalvaCfg = l.Substring("selfam_peca=".Length);
                else if (l.StartsWith("seltipo_peca="))    _tipoSalvoCfg = l.Substring("seltipo_peca=".Length);
            }
        }

        /// <summary>
        /// Family name restored once by _AplicarFamiliaSalva, after the list has been filled.
        /// </summary>
        private string _famSalvaCfg;

        /// <summary>
        /// Selects the first list entry whose text equals the saved name exactly; no match leaves
        /// the list without a selection. Setting SelectedIndex fires the list's SelectionChanged
        /// handler, which loads the preview.
        /// </summary>
        private void _AplicarFamiliaSalva()
        {
            if (string.IsNullOrEmpty(_famSalvaCfg) || _lstFamilias == null) return;
            for (int i = 0; i < _lstFamilias.Items.Count; i++)
            {
                if (_lstFamilias.Items[i]?.ToString() == _famSalvaCfg)
                {
                    _lstFamilias.SelectedIndex = i;
                    break;
                }
            }
        }
    }
}
