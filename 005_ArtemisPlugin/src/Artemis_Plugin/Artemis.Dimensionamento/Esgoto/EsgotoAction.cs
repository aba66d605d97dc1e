/*
 * Finds the minimum sewer pipe diameter for a group of fixtures. Each ItemContribuicao multiplies
 * a fixture's UHC by its quantity, and Dimensionar sums these and looks the total up in the table
 * for the chosen segment type. Each lookup walks a table ordered by rising capacity and returns
 * the first diameter whose limit covers the total, or 0 when the total is beyond the last row. The
 * result carries the total, the diameter, the table cited and any warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DimensionamentoArtemis.Esgoto
{
    public class AparelhoUHC
    {
        public string Nome;
        public int    UHC;
        public int    DiametroMinRamalMm;
    }

    public class ItemContribuicao
    {
        public AparelhoUHC Aparelho;
        public int Quantidade;
        /// <summary>
        /// A null fixture counts as 0, and a negative quantity is clamped to 0.
        /// </summary>
        public int UHCTotal => (Aparelho?.UHC ?? 0) * Math.Max(0, Quantidade);
    }

    public class ResultadoDimensionamento
    {
        public int UHCTotal;
        public int DiametroMinMm;
        public string Norma;
        public List<string> Avisos = new List<string>();
    }

    public static class EsgotoAction
    {
        /// <summary>
        /// Catálogo NBR 8160:1999 — UHC (Unidade Hunter de Contribuição).
        /// </summary>
        public static readonly List<AparelhoUHC> APARELHOS = new List<AparelhoUHC>
        {
            new AparelhoUHC { Nome = "Bacia sanitária",            UHC = 6,  DiametroMinRamalMm = 100 },
            new AparelhoUHC { Nome = "Bidê",                       UHC = 1,  DiametroMinRamalMm = 40  },
            new AparelhoUHC { Nome = "Chuveiro residencial",       UHC = 2,  DiametroMinRamalMm = 40  },
            new AparelhoUHC { Nome = "Chuveiro coletivo",          UHC = 4,  DiametroMinRamalMm = 40  },
            new AparelhoUHC { Nome = "Lavatório residencial",      UHC = 1,  DiametroMinRamalMm = 40  },
            new AparelhoUHC { Nome = "Lavatório coletivo",         UHC = 2,  DiametroMinRamalMm = 40  },
            new AparelhoUHC { Nome = "Mictório autoaspirante",     UHC = 4,  DiametroMinRamalMm = 75  },
            new AparelhoUHC { Nome = "Mictório - válvula descarga", UHC = 2, DiametroMinRamalMm = 75  },
            new AparelhoUHC { Nome = "Mictório - caixa descarga",  UHC = 2,  DiametroMinRamalMm = 50  },
            new AparelhoUHC { Nome = "Pia de cozinha residencial", UHC = 3,  DiametroMinRamalMm = 50  },
            new AparelhoUHC { Nome = "Pia cozinha industrial",     UHC = 5,  DiametroMinRamalMm = 75  },
            new AparelhoUHC { Nome = "Máquina de lavar louça",     UHC = 2,  DiametroMinRamalMm = 50  },
            new AparelhoUHC { Nome = "Máquina de lavar roupa",     UHC = 3,  DiametroMinRamalMm = 50  },
            new AparelhoUHC { Nome = "Tanque de lavar",            UHC = 3,  DiametroMinRamalMm = 40  },
            new AparelhoUHC { Nome = "Banheira",                   UHC = 2,  DiametroMinRamalMm = 40  },
            new AparelhoUHC { Nome = "Banheira hidromassagem",     UHC = 3,  DiametroMinRamalMm = 40  },
            new AparelhoUHC { Nome = "Ducha higiênica",            UHC = 1,  DiametroMinRamalMm = 40  },
            new AparelhoUHC { Nome = "Bebedouro",                  UHC = 1,  DiametroMinRamalMm = 40  },
            new AparelhoUHC { Nome = "Ralo sifonado pequeno (∅75)", UHC = 2, DiametroMinRamalMm = 75  },
            new AparelhoUHC { Nome = "Ralo sifonado grande (∅100)", UHC = 3, DiametroMinRamalMm = 100 },
        };

        // tabela 4 da NBR 8160: tubo de queda (UHC → DN mínimo)
        private static readonly (int dn, int uhcMax)[] TABELA4 =
        {
            (75, 30),    (100, 240),   (150, 960),   (200, 2200),  (250, 3800),  (300, 6000)
        };

        // tabela 5: coletor predial / sub-coletor (UHC → DN, sub-coletor i=2%)
        private static readonly (int dn, int uhcSubColetor, int uhcColetor)[] TABELA5 =
        {
            (100, 180,  240),
            (150, 700,  960),
            (200, 1600, 2200),
            (250, 2900, 3800),
            (300, 4600, 6000),
            (400, 10000, 12000),
        };

        private static readonly (int dn, int uhcMax)[] TABELA_RAMAL =
        {
            (40, 3),    (50, 6),    (75, 20),   (100, 160), (150, 620)
        };

        /// <summary>
        /// Calcula DN mínimo conforme tipo de trecho.
        /// </summary>
        public static ResultadoDimensionamento Dimensionar(IEnumerable<ItemContribuicao> itens, TipoTrechoEsgoto tipo)
        {
            var r = new ResultadoDimensionamento();
            // A null list returns at once with a warning, leaving the total and diameter at 0 and
            // Norma unset.
            if (itens == null) { r.Avisos.Add("Sem contribuicoes."); return r; }
            // Null items and items without a fixture are skipped.
            r.UHCTotal = itens.Where(i => i?.Aparelho != null).Sum(i => i.UHCTotal);

            // Stays 0 for a segment type outside the four cases, which then triggers the capacity
            // warning.
            int dnMin = 0;
            switch (tipo)
            {
                case TipoTrechoEsgoto.Ramal:
                    // Example: 4 UHC is over the limit of 3 for DN 40 and within the limit of 6
                    // for DN 50, so the result is DN 50.
                    dnMin = _MenorDN(TABELA_RAMAL, r.UHCTotal);
                    r.Norma = "NBR 8160 - Tabela 3/Anexo: Ramal de descarga/esgoto";
                    break;
                case TipoTrechoEsgoto.SubColetor:
                    // Sub-collector and building collector share TABELA5 but read different limit
                    // columns. For example, 200 UHC gives DN 150 here but DN 100 for a building
                    // collector.
                    dnMin = _MenorDNSub(r.UHCTotal);
                    r.Norma = "NBR 8160 - Tabela 5: Sub-coletor (i ≥ 2%)";
                    break;
                case TipoTrechoEsgoto.ColetorPredial:
                    dnMin = _MenorDNColetor(r.UHCTotal);
                    r.Norma = "NBR 8160 - Tabela 5: Coletor predial (i ≥ 2%)";
                    break;
                case TipoTrechoEsgoto.TuboQueda:
                    dnMin = _MenorDN(TABELA4, r.UHCTotal);
                    r.Norma = "NBR 8160 - Tabela 4: Tubo de queda";
                    break;
            }

            // DN mínimo do aparelho maior no trecho
            int dnAparelhoMin = itens.Where(i => i?.Aparelho != null && i.Quantidade > 0)
                                     .Select(i => i.Aparelho.DiametroMinRamalMm)
                                     .DefaultIfEmpty(0).Max();
            // For branch segments only, the diameter is raised to the largest fixture minimum
            // among items with a positive quantity. For example, one toilet is 6 UHC, which the
            // table maps to DN 50, but its 100 mm minimum makes the result DN 100. A 0 from the
            // table is kept, so the warning still fires.
            if (tipo == TipoTrechoEsgoto.Ramal && dnMin > 0 && dnAparelhoMin > dnMin) dnMin = dnAparelhoMin;

            r.DiametroMinMm = dnMin;

            // A total of 0 still maps to the smallest listed DN, so this warning appears only for
            // totals beyond the table or for an unmatched segment type.
            if (dnMin == 0)
                r.Avisos.Add("UHC excede a capacidade tabelada — verificar projeto.");
            return r;
        }

        /// <summary>
        /// Used with both TABELA_RAMAL and TABELA4. Their tuple element names differ, but the
        /// element positions and types match, so both convert to this parameter.
        /// </summary>
        private static int _MenorDN((int dn, int uhc)[] tabela, int uhc)
        {
            foreach (var c in tabela) if (uhc <= c.uhc) return c.dn;
            return 0; // excede
        }
        private static int _MenorDNSub(int uhc)
        {
            foreach (var c in TABELA5) if (uhc <= c.uhcSubColetor) return c.dn;
            return 0;
        }
        private static int _MenorDNColetor(int uhc)
        {
            foreach (var c in TABELA5) if (uhc <= c.uhcColetor) return c.dn;
            return 0;
        }
    }
}
