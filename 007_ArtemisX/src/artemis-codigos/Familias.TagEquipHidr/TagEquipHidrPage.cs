/*
 * Builds this page's visual tree from an inline XAML string, recolours it for the light or dark
 * theme, loads it, and connects its named controls to the page's fields and event handlers.
 * Families flow from _familias into the lstFamilias list. A selection there resolves
 * _famSelecionada, which drives the preview, the discipline mapping and the public
 * FamiliaSelecionada and TiposPorDisciplina values. Import, copy, rename, delete and edit are
 * handed to Actions classes that receive the document, the list and the family collection by
 * reference. The steps depend on their order: controls are looked up before handlers use them, the
 * mapping combos exist before the selection handler reads _cmbDisc, the list is filled before that
 * handler is attached, and saved disciplines are applied on a later dispatcher pass.
 */
using Artemis.FrontEnd.Shared;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.IO;
using System.Xml;

namespace Artemis.FrontEnd.Familias.TagEquipHidr
{
    public partial class TagEquipHidrPage : ITagPage
    {
        /// <summary>
        /// Creates the whole page in one pass and stores the result in _root plus a set of control
        /// fields. Each handler attached here reads those fields when it fires, not when it is
        /// attached, so later reassignments such as _famSelecionada = null are seen by every
        /// handler.
        /// </summary>
        private void _Build()
        {
            // Reads the theme once, so the four colours below and the XAML that uses them match
            // the theme active at build time. A later theme switch only shows up if the page is
            // built again.
            bool       esc  = ArtemisTheme.IsEscuro;
            // In light mode each of these four values equals the literal it replaces at the end of
            // the XAML string, so those Replace calls leave the markup unchanged. In dark mode,
            // for example, every "#1E50A0" in the markup becomes "#6FB3FF".
            string     B    = esc ? "#6FB3FF" : "#1E50A0";
            string     C    = esc ? ArtemisTheme.TextoTituloHex : "#0F1B3D";
            string     D    = esc ? ArtemisTheme.NavTextoHex    : "#6B7280";
            // Only these four exact hex literals are swapped. Other colours written straight into
            // the markup, such as White, #C0C8DC, #D96000 and #AAA, are not changed by the Replace
            // chain.
            string     E    = esc ? ArtemisTheme.BordaHex        : "#E5E8F0";

            // Verbatim string with single-quoted attributes, so no quote escaping is needed.
            // ArtemisStyles.ResourcesXaml is spliced into Grid.Resources, so the BtnPillPrimary
            // and BtnPillOutline StaticResource references can be resolved while the string is
            // parsed. The layout has three content columns separated by 8-pixel gaps: a 300-pixel
            // family list, then preview with mapping and conditions, then filters with detailing
            // method. Only elements with a Name attribute can be looked up after loading.
            var xaml = @"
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

    <!-- COLUNA 0 — FAMILIAS -->
    <Border Grid.Column='0' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
        <Border.Effect>
            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
        </Border.Effect>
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

            <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,12,12,8' VerticalAlignment='Center'>
                <TextBlock Text='&#xE1CB;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                           Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                <TextBlock Text='Famílias de Anotação'
                           Foreground='#0F1B3D' FontWeight='SemiBold'
                           FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
            </StackPanel>

            <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

            <Border Grid.Row='2' Margin='10,8,10,4' Background='White'
                    BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='6'>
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

            <Border Grid.Row='5' Background='Transparent' Margin='10,8,10,6' Padding='0'>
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

            <Border Grid.Row='7' BorderBrush='#E5E8F0' BorderThickness='0,1,0,0' Padding='12,8,12,10'>
                <TextBlock Name='lblInfo' Text='Nenhuma família selecionada.'
                           FontSize='11' Foreground='#6B7280' TextWrapping='Wrap'/>
            </Border>
        </Grid>
    </Border>

    <!-- COLUNA 1 — PREVIEW + MAPEAMENTO -->
    <Grid Grid.Column='2'>
        <Grid.RowDefinitions>
            <RowDefinition Height='200'/>
            <RowDefinition Height='8'/>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

        <!-- Preview -->
        <Border Grid.Row='0' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                    <RowDefinition Height='Auto'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,12,12,8' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE890;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Preview da Tag Selecionada'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>
                <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

                <Grid Grid.Row='2'>
                    <TextBlock Name='lblPreviewVazio' Text='Selecione uma família para visualizar a tag.'
                               FontSize='12' Foreground='#AAA'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    <Border Name='panelPreviewTag' Visibility='Collapsed' Margin='12,8'>
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='140'/>
                            </Grid.ColumnDefinitions>
                            <StackPanel Grid.Column='0' VerticalAlignment='Center' Margin='4,0,12,0'>
                                <TextBlock Name='lblTagNome' Text='Nome da Família'
                                           FontSize='14' FontWeight='SemiBold' Foreground='#1E50A0'
                                           TextWrapping='Wrap' Margin='0,0,0,4'/>
                                <TextBlock Name='lblTagTipo' Text='Tipos disponiveis: --'
                                           FontSize='11' Foreground='#6B7280' Margin='0,0,0,10'/>
                                <TextBlock Text='Visualizar tipo:' FontSize='10'
                                           Foreground='#6B7280' Margin='0,0,0,4'/>
                                <ComboBox Name='cmbPreviewTipo' FontSize='11' Height='26'/>
                            </StackPanel>
                            <Image Name='imgPreview' Grid.Column='1' Stretch='Uniform'
                                   HorizontalAlignment='Center' VerticalAlignment='Center'
                                   RenderOptions.BitmapScalingMode='HighQuality' Margin='4'/>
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

        <!-- Mapeamento + Condicoes (com tabs) -->
        <Border Grid.Row='2' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <!-- Tabs -->
                <Grid Grid.Row='0' Margin='8,8,8,0'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>
                    <Border Grid.Column='0' Name='tabBtnMapeamento' Cursor='Hand'
                            Background='Transparent' BorderBrush='#1E50A0' BorderThickness='0,0,0,2'
                            Padding='0,8'>
                        <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                            <TextBlock Text='&#xE8AB;' FontFamily='Segoe MDL2 Assets' FontSize='12'
                                       Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,6,0'/>
                            <TextBlock Text='Mapeamento de Disciplinas' FontSize='11' FontWeight='SemiBold'
                                       Foreground='#1E50A0' VerticalAlignment='Center'/>
                        </StackPanel>
                    </Border>
                    <Border Grid.Column='1' Name='tabBtnCondicoes' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,8'>
                        <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                            <TextBlock Text='&#xE115;' FontFamily='Segoe MDL2 Assets' FontSize='12'
                                       Foreground='#6B7280' VerticalAlignment='Center' Margin='0,0,6,0'/>
                            <TextBlock Text='Condicoes de Tag' FontSize='11' FontWeight='SemiBold'
                                       Foreground='#6B7280' VerticalAlignment='Center'/>
                        </StackPanel>
                    </Border>
                </Grid>
                <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

                <!-- Linha 2 reservada (header agora dentro de panelCondicoes) -->
                <Grid Grid.Row='2' Name='headerCondicoes' Visibility='Collapsed'/>

                <!-- Conteudo Mapeamento -->
                <Grid Grid.Row='3' Name='panelMapeamentoSub'>
                    <Grid>
                        <Grid.RowDefinitions>
                            <RowDefinition Height='Auto'/>
                            <RowDefinition Height='Auto'/>
                            <RowDefinition Height='*'/>
                        </Grid.RowDefinitions>
                        <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,8,12,4'>
                            <TextBlock Name='lblMapeamentoHeader' Text='Mapeamento de Disciplinas'
                                       FontSize='12' FontWeight='SemiBold' Foreground='#0F1B3D' VerticalAlignment='Center'/>
                        </StackPanel>
                        <Border Grid.Row='1' Padding='10,4,10,4'>
                            <StackPanel>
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
                        </Border>
                        <Grid Grid.Row='2'>
                            <TextBlock Name='lblMapeamentoVazio'
                                       Text='Selecione uma família para mapear os tipos por disciplina.'
                                       FontSize='12' Foreground='#AAA'
                                       HorizontalAlignment='Center' VerticalAlignment='Center'/>
                            <ScrollViewer Name='panelMapeamento' Visibility='Collapsed'
                                          VerticalScrollBarVisibility='Auto' Padding='10,8'>
                                <StackPanel Name='stackMapeamento'/>
                            </ScrollViewer>
                        </Grid>
                    </Grid>
                </Grid>

                <!-- Conteudo Condicoes (visual identico ao TagPeca) -->
                <Border Grid.Row='3' Name='panelCondicoes' Visibility='Collapsed'
                        Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'
                        Margin='8,4,8,8'>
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
        </Border>
    </Grid>

    <!-- COLUNA 2 — FILTROS + METODO DE DETALHAMENTO -->
    <Grid Grid.Column='4'>
        <Grid.RowDefinitions>
            <RowDefinition Height='Auto'/>
            <RowDefinition Height='8'/>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

        <!-- Filtros de Elementos -->
        <Border Grid.Row='0' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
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
                <TextBox Name='txtFiltros' Grid.Row='4' Height='72' Margin='12,0,12,12'
                         TextWrapping='Wrap' AcceptsReturn='False' VerticalScrollBarVisibility='Auto'
                         BorderBrush='#C0C8DC' BorderThickness='1'
                         Padding='8,6' FontSize='11'/>
            </Grid>
        </Border>

        <!-- Metodo de Detalhamento -->
        <Border Grid.Row='2' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,12,12,8' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE179;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Metodo de Detalhamento'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>
                <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

                <Grid Grid.Row='2'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>
                    <Border Grid.Column='0' Name='btnPlantaBaixa' Cursor='Hand'
                            Background='Transparent' BorderBrush='#1E50A0' BorderThickness='0,0,0,2'
                            Padding='0,8' Margin='2,4,2,0'>
                        <TextBlock Text='Planta' FontSize='10' FontWeight='SemiBold'
                                   Foreground='#1E50A0' HorizontalAlignment='Center'/>
                    </Border>
                    <Border Grid.Column='1' Name='btnCorte' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,8' Margin='2,4,2,0'>
                        <TextBlock Text='Corte' FontSize='10' FontWeight='SemiBold'
                                   Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>
                    <Border Grid.Column='2' Name='btnElevacao' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,8' Margin='2,4,2,0'>
                        <TextBlock Text='Elevacao' FontSize='10' FontWeight='SemiBold'
                                   Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>
                    <Border Grid.Column='3' Name='btnVista3D' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,8' Margin='2,4,2,0'>
                        <TextBlock Text='Vista 3D' FontSize='10' FontWeight='SemiBold'
                                   Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>
                </Grid>

                <ScrollViewer Grid.Row='3' VerticalScrollBarVisibility='Auto' Padding='12,8'>
                    <Grid>
                        <StackPanel Name='stackPlantaBaixa' Visibility='Visible'/>
                        <StackPanel Name='stackCorte' Visibility='Collapsed'/>
                        <StackPanel Name='stackElevacao' Visibility='Collapsed'/>
                        <StackPanel Name='stackVista3D' Visibility='Collapsed'/>
                    </Grid>
                </ScrollViewer>
            </Grid>
        </Border>
    </Grid>
</Grid>"
                .Replace("#1E50A0", B)
                .Replace("#0F1B3D", C)
                .Replace("#6B7280", D)
                .Replace("#E5E8F0", E);

            // The recoloured markup goes through ArtemisStyles.AplicarTema, is wrapped in an
            // XmlReader and is parsed by XamlReader.Load. Malformed markup or an unresolved
            // resource throws here, before any field is assigned. The names declared in the markup
            // are registered in the loaded root's name scope, and that scope is what the lookups
            // below search.
            _root  = (UIElement)XamlReader.Load(XmlReader.Create(new StringReader(ArtemisStyles.AplicarTema(xaml))));

            // The markup's root element is a Grid, so this cast succeeds and gives the container
            // that every _FindName call searches.
            var grid = _root as Grid;
            // Each lookup passes the expected control type along with the XAML name. The null
            // checks further down guard the optional controls, while _lstFamilias is used directly
            // later on.
            _lstFamilias        = _FindName<ListBox>(grid, "lstFamilias");
            _lblInfo            = _FindName<TextBlock>(grid, "lblInfo");
            _lblPreviewVazio    = _FindName<TextBlock>(grid, "lblPreviewVazio");
            _panelPreviewTag    = _FindName<Border>(grid, "panelPreviewTag");
            _imgPreview         = _FindName<Image>(grid, "imgPreview");
            _lblTagNome         = _FindName<TextBlock>(grid, "lblTagNome");
            _lblTagTipo         = _FindName<TextBlock>(grid, "lblTagTipo");
            _cmbPreviewTipo     = _FindName<ComboBox>(grid, "cmbPreviewTipo");
            _lblMapeamentoVazio = _FindName<TextBlock>(grid, "lblMapeamentoVazio");
            _lblMapeamentoHeader= _FindName<TextBlock>(grid, "lblMapeamentoHeader");
            _panelMapeamento    = _FindName<ScrollViewer>(grid, "panelMapeamento");
            _btnOrgSistema      = _FindName<Border>(grid, "btnOrgSistema");
            _btnOrgFamilia      = _FindName<Border>(grid, "btnOrgFamilia");
            // The search box is stored as _txtBusca, and its placeholder behaviour is built by
            // hand below from focus events rather than from a style.
            _txtBusca           = _FindName<TextBox>(grid, "txtBuscarFamilia");

            // Every search-box handler compares against the exact string "Buscar familia...". That
            // string is written into the box here so the first focus recognises it as the
            // placeholder. If the literal is changed, it must be changed in all four places
            // together.
            if (_txtBusca != null)
            {
                _txtBusca.Text = "Buscar familia...";
                // Placeholder colour depends on the theme. It is a muted grey, so the placeholder
                // looks different from text the user types.
                _txtBusca.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        ArtemisTheme.IsEscuro ? "#6B7280" : "#9CA3AF"));
                // On focus the box is cleared only while it still shows the placeholder. Text the
                // user typed earlier is kept when focus returns.
                _txtBusca.GotFocus += (s, e) =>
                {
                    if (_txtBusca.Text == "Buscar familia...")
                    {
                        // Setting Text raises TextChanged synchronously. The flag makes the
                        // TextChanged handler below return early, so swapping out the placeholder
                        // does not re-filter the list. The finally block clears the flag even if
                        // the assignment throws, which keeps real typing from being ignored
                        // afterwards.
                        _suppressBusca = true;
                        try { _txtBusca.Text = ""; }
                        finally { _suppressBusca = false; }
                        // Switches to the body text colour for real input: the theme's body colour
                        // in dark mode, #1F2937 in light mode.
                        _txtBusca.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                                ArtemisTheme.IsEscuro ? ArtemisTheme.TextoCorpoHex : "#1F2937"));
                    }
                };
                // On losing focus, an empty or whitespace-only box gets the placeholder back,
                // again with filtering suppressed. A box holding, for example, "  " is reset, and
                // the list filter is left as it was.
                _txtBusca.LostFocus += (s, e) =>
                {
                    if (string.IsNullOrWhiteSpace(_txtBusca.Text))
                    {
                        _suppressBusca = true;
                        try { _txtBusca.Text = "Buscar familia..."; }
                        finally { _suppressBusca = false; }
                        _txtBusca.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                                ArtemisTheme.IsEscuro ? "#6B7280" : "#9CA3AF"));
                    }
                };
                // Runs on every edit the user makes.
                _txtBusca.TextChanged += (s, e) =>
                {
                    if (_suppressBusca) return;
                    // The placeholder text is mapped to an empty filter, so it is never used as a
                    // search term. For example, typing "val" calls _FiltrarListaFamilias("val"),
                    // while the placeholder leads to _FiltrarListaFamilias("").
                    var txt = _txtBusca.Text == "Buscar familia..." ? "" : _txtBusca.Text;
                    _FiltrarListaFamilias(txt);
                };
            }

            // The keyword filter box is two-way in practice: it starts from _filtrosEquipHidr and
            // writes back to it on each change.
            _txtFiltros = _FindName<TextBox>(grid, "txtFiltros");
            if (_txtFiltros != null)
            {
                // The stored value is assigned before the handler is attached, so this initial
                // load does not write the field back to itself.
                _txtFiltros.Text = _filtrosEquipHidr;
                // Each keystroke copies the whole text into _filtrosEquipHidr. The text is not
                // split or trimmed here; the comma-separated keywords are stored exactly as typed.
                _txtFiltros.TextChanged += (s, e) => { _filtrosEquipHidr = _txtFiltros.Text; };
            }

            // Sets the corner radius of both organisation toggles to 8 in code, the same value as
            // their XAML.
            if (_btnOrgSistema != null) _btnOrgSistema.CornerRadius = new System.Windows.CornerRadius(8);
            if (_btnOrgFamilia != null) _btnOrgFamilia.CornerRadius = new System.Windows.CornerRadius(8);

            // The two toggles call _SetOrganizacao with true for grouping by system type and false
            // for grouping by pipe family.
            if (_btnOrgSistema != null)
                _btnOrgSistema.MouseLeftButtonDown += (s, e) => { _SetOrganizacao(true); };
            if (_btnOrgFamilia != null)
                _btnOrgFamilia.MouseLeftButtonDown += (s, e) => { _SetOrganizacao(false); };

            // These four Border elements act as tab headers for the detailing method, and each is
            // paired with the StackPanel of the same suffix that holds its content.
            _btnPlantaBaixa     = _FindName<Border>(grid, "btnPlantaBaixa");
            _btnCorte           = _FindName<Border>(grid, "btnCorte");
            _btnElevacao        = _FindName<Border>(grid, "btnElevacao");
            _btnVista3D         = _FindName<Border>(grid, "btnVista3D");
            _stackPlantaBaixa   = _FindName<StackPanel>(grid, "stackPlantaBaixa");
            _stackCorte         = _FindName<StackPanel>(grid, "stackCorte");
            _stackElevacao      = _FindName<StackPanel>(grid, "stackElevacao");
            _stackVista3D       = _FindName<StackPanel>(grid, "stackVista3D");

            // The cards for all four methods are filled once, up front, so changing tabs only has
            // to change which panel is visible. The keys passed here are "Planta", "Corte",
            // "Elevacao" and "Vista3D".
            _PreencherCardsMetodo(_stackPlantaBaixa, "Planta");
            _PreencherCardsMetodo(_stackCorte, "Corte");
            _PreencherCardsMetodo(_stackElevacao, "Elevacao");
            _PreencherCardsMetodo(_stackVista3D, "Vista3D");

            // Tab clicks pass "PlantaBaixa", "Corte", "Elevacao" or "Vista3D" to _TrocarMetodo.
            // The first of these differs from the "Planta" key used when its cards were filled.
            if (_btnPlantaBaixa != null) _btnPlantaBaixa.MouseLeftButtonDown += (s, e) => { _TrocarMetodo("PlantaBaixa"); };
            if (_btnCorte       != null) _btnCorte.MouseLeftButtonDown       += (s, e) => { _TrocarMetodo("Corte"); };
            if (_btnElevacao    != null) _btnElevacao.MouseLeftButtonDown    += (s, e) => { _TrocarMetodo("Elevacao"); };
            if (_btnVista3D     != null) _btnVista3D.MouseLeftButtonDown     += (s, e) => { _TrocarMetodo("Vista3D"); };

            // The family action buttons are local variables, because only their Click handlers
            // need them after this point.
            var btnImportar        = _FindName<Button>(grid, "btnImportarFamilia");
            var btnCopiar          = _FindName<Button>(grid, "btnCopiarFamilia");
            var btnRenomear        = _FindName<Button>(grid, "btnRenomearFamilia");
            var btnExcluir         = _FindName<Button>(grid, "btnExcluirFamilia");
            var btnEditar          = _FindName<Button>(grid, "btnEditarFamilia");

            // Import does not depend on a selection. The family collection is passed by ref, so
            // the action can replace _familias itself, and the list box is passed so the action
            // can refill it.
            if (btnImportar != null) btnImportar.Click += (s, e) =>
            {
                // The same fixed BuiltInCategory value is built by casting an integer, and it is
                // repeated in the import, copy, rename and delete handlers. All four actions
                // therefore work on one category.
                var cat = (Autodesk.Revit.DB.BuiltInCategory)(-2005009);
                Artemis.FrontEnd.Familias.Actions.ImportarFamiliaAction.Execute(_doc, _window, ref _familias, _lstFamilias, cat);
            };

            if (btnCopiar != null) btnCopiar.Click += (s, e) =>
            {
                var cat = (Autodesk.Revit.DB.BuiltInCategory)(-2005009);
                // Copy and rename receive _famSelecionada, which may be null when no family is
                // selected.
                Artemis.FrontEnd.Familias.Actions.CopiarFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias, _lstFamilias, cat);
            };

            if (btnRenomear != null) btnRenomear.Click += (s, e) =>
            {
                var cat = (Autodesk.Revit.DB.BuiltInCategory)(-2005009);
                Artemis.FrontEnd.Familias.Actions.RenomearFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias, _lstFamilias, cat);
            };

            if (btnExcluir != null) btnExcluir.Click += (s, e) =>
            {
                var cat = (Autodesk.Revit.DB.BuiltInCategory)(-2005009);
                // Delete gets no window argument. After the action returns, the selection is
                // cleared and both the mapping and the preview are refreshed, whatever the action
                // did.
                Artemis.FrontEnd.Familias.Actions.ExcluirFamiliaAction.Execute(_doc, _famSelecionada, ref _familias, _lstFamilias, cat);
                // Clearing the field here keeps the refreshes below from showing a family that may
                // no longer exist in _familias.
                _famSelecionada = null;
                _RefreshMapeamento();
                _RefreshPrevia();
            };

            if (btnEditar != null) btnEditar.Click += (s, e) =>
            {
                // The open family document and its preview view are passed by ref, so the action
                // can store them in _familyDocAberto and _viewPreviewAberta. The selection handler
                // later closes them through those same fields. Two callbacks are supplied: the
                // first reloads the selected family's types into the preview combo and type label,
                // and the second rebuilds the preview.
                Artemis.FrontEnd.Familias.Actions.EditarFamiliaAction.Execute(
                    _doc, _window, _famSelecionada,
                    ref _familyDocAberto, ref _viewPreviewAberta,
                    () => Artemis.FrontEnd.Familias.Actions.AtualizarDadosFamiliaAction.Execute(_doc, _famSelecionada, _cmbPreviewTipo, _lblTagTipo),
                    () => _RefreshPrevia());
            };

            // A named method is used instead of a lambda for the preview type combo, so the
            // handler can be referred to again by name.
            if (_cmbPreviewTipo != null) _cmbPreviewTipo.SelectionChanged += _OnPreviewTipoChanged;

            // The mapping panel is found and its discipline combos are built here. This must
            // happen before the selection handler runs, because that handler reads _cmbDisc to
            // collect the mapping.
            _stackMapeamento    = _FindName<StackPanel>(grid, "stackMapeamento");
            _ConstruirCombosMapeamento();

            // The mapping and condition tabs share grid row 3. _SetTabCondicoes receives the
            // header grid together with a flag saying which tab to show.
            _tabBtnMapeamento   = _FindName<Border>(grid, "tabBtnMapeamento");
            _tabBtnCondicoes    = _FindName<Border>(grid, "tabBtnCondicoes");
            _panelMapeamentoSub = _FindName<Grid>(grid, "panelMapeamentoSub");
            _panelCondicoes     = _FindName<Border>(grid, "panelCondicoes");
            _stackCondicoes     = _FindName<StackPanel>(grid, "stackCondicoes");

            // headerCondicoes is captured by the two tab handlers below and passed to
            // _SetTabCondicoes each time a tab is clicked.
            var headerCondicoes = _FindName<Grid>(grid, "headerCondicoes");

            if (_tabBtnMapeamento != null) _tabBtnMapeamento.MouseLeftButtonDown += (s, e) => { _SetTabCondicoes(false, headerCondicoes); };
            if (_tabBtnCondicoes  != null) _tabBtnCondicoes.MouseLeftButtonDown  += (s, e) => { _SetTabCondicoes(true, headerCondicoes); };

            var btnAddCondicao = _FindName<Button>(grid, "btnAdicionarCondicao");
            // Opens the condition dialog with null, meaning a new condition. A null result adds
            // nothing. Otherwise the condition is appended to _condicoes and the list is redrawn.
            if (btnAddCondicao != null) btnAddCondicao.Click += (s, e) =>
            {
                var cond = _AbrirDialogCondicao(null);
                if (cond != null) { _condicoes.Add(cond); _RefreshCondicoes(); }
            };

            // Draws the conditions already in _condicoes once at startup, before any tab is
            // clicked.
            _RefreshCondicoes();

            // The list is filled before SelectionChanged is attached, so populating it does not
            // run the selection logic below.
            _PreencherListaFamilias();
            // Central selection handler. It resolves the chosen family, refreshes the dependent
            // panels and publishes FamiliaSelecionada and TiposPorDisciplina.
            _lstFamilias.SelectionChanged += (s, e) =>
            {
                // Any family document opened for editing is closed before the selection changes,
                // so an edit session never stays attached to a family that is no longer selected.
                Artemis.FrontEnd.Familias.Actions.EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
                // With no selection, SelectedIndex is -1 and nomeSel is null. The family is then
                // matched by exact name. FirstOrDefault returns the first match among duplicate
                // names, and null when there is no match.
                var nomeSel = _lstFamilias.SelectedIndex >= 0 ? _lstFamilias.SelectedItem?.ToString() : null;
                var famAnterior = _famSelecionada?.Nome;
                _famSelecionada = !string.IsNullOrEmpty(nomeSel)
                    ? _familias.FirstOrDefault(f => f.Nome == nomeSel)
                    : null;

                // The saved default type is reset only when moving from one family to a different
                // one. For example, going from "A" to "B" clears it, while a first selection
                // (previous null) or a deselection (new null) keeps it, so a restored type
                // survives startup.
                if (_famSelecionada != null && famAnterior != null && famAnterior != _famSelecionada.Nome)
                {
                    _tipoSalvoCfg = "";
                    _SalvarTipoPadrao("");
                }

                // Mapping and preview are refreshed before the public properties are set, so both
                // read the new _famSelecionada.
                _RefreshMapeamento();
                _RefreshPrevia();
                FamiliaSelecionada = _famSelecionada?.Nome;
                // Mapping values are collected from every discipline key in _cmbDisc. With no
                // family selected, TiposPorDisciplina is set to null rather than to an empty
                // mapping.
                TiposPorDisciplina = _famSelecionada != null
                    ? Artemis.FrontEnd.Familias.Actions.ColetarMapeamentoAction.Execute(_cmbDisc.Keys.ToArray(), _cmbDisc)
                    : null;
            };

            // The saved family is restored after the handler is attached, so if this call changes
            // the list's selection, the handler above runs and updates all dependent state.
            _AplicarFamiliaSalva();
            // BeginInvoke queues the call instead of running it now. It therefore executes after
            // _Build returns, once the dispatcher reaches it, and sees the selection and mapping
            // state left by _AplicarFamiliaSalva.
            _lstFamilias.Dispatcher.BeginInvoke(new Action(() =>
            {
                _AplicarDisciplinasSalvas();
            }));
        }
    }
}
