/*
 * Writes the two project memorials, a calculation memorial and a descriptive one, as RTF files.
 * DadosMemorial holds the user's identification data, system flags and sizing figures. Each
 * MemorialAction generator reads it and appends headings, key-value lines, bullets and paragraphs
 * to a fresh RtfBuilder in a fixed section order, with some content depending on the flags, then
 * writes the result to the given path. RtfBuilder accumulates RTF markup and escapes text so every
 * character it emits is ASCII, which is what lets the generators write with ASCII encoding. Build
 * must be the last call on a builder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using DimensionamentoArtemis.AguaQuente;

namespace DimensionamentoArtemis.Memoriais
{
    /// <summary>
    /// Dados de entrada para geração dos memoriais (preenchidos pelo usuário na GUI).
    /// </summary>
    public class DadosMemorial
    {
        /// <summary>
        /// Text fields start empty rather than null, though AddKV and _Escape would also turn null
        /// into empty output.
        /// </summary>
        public string NomeProjeto = "";
        public string Endereco = "";
        public string Cliente = "";
        public string Responsavel = "";
        public string Cidade = "";
        /// <summary>
        /// Evaluated when the object is created; in this custom format '/' stands for the current
        /// culture's date separator, so a culture whose separator is '-' prints dashes instead.
        /// </summary>
        public string DataReferencia = DateTime.Now.ToString("dd/MM/yyyy");

        // sistemas em uso (flags)
        public bool TemAguaFria = true;
        /// <summary>
        /// TemAguaFria, TemEsgoto and TemPluvial default to true and the rest to false; each flag
        /// adds its bullet and, where one exists, its section or paragraph in the generators.
        /// </summary>
        public bool TemAguaQuente = false;
        public bool TemEsgoto = true;
        public bool TemPluvial = true;
        public bool TemIncendio = false;
        public bool TemGas = false;

        // números para o memorial de cálculo
        public int NumeroPessoas = 4;
        /// <summary>
        /// Multiplied by NumeroPessoas in the calculation memorial: with the defaults, 4 × 200
        /// gives 800 L per day and 1600 L for two days.
        /// </summary>
        public double ConsumoPerCapitaLDia = 200;
        /// <summary>
        /// A reservoir volume of zero or less is left out of section 4, and the total line appears
        /// only when the three volumes sum above zero.
        /// </summary>
        public double VolumeReservatorioInferiorL = 0;
        public double VolumeReservatorioSuperiorL = 0;
        public double VolumeReservaIncendioL = 0;
        /// <summary>
        /// Printed only when above zero and only if TemPluvial is set; CidadeIDF, when non-empty,
        /// follows in parentheses, so 150 with a city name gives "150 mm/h (city)".
        /// </summary>
        public double IntensidadePluvial = 0;
        public string CidadeIDF = "";
    }

    public static class MemorialAction
    {
        /// <summary>
        /// Builds the calculation memorial in eight numbered sections and returns destino
        /// unchanged; numbers are concatenated with the current culture's formatting, so 1.5 may
        /// print as 1,5.
        /// </summary>
        public static string GerarMemorialCalculo(Document doc, DadosMemorial d, string destino)
        {
            var rtf = new RtfBuilder();

            rtf.AddTitle("MEMORIAL DE CÁLCULO");
            rtf.AddSubtitle("Projeto Hidrossanitario");
            rtf.AddBlank();

            rtf.AddSection("1. Identificação do Projeto");
            rtf.AddKV("Projeto", d.NomeProjeto);
            rtf.AddKV("Endereço", d.Endereco);
            rtf.AddKV("Cliente", d.Cliente);
            rtf.AddKV("Cidade", d.Cidade);
            rtf.AddKV("Responsavel", d.Responsavel);
            rtf.AddKV("Data", d.DataReferencia);

            rtf.AddSection("2. Sistemas Projetados");
            // The names are gathered into a list first and then emitted as bullets in the same
            // order; with every flag off, section 2 has a heading and no items.
            var sistemas = new List<string>();
            if (d.TemAguaFria) sistemas.Add("Agua Fria (NBR 5626)");
            if (d.TemAguaQuente) sistemas.Add("Agua Quente (NBR 7198)");
            if (d.TemEsgoto) sistemas.Add("Esgoto Sanitario (NBR 8160)");
            if (d.TemPluvial) sistemas.Add("Aguas Pluviais (NBR 10844)");
            if (d.TemIncendio) sistemas.Add("Incendio (NBR 13714/IT 22-CBPM)");
            if (d.TemGas) sistemas.Add("Gas Combustivel (NBR 15526)");
            foreach (var s in sistemas) rtf.AddBullet(s);

            rtf.AddSection("3. Dados de Calculo");
            rtf.AddKV("Numero de pessoas", d.NumeroPessoas.ToString());
            rtf.AddKV("Consumo per capita", d.ConsumoPerCapitaLDia + " L/dia");
            double consumoTotal = d.NumeroPessoas * d.ConsumoPerCapitaLDia;
            rtf.AddKV("Consumo total diario", consumoTotal + " L");
            rtf.AddKV("Consumo total (dois dias)", (consumoTotal * 2) + " L");

            rtf.AddSection("4. Reservatorios");
            if (d.VolumeReservatorioInferiorL > 0) rtf.AddKV("Reservatorio inferior", d.VolumeReservatorioInferiorL + " L");
            if (d.VolumeReservatorioSuperiorL > 0) rtf.AddKV("Reservatorio superior", d.VolumeReservatorioSuperiorL + " L");
            if (d.VolumeReservaIncendioL > 0) rtf.AddKV("Reserva de incendio", d.VolumeReservaIncendioL + " L");
            // Example: 10000 inferior, 5000 superior and 0 fire reserve give two lines plus a
            // total of 15000 L; with all three at zero, section 4 stays a bare heading.
            double total = d.VolumeReservatorioInferiorL + d.VolumeReservatorioSuperiorL + d.VolumeReservaIncendioL;
            if (total > 0) rtf.AddKV("VOLUME TOTAL RESERVA", total + " L");

            rtf.AddSection("5. Metodo de Calculo");
            // This method paragraph and the formula below are written whatever TemAguaFria says;
            // only the sewage and rainwater paragraphs depend on their flags.
            rtf.AddPara("O dimensionamento do sistema de agua fria foi realizado pelo metodo dos pesos relativos (NBR 5626), onde cada peca de utilizacao tem um peso e a vazao maxima provavel e calculada por:");
            // The × and √ signs are above 127, so _Escape turns them into Unicode escapes that
            // keep the file ASCII.
            rtf.AddFormula("Q = 0,3 × √ΣP    (L/s)");
            rtf.AddPara("Onde Q e a vazao maxima provavel (L/s) e ΣP e o somatorio dos pesos relativos das pecas alimentadas pelo trecho.");
            if (d.TemEsgoto)
            {
                rtf.AddPara("O dimensionamento do esgoto sanitario foi feito pelo metodo das UHCs (Unidades Hunter de Contribuicao) conforme NBR 8160 Tabelas 3, 4 e 5.");
            }
            if (d.TemPluvial)
            {
                rtf.AddPara("O dimensionamento pluvial seguiu a NBR 10844 com a vazao calculada por Q = I × A / 60, onde I e a intensidade pluviometrica (mm/h) e A e a area de contribuicao (m²).");
                if (d.IntensidadePluvial > 0)
                    rtf.AddKV("Intensidade pluviometrica adotada", d.IntensidadePluvial + " mm/h" + (string.IsNullOrEmpty(d.CidadeIDF) ? "" : " (" + d.CidadeIDF + ")"));
            }

            rtf.AddSection("6. Materiais Empregados");
            rtf.AddBullet("Agua Fria: PVC Soldavel marrom (Tigre/Amanco) ou similar — JS classe PN 750 kPa");
            rtf.AddBullet("Agua Quente: CPVC (Aquatherm) ou PEX — JS classe PN 1500 kPa");
            rtf.AddBullet("Esgoto: PVC Serie Normal (Tigre/Amanco) — ponta e bolsa com anel de borracha");
            rtf.AddBullet("Pluvial: PVC Serie Reforçada ou PVC esgoto, conforme demanda");

            rtf.AddSection("7. Componentes do Projeto Revit");
            // Contagem real dos elementos no modelo para rastreabilidade
            try
            {
                // Pipe is an instance class, so OfClass alone yields only placed pipes;
                // GetElementCount counts matches without collecting them into a list.
                int nTubos = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Plumbing.Pipe)).GetElementCount();
                // Categories hold both element types and instances, so
                // WhereElementIsNotElementType keeps the counts to placed elements.
                int nConexoes = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_PipeFitting).WhereElementIsNotElementType().GetElementCount();
                int nAcessorios = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_PipeAccessory).WhereElementIsNotElementType().GetElementCount();
                int nPecas = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType().GetElementCount();
                // These lines are reached only when all four counts succeed; any exception is
                // swallowed by the empty catch, leaving section 7 as a bare heading.
                rtf.AddKV("Tubos no modelo", nTubos.ToString());
                rtf.AddKV("Conexoes no modelo", nConexoes.ToString());
                rtf.AddKV("Acessorios no modelo", nAcessorios.ToString());
                rtf.AddKV("Pecas hidrossanitarias", nPecas.ToString());
            }
            catch { }

            rtf.AddSection("8. Normas e Referencias");
            rtf.AddBullet("ABNT NBR 5626 — Sistemas prediais de agua fria");
            rtf.AddBullet("ABNT NBR 7198 — Sistemas prediais de agua quente");
            rtf.AddBullet("ABNT NBR 8160 — Sistemas prediais de esgoto sanitario");
            rtf.AddBullet("ABNT NBR 10844 — Instalacoes prediais de aguas pluviais");
            rtf.AddBullet("ABNT NBR 13714 — Sistemas de hidrantes para combate a incendio");
            rtf.AddBullet("ABNT NBR 15526 — Redes de distribuicao interna para gases combustiveis");

            rtf.AddBlank();
            rtf.AddPara("________________________________________");
            rtf.AddPara(d.Responsavel);
            rtf.AddPara("Responsavel Tecnico");

            // ASCII encoding suffices because RtfBuilder escapes every character above 127; an
            // existing file at destino is overwritten, and write errors propagate to the caller.
            File.WriteAllText(destino, rtf.Build(), System.Text.Encoding.ASCII);
            return destino;
        }

        /// <summary>
        /// Same identification section as the calculation memorial, followed by prose sections
        /// chosen by the flags. Section numbers are fixed, so an unselected system leaves a gap:
        /// without hot water, section 4 is followed by 6. TemGas adds only a bullet and no section.
        /// </summary>
        public static string GerarMemorialDescritivo(Document doc, DadosMemorial d, string destino)
        {
            var rtf = new RtfBuilder();

            rtf.AddTitle("MEMORIAL DESCRITIVO");
            rtf.AddSubtitle("Projeto Hidrossanitario");
            rtf.AddBlank();

            rtf.AddSection("1. Identificação do Projeto");
            rtf.AddKV("Projeto", d.NomeProjeto);
            rtf.AddKV("Endereço", d.Endereco);
            rtf.AddKV("Cliente", d.Cliente);
            rtf.AddKV("Cidade", d.Cidade);
            rtf.AddKV("Responsavel", d.Responsavel);
            rtf.AddKV("Data", d.DataReferencia);

            rtf.AddSection("2. Objetivo");
            // Name and address are spliced into the sentence before escaping, so braces,
            // backslashes or accents in them are escaped along with the rest.
            rtf.AddPara("Este memorial descritivo tem por finalidade apresentar a concepcao, os criterios adotados e os materiais empregados no projeto hidrossanitario da edificacao denominada \"" + d.NomeProjeto + "\", localizada em " + d.Endereco + ".");

            rtf.AddSection("3. Sistemas Projetados");
            rtf.AddPara("Foram projetados os seguintes sistemas hidrossanitarios:");
            if (d.TemAguaFria) rtf.AddBullet("Sistema de distribuicao de agua fria");
            if (d.TemAguaQuente) rtf.AddBullet("Sistema de distribuicao de agua quente");
            if (d.TemEsgoto) rtf.AddBullet("Sistema de coleta e afastamento de esgoto sanitario");
            if (d.TemPluvial) rtf.AddBullet("Sistema de drenagem de aguas pluviais");
            if (d.TemIncendio) rtf.AddBullet("Sistema de hidrantes para combate a incendio");
            if (d.TemGas) rtf.AddBullet("Sistema de distribuicao de gas combustivel");

            if (d.TemAguaFria)
            {
                rtf.AddSection("4. Agua Fria");
                rtf.AddPara("O sistema de agua fria foi concebido em sistema de distribuicao indireta com reservatorio inferior e superior, atendendo a NBR 5626. A alimentacao do reservatorio inferior e feita pela rede publica, com bombeamento ao reservatorio superior por bombas centrifugas, equipadas com automatismo de boia de nivel e protecao por sensor de falta de fase e nivel minimo. Os ramais de distribuicao seguem pelos shafts e descem ate os ambientes de utilizacao, com registros de manobra individualizados.");
                rtf.AddPara("O dimensionamento das tubulacoes foi realizado pelo metodo dos pesos relativos, conforme NBR 5626, garantindo as pressoes minimas e maximas regulamentares em cada peca de utilizacao.");
            }
            if (d.TemAguaQuente)
            {
                rtf.AddSection("5. Agua Quente");
                rtf.AddPara("O sistema de agua quente foi concebido com aquecimento centralizado e distribuicao por tubulacoes em CPVC ou PEX, atendendo a NBR 7198. O dimensionamento considerou o consumo per capita conforme o tipo de edificacao e o tempo de aquecimento definido para o reservatorio. O vaso de expansao foi dimensionado para absorver a dilatacao termica do volume contido no sistema.");
            }
            if (d.TemEsgoto)
            {
                rtf.AddSection("6. Esgoto Sanitario");
                rtf.AddPara("A coleta do esgoto sanitario e feita por aparelhos sanitarios, conduzida atraves de ramais de descarga, ramais de esgoto, tubos de queda, sub-coletores e coletor predial, ate a interligacao com a rede publica de esgoto. O sistema foi dimensionado pelo metodo das Unidades Hunter de Contribuicao (UHC) conforme NBR 8160, com ventilacao primaria e secundaria para garantir o equilibrio das pressoes nos fechos hidricos.");
            }
            if (d.TemPluvial)
            {
                rtf.AddSection("7. Aguas Pluviais");
                rtf.AddPara("A captacao das aguas pluviais e feita por calhas, condutores horizontais e verticais, com descarga em caixas de inspecao e posterior conducao a galeria publica, atendendo a NBR 10844. A intensidade pluviometrica de projeto foi adotada conforme as estatisticas locais de chuvas intensas, com tempo de retorno minimo de 5 anos.");
            }
            if (d.TemIncendio)
            {
                rtf.AddSection("8. Combate a Incendio");
                rtf.AddPara("O sistema de combate a incendio segue as exigencias do Corpo de Bombeiros estadual e da NBR 13714, prevendo reserva tecnica de incendio no reservatorio, rede de hidrantes/mangotinhos pressurizada por bomba autonoma com partida automatica em caso de queda de pressao, registros, hidrantes de parede e abrigos com mangueiras e esguichos conforme a classe de risco da edificacao.");
            }
            rtf.AddSection("9. Materiais");
            rtf.AddPara("Os materiais empregados foram especificados conforme as boas praticas e as exigencias das normas tecnicas vigentes, priorizando solucoes com longa durabilidade, facilidade de manutencao e disponibilidade no mercado nacional.");

            rtf.AddSection("10. Considerações Finais");
            rtf.AddPara("Toda a execucao deve obedecer rigorosamente ao projeto, aos detalhes construtivos e as orientacoes do responsavel tecnico. Qualquer alteracao em relacao ao projeto original devera ser previamente analisada e autorizada por escrito pelo projetista.");

            rtf.AddBlank();
            rtf.AddPara("________________________________________");
            rtf.AddPara(d.Responsavel);
            rtf.AddPara("Responsavel Tecnico");

            File.WriteAllText(destino, rtf.Build(), System.Text.Encoding.ASCII);
            return destino;
        }
    }

    /// <summary>
    /// Gera um arquivo RTF simples com formatação básica.
    /// </summary>
    public class RtfBuilder
    {
        /// <summary>
        /// Holds the whole document: each Add appends to it and returns this for chaining, and
        /// Build closes the outer group.
        /// </summary>
        private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder();

        public RtfBuilder()
        {
            _sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0\nouicompat\deflang1046");
            _sb.Append(@"{\fonttbl{\f0\fnil\fcharset0 Calibri;}{\f1\fnil\fcharset0 Arial;}}");
            // The color table starts with an empty entry, so cf0 is the automatic color and cf1
            // and cf2 select the two listed colors.
            _sb.Append(@"{\colortbl ;\red30\green41\blue59;\red100\green100\blue100;}");
            // fs22 is 11 pt, since RTF sizes are in half-points; uc1 declares one fallback
            // character after each Unicode escape, matching the '?' that _Escape appends.
            _sb.Append(@"\viewkind4\uc1\pard\sa200\sl276\slmult1\f0\fs22\lang22 ");
        }

        public RtfBuilder AddTitle(string t)
        {
            // pard resets paragraph formatting but not character formatting, so each element
            // switches bold, size and color back (b0, fs22, cf0) after its text; the title itself
            // is centered, bold, 18 pt, in color 1.
            _sb.Append(@"\pard\sa200\sl276\slmult1\qc\b\fs36\cf1 ");
            _sb.Append(_Escape(t));
            _sb.Append(@"\b0\fs22\cf0\par");
            return this;
        }

        public RtfBuilder AddSubtitle(string t)
        {
            // Italic 12 pt in color 2, centered; i0 ends the italic before the paragraph mark.
            _sb.Append(@"\pard\sa200\qc\i\fs24\cf2 ");
            _sb.Append(_Escape(t));
            _sb.Append(@"\i0\fs22\cf0\par");
            return this;
        }

        public RtfBuilder AddSection(string t)
        {
            _sb.Append(@"\pard\sa200\sl276\slmult1\b\fs26\cf1 ");
            _sb.Append(_Escape(t));
            _sb.Append(@"\b0\fs22\cf0\par");
            return this;
        }

        public RtfBuilder AddPara(string t)
        {
            // Justified body text in the default font and size; it sets no character formatting,
            // so nothing needs resetting.
            _sb.Append(@"\pard\sa200\sl276\slmult1\qj ");
            _sb.Append(_Escape(t));
            _sb.Append(@"\par");
            return this;
        }

        public RtfBuilder AddBullet(string t)
        {
            // Hanging indent in twips: the left edge is at 720 (0.5 in) and the first line is
            // pulled back 360, so the bullet sits left of the wrapped text.
            _sb.Append(@"\pard\fi-360\li720\sa120\bullet  ");
            _sb.Append(_Escape(t));
            _sb.Append(@"\par");
            return this;
        }

        public RtfBuilder AddKV(string k, string v)
        {
            // The key is bold and followed by a colon, the value is in regular weight, and a null
            // value prints as an empty string.
            _sb.Append(@"\pard\sa120\b ");
            _sb.Append(_Escape(k));
            _sb.Append(@": \b0  ");
            _sb.Append(_Escape(v ?? ""));
            _sb.Append(@"\par");
            return this;
        }

        public RtfBuilder AddFormula(string t)
        {
            // Switches to font f1, bold, 12 pt and centered, then back to f0 and 11 pt so later
            // text keeps the body font.
            _sb.Append(@"\pard\qc\sa200\f1\b\fs24 ");
            _sb.Append(_Escape(t));
            _sb.Append(@"\b0\f0\fs22\par");
            return this;
        }

        public RtfBuilder AddBlank()
        {
            // A bare par ends an empty paragraph, giving one blank line.
            _sb.Append(@"\par");
            return this;
        }

        public string Build()
        {
            // Closes the group opened by the header; calling Build again, or adding after it, puts
            // text after the closing brace.
            _sb.Append("}");
            return _sb.ToString();
        }

        private static string _Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder();
            foreach (char c in s)
            {
                if (c == '\\') sb.Append(@"\\");
                else if (c == '{') sb.Append(@"\{");
                else if (c == '}') sb.Append(@"\}");
                else if (c > 127) sb.Append(@"\u").Append((short)c).Append("?");
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
