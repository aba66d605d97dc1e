/*
 * Supplies the app's light and dark color tokens, as hex strings and as WPF brushes or colors. The
 * current theme is static state: it is read lazily from preferencias.cfg in the user's
 * ApplicationData\Artemis folder the first time Tema is read, or it is set through SetTema, which
 * raises TemaChanged. Every token property checks IsEscuro again on each access, so it reflects
 * the theme at the moment it is read. Brush properties build a new brush on each call. Callers
 * that keep a brush must read it again when TemaChanged fires.
 */
using System;
using System.Windows.Media;

namespace Artemis.FrontEnd.Shared
{
    public static class ArtemisTheme
    {
        /// <summary>
        /// Fixed brand purple reused by the dark-theme secondary accent, the dark primary button,
        /// the dark AccentGlowColor and RoxoMarcaBrush.
        /// </summary>
        public const string RoxoMarcaHex = "#7355C8";

        /// <summary>
        /// Raised only by SetTema after an accepted value. Loading the theme from disk never raises
        /// it.
        /// </summary>
        public static event Action TemaChanged;

        /// <summary>
        /// Stays "Claro" when the file is missing, has no tema= line, holds an unknown value or
        /// fails to read.
        /// </summary>
        private static string _tema = "Claro";
        /// <summary>
        /// Guards the disk read so it runs at most once. SetTema also sets it, so a later first
        /// read of Tema cannot overwrite an explicit choice with the file's value.
        /// </summary>
        private static bool   _lido = false;

        public static string Tema
        {
            // The first access triggers the file read, so even token properties can cause disk I/O
            // once.
            get { if (!_lido) _LerDoDisco(); return _tema; }
        }

        /// <summary>
        /// Exact, case-sensitive comparison. "escuro" counts as light.
        /// </summary>
        public static bool IsEscuro => Tema == "Escuro";

        public static void SetTema(string tema)
        {
            // Null, empty or differently cased values are dropped silently, and no event fires.
            if (tema != "Claro" && tema != "Escuro") return;
            // The choice is kept only in memory. Nothing here writes it back to preferencias.cfg.
            _tema = tema;
            _lido = true;
            // The event fires even when the new theme equals the old one. The null-conditional
            // call covers the case of no subscribers.
            TemaChanged?.Invoke();
        }

        // ---- Tokens (valores dependem do tema) ----

        public static string FundoJanelaHex  => IsEscuro ? "#0F0F12" : "#F0F2F8";
        /// <summary>
        /// Each access returns a new SolidColorBrush built from the hex chosen at that moment, so
        /// older brushes keep the old color.
        /// </summary>
        public static Brush FundoJanelaBrush => _Brush(FundoJanelaHex);

        public static string FundoConteudoHex => IsEscuro ? "#16161A" : "#FFFFFF";
        public static Brush FundoConteudoBrush => _Brush(FundoConteudoHex);

        public static string FundoCardHex => IsEscuro ? "#1A1A1F" : "#FFFFFF";
        public static Brush FundoCardBrush => _Brush(FundoCardHex);

        public static string FundoRodapeHex => IsEscuro ? "#121215" : "#E8EAF0";
        public static Brush FundoRodapeBrush => _Brush(FundoRodapeHex);

        public static string BordaHex => IsEscuro ? "#2A2A30" : "#C0C8DC";
        public static Brush BordaBrush => _Brush(BordaHex);

        public static string BordaRodapeHex => IsEscuro ? "#202024" : "#C8D0E0";
        public static Brush BordaRodapeBrush => _Brush(BordaRodapeHex);

        public static string TextoTituloHex => IsEscuro ? "#F0F2F8" : "#1E3A6A";
        public static Brush TextoTituloBrush => _Brush(TextoTituloHex);

        public static string TextoCorpoHex => IsEscuro ? "#D4D7E0" : "#333333";
        public static Brush TextoCorpoBrush => _Brush(TextoCorpoHex);

        public static string TextoDicaHex => IsEscuro ? "#8A90A5" : "#888888";
        public static Brush TextoDicaBrush => _Brush(TextoDicaHex);

        /// <summary>
        /// The same value in both themes, unlike most tokens.
        /// </summary>
        public static string TextoSidebarHex => "#C8BADC";
        public static Brush TextoSidebarBrush => _Brush(TextoSidebarHex);

        public static string NavAtivoFundoHex => IsEscuro ? "#1B2144" : "#E8ECF8";
        public static Brush NavAtivoFundoBrush => _Brush(NavAtivoFundoHex);

        public static string NavFundoHex => IsEscuro ? "#0A0E1A" : "#F0F2F8";
        public static Brush NavFundoBrush => _Brush(NavFundoHex);

        public static string NavTextoHex => IsEscuro ? "#9AA0B5" : "#6B7888";
        public static Brush NavTextoBrush => _Brush(NavTextoHex);

        public static string InputFundoHex => IsEscuro ? "#151A2E" : "#FFFFFF";
        public static Brush InputFundoBrush => _Brush(InputFundoHex);

        public static string InputBordaHex => IsEscuro ? "#2E3556" : "#C0C8DC";
        public static Brush InputBordaBrush => _Brush(InputBordaHex);

        public static string InputTextoHex => IsEscuro ? "#E8EAF2" : "#222222";
        public static Brush InputTextoBrush => _Brush(InputTextoHex);

        public static string TabBarFundoHex => IsEscuro ? "#0E1220" : "#F8F9FB";
        public static Brush TabBarFundoBrush => _Brush(TabBarFundoHex);

        public static string TabAtivoFundoHex => IsEscuro ? "#1B213C" : "#FFFFFF";
        public static Brush TabAtivoFundoBrush => _Brush(TabAtivoFundoHex);

        /// <summary>
        /// The dark accent equals the dark AccentCyanGlowColor and the light accent equals the
        /// light one, so the header glow matches the accent.
        /// </summary>
        public static string AccentHex => IsEscuro ? "#50A0E6" : "#00D9FF";
        public static Brush AccentBrush => _Brush(AccentHex);

        // ---- Cor secundária ----
        public static string AccentSecundarioHex => IsEscuro ? RoxoMarcaHex : "#6B4FA0";
        public static Brush AccentSecundarioBrush => _Brush(AccentSecundarioHex);

        /// <summary>
        /// In the dark theme the primary button takes the brand purple instead of the light theme's
        /// blue.
        /// </summary>
        public static string BotaoPrimarioHex => IsEscuro ? RoxoMarcaHex : "#1E50A0";
        public static Brush BotaoPrimarioBrush => _Brush(BotaoPrimarioHex);

        // ---- Animação: cor do destaque do cabeçalho ----
        public static Color AccentCyanGlowColor =>
            IsEscuro
                ? (Color)ColorConverter.ConvertFromString("#50A0E6")
                : (Color)ColorConverter.ConvertFromString("#00D9FF");

        // ---- Cabeçalho e sidebar ----

        public static string CabecalhoHex => IsEscuro ? "#1A1A1F" : "#FFFFFF";
        public static Brush CabecalhoBrush => _Brush(CabecalhoHex);

        public static string TextoCabecalhoHex => IsEscuro ? "#FFFFFF" : "#0F1B3D";
        public static Brush TextoCabecalhoBrush => _Brush(TextoCabecalhoHex);

        public static string TextoCabecalhoSubHex => IsEscuro ? "#A0A0A8" : "#6B7280";
        public static Brush TextoCabecalhoSubBrush => _Brush(TextoCabecalhoSubHex);

        public static string SidebarHex => IsEscuro ? "#16161A" : "#0F1B3D";
        public static Brush SidebarBrush => _Brush(SidebarHex);

        /// <summary>
        /// Text on accent backgrounds stays white in both themes.
        /// </summary>
        public static string TextoSobreAcentoHex => "#FFFFFF";
        public static Brush TextoSobreAcentoBrush => _Brush(TextoSobreAcentoHex);

        /// <summary>
        /// Mirrors AccentSecundarioHex: brand purple when dark, "#6B4FA0" when light.
        /// </summary>
        public static Color AccentGlowColor =>
            IsEscuro
                ? (Color)ColorConverter.ConvertFromString(RoxoMarcaHex)
                : (Color)ColorConverter.ConvertFromString("#6B4FA0");

        public static string FundoSecaoSutilHex => IsEscuro ? "#16161A" : "#F8F9FB";
        public static Brush FundoSecaoSutilBrush => _Brush(FundoSecaoSutilHex);

        public static string BordaSutilHex => IsEscuro ? "#26262C" : "#E5E7EB";
        public static Brush BordaSutilBrush => _Brush(BordaSutilHex);

        public static string BotaoOutlineFundoSutilHex => IsEscuro ? "#241B33" : "#F5F3FA";
        public static Brush BotaoOutlineFundoSutilBrush => _Brush(BotaoOutlineFundoSutilHex);

        public static string StatusOkFundoHex => IsEscuro ? "#0E2A20" : "#ECFDF5";
        public static Brush StatusOkFundoBrush => _Brush(StatusOkFundoHex);

        public static string StatusOkTextoHex => IsEscuro ? "#34D399" : "#047857";
        public static Brush StatusOkTextoBrush => _Brush(StatusOkTextoHex);

        public static string StatusErroFundoHex => IsEscuro ? "#3A1A1F" : "#FEF2F2";
        public static Brush StatusErroFundoBrush => _Brush(StatusErroFundoHex);

        public static string StatusErroTextoHex => IsEscuro ? "#F87171" : "#B91C1C";
        public static Brush StatusErroTextoBrush => _Brush(StatusErroTextoHex);

        // Cor da marca sempre roxa — quando precisa de cor de marca fixa independente do tema.
        public static Brush RoxoMarcaBrush => _Brush(RoxoMarcaHex);

        /// <summary>Lê o XAML de um realce de sintaxe trocando as cores do tema escuro pelas do claro.</summary>
        public static object AplicarSintaxeXaml(string xml) =>
            System.Windows.Markup.XamlReader.Parse(xml.Replace("#B0BEC5", TextoTituloHex).Replace("#C7D2FE", BotaoPrimarioHex));

        // ---- helpers de leitura ----

        private static void _LerDoDisco()
        {
            // This is set before the try, so a failed or missing file is not retried on every
            // later read of Tema.
            _lido = true;
            try
            {
                string pasta   = System.IO.Path.Combine(
                                     Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                     "Artemis");
                string arquivo = System.IO.Path.Combine(pasta, "preferencias.cfg");
                // A missing file leaves the default theme in place. Any I/O or parsing exception
                // is swallowed by the empty catch.
                if (!System.IO.File.Exists(arquivo)) return;

                foreach (string ln in System.IO.File.ReadAllLines(arquivo, System.Text.Encoding.UTF8))
                {
                    // Only a line that starts exactly with "tema=" matches, so leading spaces or
                    // other casing are skipped. For example, "tema= Escuro " yields " Escuro "
                    // after Substring(5), then "Escuro" after Trim.
                    if (ln.StartsWith("tema="))
                    {
                        string v = ln.Substring(5).Trim();
                        if (v == "Escuro") _tema = "Escuro";
                        else if (v == "Claro") _tema = "Claro";
                        // The first tema= line decides even when its value is unrecognized, and
                        // any later tema= lines are ignored.
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// ColorConverter throws on a malformed string. Each caller here passes a "#RRGGBB"
        /// literal, which parses to a fully opaque color.
        /// </summary>
        private static SolidColorBrush _Brush(string hex)
        {
            return new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex));
        }
    }
}
