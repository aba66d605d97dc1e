namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Estilos comuns das janelas em XAML (inseridos dentro de um bloco Resources que já declara
    /// os xmlns) e a troca das cores claras pelas do tema ativo.
    /// </summary>
    public static class ArtemisStyles
    {
        private const string _Botao = @"
        <Style x:Key='Btn' TargetType='Button'>
            <Setter Property='FontFamily' Value='Segoe UI'/>
            <Setter Property='FontSize' Value='12'/>
            <Setter Property='FontWeight' Value='SemiBold'/>
            <Setter Property='BorderThickness' Value='1'/>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='Padding' Value='14,6'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}'
                                BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='{TEMPLATE_RAIO}' Padding='{TemplateBinding Padding}'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.85'/></Trigger>
                            <Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Opacity' Value='0.5'/></Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>";

        public static string ResourcesXaml =>
            _Botao.Replace("x:Key='Btn'", "x:Key='BtnPillPrimary'").Replace("{TEMPLATE_RAIO}", "16")
                  .Replace("<Setter Property='FontFamily'", $"<Setter Property='Background' Value='{ArtemisTheme.BotaoPrimarioHex}'/><Setter Property='Foreground' Value='White'/><Setter Property='BorderBrush' Value='{ArtemisTheme.BotaoPrimarioHex}'/><Setter Property='FontFamily'") +
            _Botao.Replace("x:Key='Btn'", "x:Key='BtnPillOutline'").Replace("{TEMPLATE_RAIO}", "16")
                  .Replace("<Setter Property='FontFamily'", $"<Setter Property='Background' Value='Transparent'/><Setter Property='Foreground' Value='{ArtemisTheme.BotaoPrimarioHex}'/><Setter Property='BorderBrush' Value='{ArtemisTheme.BordaHex}'/><Setter Property='FontFamily'") +
            _Botao.Replace("x:Key='Btn'", "x:Key='BtnAzul'").Replace("{TEMPLATE_RAIO}", "4")
                  .Replace("<Setter Property='FontFamily'", "<Setter Property='Background' Value='#1E78C8'/><Setter Property='Foreground' Value='White'/><Setter Property='BorderBrush' Value='#1E78C8'/><Setter Property='FontFamily'") +
            _Botao.Replace("x:Key='Btn'", "x:Key='BtnFechar'").Replace("{TEMPLATE_RAIO}", "4")
                  .Replace("<Setter Property='FontFamily'", $"<Setter Property='Background' Value='Transparent'/><Setter Property='Foreground' Value='{ArtemisTheme.TextoCorpoHex}'/><Setter Property='BorderBrush' Value='Transparent'/><Setter Property='FontFamily'");

        /// <summary>Troca as cores do tema claro escritas no XAML pelas do tema ativo.</summary>
        public static string AplicarTema(string xaml)
        {
            if (xaml == null || !ArtemisTheme.IsEscuro) return xaml;
            return xaml.Replace("#F0F2F8", ArtemisTheme.FundoJanelaHex)
                       .Replace("#FFFFFF", ArtemisTheme.FundoCardHex)
                       .Replace("#C0C8DC", ArtemisTheme.BordaHex)
                       .Replace("#1E3A6A", ArtemisTheme.TextoTituloHex)
                       .Replace("#333333", ArtemisTheme.TextoCorpoHex)
                       .Replace("#888888", ArtemisTheme.TextoDicaHex);
        }
    }
}
