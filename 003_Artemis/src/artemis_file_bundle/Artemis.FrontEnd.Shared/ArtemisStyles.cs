// Estilos XAML compartilhados (chaves usadas via StaticResource) e troca de cores pelo tema.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Holds a XAML fragment of button styles for callers to paste into a resources section, and
    /// recolours XAML for the dark theme. BtnAzul, BtnVerde and BtnCinza take BasedOn Btn through
    /// StaticResource, which resolves only against a resource defined earlier, so Btn has to stay
    /// ahead of them in the fragment. The pill and close styles stand alone. Any hex colour written
    /// in the fragment or in a caller's XAML is swapped only when that XAML is passed through
    /// AplicarTema before parsing. Named colours such as White are left as written in both themes.
    /// </summary>
    public static class ArtemisStyles
    {
        // Fragmento de <Style> para colar dentro de <Window.Resources>, <Grid.Resources> ou <ResourceDictionary>.
        // Cada Style declara o xmlns:x: alguns callers envolvem o fragmento só com o xmlns padrão.
        // Texto sobre botão colorido usa 'White' (fica branco nos dois temas); as cores em hex passam por AplicarTema.
        public const string ResourcesXaml = @"
        <Style xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' x:Key='Btn' TargetType='Button'>
            <Setter Property='FontFamily'      Value='Segoe UI'/>
            <Setter Property='FontSize'        Value='12'/>
            <Setter Property='FontWeight'      Value='SemiBold'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='Padding'         Value='10,5'/>
            <Setter Property='Foreground'      Value='White'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bd' Background='{TemplateBinding Background}'
                                CornerRadius='4' Padding='{TemplateBinding Padding}'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bd' Property='Opacity' Value='0.85'/>
                            </Trigger>
                            <Trigger Property='IsEnabled' Value='False'>
                                <Setter TargetName='bd' Property='Background' Value='#BBBBBB'/>
                                <Setter Property='Foreground' Value='#888'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
        <Style xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' x:Key='BtnAzul'  TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#1E78C8'/></Style>
        <Style xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' x:Key='BtnVerde' TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#28A050'/></Style>
        <Style xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' x:Key='BtnCinza' TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#888888'/></Style>

        <Style xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' x:Key='BtnPillPrimary' TargetType='Button'>
            <Setter Property='FontSize'        Value='12'/>
            <Setter Property='FontWeight'      Value='SemiBold'/>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='Padding'         Value='14,7'/>
            <Setter Property='Background'      Value='#1E50A0'/>
            <Setter Property='Foreground'      Value='White'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bd' Background='{TemplateBinding Background}'
                                CornerRadius='8' Padding='{TemplateBinding Padding}' SnapsToDevicePixels='True'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bd' Property='Opacity' Value='0.85'/>
                            </Trigger>
                            <Trigger Property='IsEnabled' Value='False'>
                                <Setter TargetName='bd' Property='Opacity' Value='0.5'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <Style xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' x:Key='BtnPillOutline' TargetType='Button'>
            <Setter Property='FontSize'        Value='12'/>
            <Setter Property='FontWeight'      Value='SemiBold'/>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='Padding'         Value='14,7'/>
            <Setter Property='Background'      Value='Transparent'/>
            <Setter Property='BorderBrush'     Value='#C0C8DC'/>
            <Setter Property='BorderThickness' Value='1'/>
            <Setter Property='Foreground'      Value='#333333'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bd' Background='{TemplateBinding Background}'
                                BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'
                                CornerRadius='8' Padding='{TemplateBinding Padding}' SnapsToDevicePixels='True'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bd' Property='Background' Value='#E8ECF8'/>
                            </Trigger>
                            <Trigger Property='IsEnabled' Value='False'>
                                <Setter TargetName='bd' Property='Opacity' Value='0.5'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <Style xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' x:Key='BtnFechar' TargetType='Button'>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='Background'      Value='Transparent'/>
            <Setter Property='Foreground'      Value='#888888'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='6'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bd' Property='Background' Value='#E81123'/>
                                <Setter Property='Foreground' Value='White'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
";

        /// <summary>Devolve o XAML com as cores claras do ArtemisTheme trocadas pelas do tema escuro.
        /// No tema claro devolve o XAML como veio.</summary>
        public static string AplicarTema(string xaml)
        {
            // Null or empty input, or the light theme, returns the string untouched.
            // ArtemisTheme.IsEscuro is read on every call, so XAML recoloured before a theme
            // switch keeps the old colours until it is rebuilt and passed through here again.
            if (string.IsNullOrEmpty(xaml) || !ArtemisTheme.IsEscuro) return xaml;

            // The map is rebuilt on each call, so it carries the token values current at that
            // moment. The pattern takes exactly six hex digits not followed by a seventh, so
            // #AARRGGBB and three-digit colours are not partly matched. Matches are uppercased
            // before lookup, so #c0c8dc finds #C0C8DC. Unmatched colours keep their original text
            // and case. Because replacement happens in one pass, a dark value that equals another
            // light key is not swapped a second time.
            var pares = _ParesEscuro();
            // Uma passada só, cor a cor (#RRGGBB inteiro; &#123456; de caractere fica de fora).
            return Regex.Replace(xaml, "(?<!&)#[0-9A-Fa-f]{6}(?![0-9A-Fa-f])",
                m => pares.TryGetValue(m.Value.ToUpperInvariant(), out string escuro) ? escuro : m.Value);
        }

        // Cor clara de cada token do ArtemisTheme -> valor do token (lido com o tema escuro ativo).
        // Token com a mesma cor clara de outro já listado usa o primeiro (FundoCard, NavFundo, InputBorda,
        // Sidebar, FundoSecaoSutil...). Fora da lista: #F0F2F8 e #FFFFFF (FundoJanela, FundoConteudo...),
        // porque no escuro são os valores de TextoTitulo e TextoCabecalho, que os callers já interpolam no XAML.
        private static Dictionary<string, string> _ParesEscuro()
        {
            // Keys must be uppercase six-digit colours because AplicarTema uppercases each match
            // before looking it up. The collection initializer calls Add, so listing the same
            // light colour twice throws an ArgumentException when the map is built. That is why
            // tokens sharing a light colour appear only once. Values are read from ArtemisTheme at
            // call time; for example, BtnPillOutline's #C0C8DC border becomes BordaHex in the dark
            // theme.
            return new Dictionary<string, string>
            {
                { "#E8EAF0", ArtemisTheme.FundoRodapeHex },
                { "#C0C8DC", ArtemisTheme.BordaHex },
                { "#C8D0E0", ArtemisTheme.BordaRodapeHex },
                { "#1E3A6A", ArtemisTheme.TextoTituloHex },
                { "#333333", ArtemisTheme.TextoCorpoHex },
                { "#888888", ArtemisTheme.TextoDicaHex },
                { "#E8ECF8", ArtemisTheme.NavAtivoFundoHex },
                { "#6B7888", ArtemisTheme.NavTextoHex },
                { "#222222", ArtemisTheme.InputTextoHex },
                { "#F8F9FB", ArtemisTheme.TabBarFundoHex },
                { "#00D9FF", ArtemisTheme.AccentHex },
                { "#6B4FA0", ArtemisTheme.AccentSecundarioHex },
                { "#1E50A0", ArtemisTheme.BotaoPrimarioHex },
                { "#0F1B3D", ArtemisTheme.TextoCabecalhoHex },
                { "#6B7280", ArtemisTheme.TextoCabecalhoSubHex },
                { "#E5E7EB", ArtemisTheme.BordaSutilHex },
                { "#F5F3FA", ArtemisTheme.BotaoOutlineFundoSutilHex },
                { "#ECFDF5", ArtemisTheme.StatusOkFundoHex },
                { "#047857", ArtemisTheme.StatusOkTextoHex },
                { "#FEF2F2", ArtemisTheme.StatusErroFundoHex },
                { "#B91C1C", ArtemisTheme.StatusErroTextoHex },
            };
        }
    }
}
