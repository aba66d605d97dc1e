/*
 * Builds this tag page's whole WPF layout from an inline XAML string, then looks up the named
 * controls into fields and attaches their event handlers. The shared style resources are spliced
 * into the root Grid's resources before parsing, so every StaticResource in the markup can be
 * resolved at load time. The order of steps matters. The saved density value is loaded before the
 * slider gets its handler. The method cards are filled before the tab clicks are wired. The family
 * list is filled before its SelectionChanged handler is attached. The saved family and disciplines
 * are re-applied last. The handlers share page state with the family actions: `_famSelecionada`,
 * `_familias` (passed by ref so an action can replace it), `_tipoSalvoCfg` and the open family
 * document and view.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Markup;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.TagPeca;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;

namespace Artemis.FrontEnd.Familias.TagEquipMec
{
    /// <summary>
    /// Página de TAG de EQUIPAMENTOS MECÂNICOS
    /// </summary>
    public partial class TagEquipMecPage : ITagPage
    {
        // ─── BUILD ───────────────────────────────────────────
        private void _Build()
        {
            // Parses the markup from an in-memory string through XmlReader, after
            // `ArtemisStyles.AplicarTema` has processed the whole text.
            // `ArtemisStyles.ResourcesXaml` is concatenated into `Grid.Resources`, so styles such
            // as `BtnPillPrimary`, `BtnPillOutline` and `BtnAzul` are found when `XamlReader.Load`
            // resolves each StaticResource. The root has five columns: a fixed 300 list panel, an
            // 8 spacer, a star column, another 8 spacer and a second star column. The last two
            // panels therefore split the remaining width equally. The slider keeps a Track named
            // `PART_Track` inside its custom template because WPF's Slider locates that part by
            // name to drive the thumb.
            var reader = XmlReader.Create(new StringReader(ArtemisStyles.AplicarTema(@"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      Margin='10,8,10,6'>

    <Grid.Resources>
" + ArtemisStyles.ResourcesXaml + @"
    </Grid.Resources>

    <Grid.ColumnDefinitions>
        <ColumnDefinition Width='300'/>
        <ColumnDefinition Width='8'/>
        <ColumnDefinition Width='*'/>
        <ColumnDefinition Width='8'/>
        <ColumnDefinition Width='*'/>
    </Grid.ColumnDefinitions>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 0 — FAMILIAS DE ANOTACAO
    ═══════════════════════════════════════════════════ -->
    <Border Grid.Column='0' Background='White'
            BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='4'>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='36'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
            </Grid.RowDefinitions>

            <Border Grid.Row='0' Background='Transparent' Padding='10,0'>
                <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE1CB;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Famílias de Anotação'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>
            </Border>

            <ListBox Name='lstFamilias' Grid.Row='1' BorderThickness='0'
                     ScrollViewer.VerticalScrollBarVisibility='Auto'
                     ScrollViewer.HorizontalScrollBarVisibility='Disabled'/>

            <Border Grid.Row='2' Background='Transparent' Margin='0,10,0,0' Padding='8,8'>
                <Grid>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='Auto'/>
                        <RowDefinition Height='4'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>
                    <Button Grid.Row='0' Name='btnImportarFamilia'
                            Style='{StaticResource BtnPillPrimary}'
                            FontSize='12' Padding='10,10' HorizontalAlignment='Stretch'>
                        <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                            <TextBlock Text='&#x2B06;' FontSize='12' Margin='0,0,6,0' VerticalAlignment='Center'/>
                            <TextBlock Text='Importar Família' VerticalAlignment='Center'/>
                        </StackPanel>
                    </Button>
                    <Grid Grid.Row='2'>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='6'/>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='6'/>
                            <ColumnDefinition Width='*'/>
                        </Grid.ColumnDefinitions>
                        <Button Grid.Column='0' Name='btnCopiarFamilia'
                                Style='{StaticResource BtnPillOutline}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x2398;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Copiar' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                        <Button Grid.Column='2' Name='btnRenomearFamilia'
                                Style='{StaticResource BtnPillOutline}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x270E;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Renomear' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                        <Button Grid.Column='4' Name='btnExcluirFamilia'
                                Style='{StaticResource BtnPillOutline}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F5D1;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Excluir' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                    </Grid>
                </Grid>
            </Border>

            <!-- NIVEL DE POLUICAO VISUAL -->
            <Border Grid.Row='3' BorderBrush='#C0C8DC' BorderThickness='0,1,0,0'>
                <Border Padding='12,14'>
                    <Border.Background>
                        <LinearGradientBrush StartPoint='0,0' EndPoint='1,1'>
                            <GradientStop Color='#F7F3FF' Offset='0'/>
                            <GradientStop Color='#EDE8FA' Offset='1'/>
                        </LinearGradientBrush>
                    </Border.Background>
                    <StackPanel>
                        <!-- Header -->
                        <Grid Margin='0,0,0,10'>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='Auto'/>
                            </Grid.ColumnDefinitions>
                            <TextBlock Grid.Column='0'
                                       Text='Densidade de Tags'
                                       FontSize='11.5' FontWeight='SemiBold'
                                       Foreground='#3D2E6B'/>
                            <Border Grid.Column='1'
                                    Background='#5B3FA0' CornerRadius='10'
                                    Padding='8,2'>
                                <TextBlock Name='lblPoluicaoValor'
                                           Text='50%' FontSize='10.5'
                                           FontWeight='Bold' Foreground='White'
                                           HorizontalAlignment='Center'/>
                            </Border>
                        </Grid>

                        <!-- Slider com track customizado -->
                        <Slider Name='sliderPoluicao'
                                Minimum='0' Maximum='100'
                                Value='50' IsSnapToTickEnabled='True'
                                TickFrequency='5' SmallChange='5' LargeChange='10'
                                Height='22'>
                            <Slider.Resources>
                                <Style TargetType='Thumb'>
                                    <Setter Property='Width' Value='18'/>
                                    <Setter Property='Height' Value='18'/>
                                    <Setter Property='Template'>
                                        <Setter.Value>
                                            <ControlTemplate TargetType='Thumb'>
                                                <Grid>
                                                    <!-- Sombra -->
                                                    <Ellipse Width='18' Height='18'
                                                             Fill='#20000000' Margin='0,1,0,-1'/>
                                                    <!-- Circulo externo -->
                                                    <Ellipse Width='18' Height='18'
                                                             Fill='White'
                                                             Stroke='#5B3FA0'
                                                             StrokeThickness='2.5'/>
                                                    <!-- Ponto central -->
                                                    <Ellipse Width='6' Height='6'
                                                             Fill='#5B3FA0'
                                                             HorizontalAlignment='Center'
                                                             VerticalAlignment='Center'/>
                                                </Grid>
                                            </ControlTemplate>
                                        </Setter.Value>
                                    </Setter>
                                </Style>
                            </Slider.Resources>
                            <Slider.Template>
                                <ControlTemplate TargetType='Slider'>
                                    <Grid VerticalAlignment='Center'>
                                        <!-- Track background (gradiente) -->
                                        <Border Height='6' CornerRadius='3'
                                                VerticalAlignment='Center'>
                                            <Border.Background>
                                                <LinearGradientBrush StartPoint='0,0.5' EndPoint='1,0.5'>
                                                    <GradientStop Color='#4CAF50' Offset='0'/>
                                                    <GradientStop Color='#8BC34A' Offset='0.25'/>
                                                    <GradientStop Color='#FFC107' Offset='0.5'/>
                                                    <GradientStop Color='#FF9800' Offset='0.75'/>
                                                    <GradientStop Color='#E53935' Offset='1'/>
                                                </LinearGradientBrush>
                                            </Border.Background>
                                            <Border CornerRadius='3'
                                                    Background='#30FFFFFF'/>
                                        </Border>
                                        <!-- Track real (invisivel, para o slider funcionar) -->
                                        <Track x:Name='PART_Track'>
                                            <Track.Thumb>
                                                <Thumb/>
                                            </Track.Thumb>
                                        </Track>
                                    </Grid>
                                </ControlTemplate>
                            </Slider.Template>
                        </Slider>

                        <!-- Labels inferiores -->
                        <Grid Margin='2,6,2,0'>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='*'/>
                            </Grid.ColumnDefinitions>
                            <StackPanel Grid.Column='0' Orientation='Horizontal'
                                        HorizontalAlignment='Left'>
                                <Ellipse Width='6' Height='6' Fill='#4CAF50'
                                         VerticalAlignment='Center' Margin='0,0,4,0'/>
                                <TextBlock Text='Limpo' FontSize='9.5'
                                           Foreground='#558B2F'/>
                            </StackPanel>
                            <StackPanel Grid.Column='1' Orientation='Horizontal'
                                        HorizontalAlignment='Center'>
                                <Ellipse Width='6' Height='6' Fill='#FFC107'
                                         VerticalAlignment='Center' Margin='0,0,4,0'/>
                                <TextBlock Text='Equilibrado' FontSize='9.5'
                                           Foreground='#F57F17'/>
                            </StackPanel>
                            <StackPanel Grid.Column='2' Orientation='Horizontal'
                                        HorizontalAlignment='Right'>
                                <Ellipse Width='6' Height='6' Fill='#E53935'
                                         VerticalAlignment='Center' Margin='0,0,4,0'/>
                                <TextBlock Text='Detalhado' FontSize='9.5'
                                           Foreground='#C62828'/>
                            </StackPanel>
                        </Grid>
                    </StackPanel>
                </Border>
            </Border>

            <Border Grid.Row='4' Background='#EEF2FF'
                    BorderBrush='#C0C8DC' BorderThickness='0,1,0,0' Padding='8,8'>
                <TextBlock Name='lblInfo' Text='Nenhuma família selecionada.'
                           FontSize='11' Foreground='#666' TextWrapping='Wrap'/>
            </Border>
        </Grid>
    </Border>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 1 — PREVIEW + CRITERIOS + MAPEAMENTO
    ═══════════════════════════════════════════════════ -->
    <Grid Grid.Column='2'>
        <Grid.RowDefinitions>
            <RowDefinition Height='200'/>
            <RowDefinition Height='8'/>
            <RowDefinition Height='Auto' MinHeight='150' MaxHeight='260'/>
            <RowDefinition Height='8'/>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

        <!-- PREVIEW DA TAG -->
        <Border Grid.Row='0' Background='White'
                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid Margin='14,14,14,14'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='10'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE890;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Preview da Tag Selecionada'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>

                <Grid Grid.Row='2'>
                    <TextBlock Name='lblPreviewVazio'
                               Text='Selecione uma família para visualizar a tag.'
                               FontFamily='Segoe UI' FontSize='12' Foreground='#9CA3AF'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    <Border Name='panelPreviewTag' Visibility='Collapsed'
                            Background='Transparent'>
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='140'/>
                            </Grid.ColumnDefinitions>
                            <StackPanel Grid.Column='0' VerticalAlignment='Center' Margin='4,0,12,0'>
                                <TextBlock Name='lblTagNome' Text='Nome da Família'
                                           FontSize='13' FontWeight='Bold' Foreground='#1E3A6A'
                                           TextWrapping='Wrap' Margin='0,0,0,4'/>
                                <TextBlock Name='lblTagTipo' Text='Tipos disponiveis: --'
                                           FontSize='10' Foreground='#888' Margin='0,0,0,12'/>
                                <TextBlock Text='Visualizar tipo:' FontSize='10'
                                           Foreground='#666' Margin='0,0,0,4'/>
                                <ComboBox Name='cmbPreviewTipo' FontSize='11'
                                          Height='26' Margin='0,0,0,8'/>
                                <Button Name='btnEditarFamilia' Content='Editar Família'
                                        Style='{StaticResource BtnAzul}' FontSize='10'
                                        Padding='8,4' HorizontalAlignment='Left'/>
                            </StackPanel>
                            <Image Name='imgPreview' Grid.Column='1' Stretch='Uniform'
                                   HorizontalAlignment='Center' VerticalAlignment='Center'
                                   RenderOptions.BitmapScalingMode='HighQuality' Margin='4'/>
                        </Grid>
                    </Border>
                </Grid>
            </Grid>
        </Border>

        <!-- CRITERIOS (CONDICOES DE TAG) -->
        <Border Grid.Row='2' Background='White'
                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <Grid Grid.Row='0' Margin='14,14,14,10'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='Auto'/>
                    </Grid.ColumnDefinitions>
                    <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                        <TextBlock Text='&#xE115;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                                   Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                        <TextBlock Text='Condicoes de Tag'
                                   Foreground='#0F1B3D' FontWeight='SemiBold'
                                   FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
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
                    <StackPanel Name='stackCondicoes' Margin='14,8,14,8'/>
                </ScrollViewer>
            </Grid>
        </Border>

        <!-- MAPEAMENTO DE DISCIPLINAS -->
        <Border Grid.Row='4' Background='White'
                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid Margin='14,14,14,14'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='12'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='12'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE8AB;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Name='lblMapeamentoHeader' Text='Mapeamento de Disciplinas'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>

                <StackPanel Grid.Row='2'>
                    <TextBlock Text='Sistema de Organização' FontFamily='Segoe UI' FontSize='11'
                               Foreground='#6B7280' Margin='0,0,0,6'/>
                    <Border Background='#F5F7FB' BorderBrush='#E5E8F0' BorderThickness='1'
                            CornerRadius='12' Padding='4'>
                        <Grid Name='gridToggleOrganizacao'>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='*'/>
                            </Grid.ColumnDefinitions>
                            <Border Name='btnOrgSistema' Grid.Column='0'
                                    Background='#1E50A0' Cursor='Hand'
                                    CornerRadius='8' Padding='0,9'>
                                <TextBlock Text='Por Tipo de Sistema' FontFamily='Segoe UI' FontSize='11.5'
                                           FontWeight='SemiBold' Foreground='White'
                                           HorizontalAlignment='Center'/>
                            </Border>
                            <Border Name='btnOrgFamilia' Grid.Column='1'
                                    Background='Transparent' Cursor='Hand'
                                    CornerRadius='8' Padding='0,9'>
                                <TextBlock Text='Por Família de Tubulação' FontFamily='Segoe UI' FontSize='11.5'
                                           FontWeight='SemiBold' Foreground='#6B7280'
                                           HorizontalAlignment='Center'/>
                            </Border>
                        </Grid>
                    </Border>
                </StackPanel>

                <Grid Grid.Row='4'>
                    <TextBlock Name='lblMapeamentoVazio'
                               Text='Selecione uma família para mapear os tipos por disciplina.'
                               FontFamily='Segoe UI' FontSize='12' Foreground='#9CA3AF'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    <ScrollViewer Name='panelMapeamento' Visibility='Collapsed'
                                  VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'>
                        <StackPanel Name='stackMapeamento'/>
                    </ScrollViewer>
                </Grid>
            </Grid>
        </Border>
    </Grid>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 2 — METODO DE DETALHAMENTO
    ═══════════════════════════════════════════════════ -->
    <Border Grid.Column='4' Background='White'
            BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
        <Border.Effect>
            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
        </Border.Effect>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='*'/>
            </Grid.RowDefinitions>

            <Border Grid.Row='0' Background='White'
                    CornerRadius='10,10,0,0' Padding='18,14'>
                <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE179;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Método de Detalhamento'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>
            </Border>

            <Border Grid.Row='1' Background='White' BorderBrush='#E5E8F0'
                    BorderThickness='0,0,0,1' Padding='14,0'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>

                    <Border Grid.Column='0' Name='btnPlantaBaixa' Cursor='Hand'
                            Background='Transparent' BorderBrush='#1E50A0' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Planta Baixa' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='SemiBold' Foreground='#1E50A0' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='1' Name='btnCorte' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Corte' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='2' Name='btnElevacao' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Elevação' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='3' Name='btnVista3D' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Vista 3D' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>
                </Grid>
            </Border>

            <ScrollViewer Grid.Row='2' VerticalScrollBarVisibility='Auto' Padding='14,12'>
                <Grid>
                    <StackPanel Name='stackPlantaBaixa' Visibility='Visible'/>
                    <StackPanel Name='stackCorte' Visibility='Collapsed'/>
                    <StackPanel Name='stackElevacao' Visibility='Collapsed'/>
                    <StackPanel Name='stackVista3D' Visibility='Collapsed'/>
                </Grid>
            </ScrollViewer>
        </Grid>
    </Border>
</Grid>")));
            // `XamlReader.Load` returns the outermost element of the markup, which is a Grid. The
            // cast to UIElement is stored in `_root`, and the `as Grid` yields a non-null root for
            // the FindName lookups below.
            _root = (UIElement)XamlReader.Load(reader);
            var root = _root as Grid;

            // controles
            _lstFamilias      = _FindName<ListBox>(root, "lstFamilias");
            // Each lookup searches the parsed tree by the `Name` given in the markup. Renaming an
            // element in the XAML string without changing the matching string here breaks that
            // lookup, and most later uses guard against null for that reason.
            _lblInfo          = _FindName<TextBlock>(root, "lblInfo");
            _lblPreviewVazio  = _FindName<TextBlock>(root, "lblPreviewVazio");
            _panelPreviewTag  = _FindName<Border>(root, "panelPreviewTag");
            _imgPreview       = _FindName<Image>(root, "imgPreview");
            _lblTagNome       = _FindName<TextBlock>(root, "lblTagNome");
            _lblTagTipo       = _FindName<TextBlock>(root, "lblTagTipo");
            _cmbPreviewTipo   = _FindName<ComboBox>(root, "cmbPreviewTipo");
            _lblMapeamentoVazio  = _FindName<TextBlock>(root, "lblMapeamentoVazio");
            _lblMapeamentoHeader = _FindName<TextBlock>(root, "lblMapeamentoHeader");
            _panelMapeamento     = _FindName<ScrollViewer>(root, "panelMapeamento");
            _btnOrgSistema    = _FindName<Border>(root, "btnOrgSistema");
            _btnOrgFamilia    = _FindName<Border>(root, "btnOrgFamilia");

            // POLUICAO VISUAL — badge integrado
            _sliderPoluicao       = _FindName<Slider>(root, "sliderPoluicao");
            _lblPoluicaoValor     = _FindName<TextBlock>(root, "lblPoluicaoValor");
            // The badge is the Border that directly wraps `lblPoluicaoValor` in the markup, so it
            // is reached through `Parent` rather than by name. The null-conditional gives a null
            // badge when the label was not found.
            _badgePoluicao        = _lblPoluicaoValor?.Parent as Border;

            // Loads the stored density into `_poluicaoVisual` before the slider is touched. The
            // slider then starts at the saved value instead of the markup's default of 50.
            _CarregarPoluicao();
            if (_sliderPoluicao != null)
            {
                // The ValueChanged handler is attached only after this assignment, so setting the
                // initial value does not run it. That is why the badge is refreshed explicitly on
                // the next line.
                _sliderPoluicao.Value = _poluicaoVisual;
                _AtualizarBadgePoluicao();
                _sliderPoluicao.ValueChanged += (s, e) =>
                {
                    // Slider.Value is a double, while the page keeps the density as an int. The
                    // value is rounded before the cast so a value such as 49.999 becomes 50 rather
                    // than being truncated to 49. With tick snapping every 5 on a 0 to 100 range,
                    // user moves land on values like 0, 5, …, 100.
                    _poluicaoVisual = (int)Math.Round(_sliderPoluicao.Value);
                    _AtualizarBadgePoluicao();
                };
            }

            if (_btnOrgSistema != null)  _btnOrgSistema.CornerRadius  = new CornerRadius(8);
            if (_btnOrgFamilia != null)  _btnOrgFamilia.CornerRadius  = new CornerRadius(8);

            // The two halves of the organisation toggle are Borders, not Buttons, so they react to
            // MouseLeftButtonDown instead of Click. true is passed for the left option ("Por Tipo
            // de Sistema") and false for the right one ("Por Família de Tubulação").
            if (_btnOrgSistema != null)
                _btnOrgSistema.MouseLeftButtonDown += (s, e) =>
                    _SetOrganizacao(true);
            if (_btnOrgFamilia != null)
                _btnOrgFamilia.MouseLeftButtonDown += (s, e) =>
                    _SetOrganizacao(false);

            // método de detalhamento
            _btnPlantaBaixa   = _FindName<Border>(root, "btnPlantaBaixa");
            _btnCorte         = _FindName<Border>(root, "btnCorte");
            _btnElevacao      = _FindName<Border>(root, "btnElevacao");
            _btnVista3D       = _FindName<Border>(root, "btnVista3D");
            _stackPlantaBaixa = _FindName<StackPanel>(root, "stackPlantaBaixa");
            _stackCorte       = _FindName<StackPanel>(root, "stackCorte");
            _stackElevacao    = _FindName<StackPanel>(root, "stackElevacao");
            _stackVista3D     = _FindName<StackPanel>(root, "stackVista3D");

            // Each method tab gets its card content once, here at build time, using the key string
            // passed beside its stack. In the markup only `stackPlantaBaixa` starts Visible and
            // the other three start Collapsed, matching the tab drawn as selected.
            _PreencherCardsMetodo(_stackPlantaBaixa, "Planta");
            _PreencherCardsMetodo(_stackCorte,       "Corte");
            _PreencherCardsMetodo(_stackElevacao,    "Elevacao");
            _PreencherCardsMetodo(_stackVista3D,     "Vista3D");

            // Each tab is a Border with a click handler that passes its own key to
            // `_TrocarMetodo`. These keys ("PlantaBaixa", "Corte", "Elevacao", "Vista3D") are
            // separate strings from the ones passed to `_PreencherCardsMetodo` above. Keep each
            // set consistent with the method that receives it.
            if (_btnPlantaBaixa != null) _btnPlantaBaixa.MouseLeftButtonDown += (s, e) => _TrocarMetodo("PlantaBaixa");
            if (_btnCorte != null)       _btnCorte.MouseLeftButtonDown += (s, e)       => _TrocarMetodo("Corte");
            if (_btnElevacao != null)    _btnElevacao.MouseLeftButtonDown += (s, e)    => _TrocarMetodo("Elevacao");
            if (_btnVista3D != null)     _btnVista3D.MouseLeftButtonDown += (s, e)     => _TrocarMetodo("Vista3D");

            // botoes de familia
            var btnImportar = _FindName<Button>(root, "btnImportarFamilia");
            var btnCopiar   = _FindName<Button>(root, "btnCopiarFamilia");
            var btnRenomear = _FindName<Button>(root, "btnRenomearFamilia");
            var btnExcluir  = _FindName<Button>(root, "btnExcluirFamilia");
            var btnEditar   = _FindName<Button>(root, "btnEditarFamilia");

            // The lambdas capture `this`, so `_familias` is passed by ref as the page's field and
            // not as a copy. Any list the action assigns becomes the page's list. The list box is
            // passed as well. The same integer category value is cast to BuiltInCategory and
            // passed to every family action on this page, so they all work on one category.
            if (btnImportar != null) btnImportar.Click += (s, e) =>
                ImportarFamiliaAction.Execute(_doc, _window, ref _familias, _lstFamilias,
                    (BuiltInCategory)(-2005009));
            // Copy and rename act on `_famSelecionada` as it is at click time, not at build time,
            // because the lambda reads the field when it runs.
            if (btnCopiar != null) btnCopiar.Click   += (s, e) =>
                CopiarFamiliaAction.Execute(_doc, _window, _famSelecionada,
                    ref _familias, _lstFamilias, (BuiltInCategory)(-2005009));
            if (btnRenomear != null) btnRenomear.Click += (s, e) =>
                RenomearFamiliaAction.Execute(_doc, _window, _famSelecionada,
                    ref _familias, _lstFamilias, (BuiltInCategory)(-2005009));
            // The delete action runs first, while `_famSelecionada` still refers to the family to
            // delete. The selection field is then cleared and both the mapping and the preview are
            // refreshed. Without that, they would keep showing the removed family.
            if (btnExcluir != null) btnExcluir.Click  += (s, e) =>
            {
                ExcluirFamiliaAction.Execute(_doc, _famSelecionada,
                    ref _familias, _lstFamilias, (BuiltInCategory)(-2005009));
                _famSelecionada = null;
                _RefreshMapeamento();
                _RefreshPrevia();
            };
            // The open family document and its preview view are passed by ref so the action can
            // store them in the page's fields. The list's SelectionChanged handler later closes
            // them through `FecharFamiliaAberta`. The first callback hands the document, selected
            // family, type combo and type label to `AtualizarDadosFamiliaAction`. The second
            // re-renders the preview. Both are given to the action to call.
            if (btnEditar != null) btnEditar.Click   += (s, e) =>
                EditarFamiliaAction.Execute(_doc, _window, _famSelecionada,
                    ref _familyDocAberto, ref _viewPreviewAberta,
                    () => AtualizarDadosFamiliaAction.Execute(
                        _doc, _famSelecionada, _cmbPreviewTipo, _lblTagTipo),
                    () => _RefreshPrevia());

            // combo do preview
            if (_cmbPreviewTipo != null)
                _cmbPreviewTipo.SelectionChanged += _OnPreviewTipoChanged;

            // mapeamento
            _stackMapeamento = _FindName<StackPanel>(root, "stackMapeamento");
            _ConstruirCombosMapeamento();


            // The list is filled before the SelectionChanged handler below is attached. Filling it
            // therefore does not close documents, clear the saved type or recompute the mapping.
            _PreencherListaFamilias();

            // On every selection change, the handler closes the previously opened family, resolves
            // the new selection, and clears the saved type when the family really changed. It then
            // refreshes the mapping and preview and publishes the chosen name and the
            // per-discipline types.
            _lstFamilias.SelectionChanged += (s, e) =>
            {
                // fecha viewer/documento da família anterior antes de trocar
                EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);

                // `SelectedIndex` below 0 means nothing is selected, and the name is then null.
                // Otherwise the item's `ToString()` is taken as the family name. This relies on
                // the list holding items whose text equals `Nome`.
                var nomeSel = _lstFamilias.SelectedIndex >= 0
                    ? _lstFamilias.SelectedItem?.ToString() : null;
                // The previous name is read before `_famSelecionada` is overwritten. It is needed
                // to tell a real family switch from a first selection.
                var nomeAnterior = _famSelecionada?.Nome;
                // The name is matched exactly against `Nome`. If two families share a name,
                // `FirstOrDefault` picks the first one in `_familias`. If none match, the
                // selection becomes null, just as for an empty or cleared selection.
                _famSelecionada = !string.IsNullOrEmpty(nomeSel)
                    ? _familias.FirstOrDefault(f => f.Nome == nomeSel)
                    : null;

                // Ao trocar de família, limpa tudo e salva string vazia.
                if (_famSelecionada != null && nomeAnterior != null && nomeAnterior != _famSelecionada.Nome)
                {
                    // This runs only when both the old and the new family exist and their names
                    // differ. For example, going from "A" to "B" clears the type, but a first pick
                    // from nothing to "A", or a reselect of "A", keeps it. The saved type is
                    // cleared both in memory and in the persisted setting.
                    _tipoSalvoCfg = "";
                    _SalvarTipoPadrao("");
                }

                // The mapping and preview are redrawn before the public properties are set, so
                // `ColetarMapeamentoAction` reads the discipline combos after they have been
                // rebuilt for the new family.
                _RefreshMapeamento();
                _RefreshPrevia();
                // `FamiliaSelecionada` becomes null when nothing is selected or the name did not
                // match any family.
                FamiliaSelecionada   = _famSelecionada?.Nome;
                // The discipline keys of `_cmbDisc` are copied into an array and passed, together
                // with the dictionary, to collect one type per discipline. When no family is
                // selected, the result is set to null instead.
                TiposPorDisciplina   = _famSelecionada != null
                    ? ColetarMapeamentoAction.Execute(_cmbDisc.Keys.ToArray(), _cmbDisc)
                    : null;
            };

            // re-aplica seleção salva
            _AplicarFamiliaSalva();
            // `BeginInvoke` queues the restore of saved disciplines on the list's dispatcher
            // instead of running it now. It executes after `_Build` and the current call stack
            // return. By then `_AplicarFamiliaSalva` on the line above has finished, together with
            // any selection handling it set off.
            _lstFamilias.Dispatcher.BeginInvoke(new Action(() => _AplicarDisciplinasSalvas()));

            // condições de tag
            _stackCondicoes = _FindName<StackPanel>(root, "stackCondicoes");
            // `stackCondicoes` is assigned immediately before the first redraw, so the conditions
            // list shows the current `_condicoes` as soon as the page appears.
            _RefreshCondicoes();

            var btnAddCond = _FindName<Button>(root, "btnAdicionarCondicao");
            // Opening the dialog with null starts a blank condition. A null result means the
            // dialog produced no condition, and nothing is added. A non-null result is appended to
            // `_condicoes` and the list is redrawn so the new entry appears.
            if (btnAddCond != null) btnAddCond.Click += (s, e) =>
            {
                var novo = _AbrirDialogCondicao(null);
                if (novo != null)
                {
                    _condicoes.Add(novo);
                    _RefreshCondicoes();
                }
            };
        }
    }
}
