using System;
using System.Text.RegularExpressions;

namespace ListaMateriaisCore.CondicoesAvancadas
{
    /// <summary>
    /// Parseia a ChaveDicionario do Artemis_ListaMateriais.masterfile em componentes estruturados.
    ///
    /// Formato alvo da chave (separador " || "):
    ///   [ALERTA] NomeFamilia || Tipo || [descricao operando] || [Angulo (Diametro)]
    ///
    /// Exemplos validados contra ListaMateriaisCore/preferenciasPadrao/Artemis_ListaMateriais.masterfile:
    ///   - "Tubo || Tubo IsolSomFF || 90 (DN110) || 90 (DN110)"
    ///   - "Tubo || Tubo IsolSomFF || 110mm (DN100)"
    ///   - "Tubo || Tubo Isol || (DN 75)"
    ///   - "* Tubo Flexivel || PVC PVA || 250mm (DN 200)"
    ///   - "* Tubo || Pressurizado || 160mm (DN150) DI 150"
    ///   - "Tubo || GV (Super Ligeiro) || 110mm (DN100)"
    ///   - "Tubo || PVC (Super Ligeiro) Cones || DN75 - 110mm"
    ///   - "* Tubo || Conexões || DN125 e DN100"
    ///   - "Tubo || Acoplamento || Par de Flanges de 40 & 50mm DN40 & DN50"
    ///   - "** BSPT press 16 Bar || Tubo || DN32-1000"
    /// </summary>
    public class ChaveDicionarioParseada
    {
        /// <summary>
        /// Kept as received, or "" when the input is null. Every other string property starts as
        /// "", so callers never see null here.
        /// </summary>
        public string ChaveOriginal    { get; set; }
        public string NomeFamilia      { get; set; }
        public string NomeTipo         { get; set; }
        public string Angulo           { get; set; }
        public double AnguloNum        { get; set; }
        public string Diametro         { get; set; }
        public double DiametroNum      { get; set; }
        /// <summary>
        /// True when the first token starts with any character that is not an ASCII letter or
        /// digit, including a leading space. Those characters are dropped from NomeFamilia.
        /// </summary>
        public bool   TemPrefixoAlerta { get; set; }   // "Tubo", "* Tubo", "** Tubo"
    }

    public static class ChaveDicionarioParser
    {
        private const string SEPARADOR = " || ";

        /// <summary>
        /// Never returns null. Tokens after the fourth are ignored. With one or two tokens, Angulo
        /// and Diametro stay empty and both numbers are 0.
        /// </summary>
        public static ChaveDicionarioParseada Parsear(string chave)
        {
            var r = new ChaveDicionarioParseada
            {
                ChaveOriginal    = chave ?? "",
                NomeFamilia      = "",
                NomeTipo         = "",
                Angulo           = "",
                Diametro         = "",
                DiametroNum      = 0,
                TemPrefixoAlerta = false
            };
            if (string.IsNullOrEmpty(chave)) return r;

            string[] tokens = chave.Split(new string[] { SEPARADOR }, StringSplitOptions.None);

            // Token 1: NomeFamilia — pode ter prefixo de classificacao de alerta
            string tok1 = tokens.Length >= 1 ? (tokens[0] ?? "") : "";
            string tok2 = tokens.Length >= 2 ? (tokens[1] ?? "") : "";
            string tok3 = tokens.Length >= 3 ? (tokens[2] ?? "") : "";
            string tok4 = tokens.Length >= 4 ? (tokens[3] ?? "") : "";

            // Separa prefixo de alerta no token 1: tudo que vem ANTES da primeira letra alfanumerica
            string tokF = tok1;
            // For example, "** BSPT press 16 Bar" skips two characters, which gives NomeFamilia
            // "BSPT press 16 Bar".
            int inicio = 0;
            while (inicio < tokF.Length && !EhAlfanumerico(tokF[inicio])) inicio++;
            if (inicio > 0)
            {
                r.TemPrefixoAlerta = true;
                tokF = tokF.Substring(inicio);
            }
            r.NomeFamilia = tokF.Trim();

            // Token 2: NomeTipo
            r.NomeTipo = tok2.Trim();

            // Tokens 3 e 4: Angulo e Diametro. Com apenas 3 tokens, o terceiro eh o Diametro.
            if (tokens.Length >= 4)
            {
                r.Angulo   = tok3.Trim();
                r.Diametro = tok4.Trim();
            }
            else if (tokens.Length == 3)
            {
                r.Angulo   = "";
                r.Diametro = tok3.Trim();
            }
            else
            {
                r.Angulo   = "";
                r.Diametro = "";
            }

            // Takes the first unsigned number in the text. "90 (DN110)" gives 90, "(DN 75)" gives
            // 75, "DN32-1000" gives 32 and "1,5" gives 1.5. Empty text, no number or a regex
            // timeout gives 0, which looks the same as a real zero.
            r.DiametroNum = ExtrairPrimeiroNumero(r.Diametro);
            r.AnguloNum   = ExtrairPrimeiroNumero(r.Angulo);

            return r;
        }

        /// <summary>
        /// ASCII only, so an accented first letter such as 'É' counts as part of the alert prefix.
        /// </summary>
        private static bool EhAlfanumerico(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
        }

        /// <summary>
        /// Compilado uma vez (regex pesado — compilar a cada chamada eh caro, e esse parser roda
        /// por elemento pra CADA condicao do preset). Nao muda o resultado, so da velocidade.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _rxNumeroDiametro =
            new System.Text.RegularExpressions.Regex(@"[\d]+(?:[\.,]\d+)?",
                System.Text.RegularExpressions.RegexOptions.Compiled,
                TimeSpan.FromMilliseconds(50));

        private static double ExtrairPrimeiroNumero(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            try
            {
                System.Text.RegularExpressions.Match m = _rxNumeroDiametro.Match(s);
                if (!m.Success) return 0;
                double v;
                if (double.TryParse(m.Value.Replace(',', '.'),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out v))
                    return v;
            }
            catch { /* timeout ou erro → retorna 0 */ }
            return 0;
        }
    }
}
