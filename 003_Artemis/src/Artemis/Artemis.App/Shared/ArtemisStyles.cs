namespace Artemis.FrontEnd.Shared
{
    /// <summary>Recursos XAML compartilhados pelas janelas do ArtemisX (mesclados num ResourceDictionary).
    /// O XAML é escrito no tema claro; AplicarTema troca as cores claras pelas do tema escuro (ArtemisTheme).</summary>
    public static class ArtemisStyles
    {
        public static string ResourcesXaml =>
            "<Style x:Key='Btn' TargetType='Button'>"
          + "<Setter Property='Background' Value='#FFFFFF'/><Setter Property='Foreground' Value='#333333'/>"
          + "<Setter Property='BorderBrush' Value='#C0C8DC'/><Setter Property='Padding' Value='12,6'/>"
          + "<Setter Property='Cursor' Value='Hand'/></Style>";

        public static string AplicarTema(string xaml)
        {
            if (string.IsNullOrEmpty(xaml) || !ArtemisTheme.IsEscuro) return xaml;
            return xaml.Replace("#FFFFFF", ArtemisTheme.FundoCardHex)
                       .Replace("#333333", ArtemisTheme.TextoCorpoHex)
                       .Replace("#C0C8DC", ArtemisTheme.BordaHex);
        }
    }
}
