/*
 * Sewer sizing form with one quantity field per appliance in EsgotoAction.APARELHOS, each labelled
 * with its UHC. Executar sends only the appliances with a positive quantity, together with the
 * chosen stretch type, to EsgotoAction.Dimensionar. It then prints the total, the minimum DN, the
 * standard, a line per item and any warnings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using DimensionamentoArtemis.Esgoto;

namespace Artemis.FrontEnd.Dimensionamento
{
    /// <summary>Esgoto sanitario: quantidade por aparelho (UHC, NBR 8160) e tipo de trecho → DN minimo.</summary>
    public class EsgotoModerna : JanelaCalculo
    {
        private readonly ComboBox _cbTrecho;
        /// <summary>
        /// Keying the fields by appliance lets Executar rebuild each ItemContribuicao straight from
        /// its field.
        /// </summary>
        private readonly Dictionary<AparelhoUHC, TextBox> _quantidades = new Dictionary<AparelhoUHC, TextBox>();

        public EsgotoModerna()
            : base("Dimensionamento de Esgoto", "UHC por aparelho e DN minimo do trecho (NBR 8160).", "Dimensionar")
        {
            // The list holds the enum values themselves, so Executar can cast SelectedItem back to
            // TipoTrechoEsgoto.
            _cbTrecho = CampoLista("Tipo de trecho", System.Enum.GetValues(typeof(TipoTrechoEsgoto)));
            foreach (AparelhoUHC a in EsgotoAction.APARELHOS)
                _quantidades[a] = CampoNumero(a.Nome + " (UHC " + a.UHC + ")", 0);
        }

        protected override void Executar()
        {
            // Quantities are truncated by the (int) cast, and zero or negative results are
            // dropped, so a field left at 0 never reaches Dimensionar.
            List<ItemContribuicao> itens = _quantidades
                .Select(kv => new ItemContribuicao { Aparelho = kv.Key, Quantidade = (int)Numero(kv.Value) })
                .Where(i => i.Quantidade > 0)
                .ToList();

            ResultadoDimensionamento r = EsgotoAction.Dimensionar(itens, (TipoTrechoEsgoto)_cbTrecho.SelectedItem);

            // A DiametroMinMm of 0 or less is shown as "-" instead of a diameter.
            string txt = "UHC total:   " + r.UHCTotal + "\n"
                       + "DN minimo:   " + (r.DiametroMinMm > 0 ? r.DiametroMinMm + " mm" : "-") + "\n"
                       + "Norma:       " + r.Norma + "\n";
            foreach (ItemContribuicao i in itens)
                txt += "\n  " + i.Quantidade + " x " + i.Aparelho.Nome + " = " + i.UHCTotal + " UHC";
            if (r.Avisos.Count > 0) txt += "\n\nAvisos:\n  • " + string.Join("\n  • ", r.Avisos);
            Resultado.Text = txt;
        }
    }
}
