using Autodesk.Revit.DB;
using System;
using System.Linq;
using System.Windows.Controls;

namespace Artemis.FrontEnd.Familias.Actions;

/// <summary>
/// Action unica e reutilizavel para atualizar o painel de informacoes
/// da familia selecionada na lista.
///
/// Coleta todos os tipos da familia e popula o dropdown de preview E o
/// label de "tipos disponiveis".
/// </summary>
public static class AtualizarDadosFamiliaAction
{
    /// <summary>
    /// Atualiza o dropdown de preview E o label de tipos da familia
    /// selecionada. As referencias sao passadas por parametro porque
    /// a action vive fora da classe da janela.
    /// </summary>
    /// <param name="doc">Documento Revit em uso.</param>
    /// <param name="famSelecionada">Familia a ser atualizada.</param>
    /// <param name="cmbPreviewTipo">ComboBox do dropdown a popular
    /// (pode ser null).</param>
    /// <param name="lblTagTipo">TextBlock com a contagem de tipos
    /// (pode ser null).</param>
    public static void Execute(
        Document doc,
        Shared.FamiliaInfo famSelecionada,
        ComboBox cmbPreviewTipo,
        TextBlock lblTagTipo)
    {
        // A null selection leaves Tipos, the dropdown and the label untouched.
        if (famSelecionada == null) return;

        // Any exception is swallowed, so a failure leaves whatever state was reached, for example
        // Tipos already cleared.
        try
        {
            // Busca a Family fresca no documento atual
            var fam = new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .FirstOrDefault(f => f.Name == famSelecionada.Nome);

            // Lookup is by exact, case-sensitive name. If the family is no longer in the document,
            // Tipos keeps its old contents and neither control is refreshed.
            if (fam == null) return;

            // Reconstroi a lista de tipos do zero, sempre
            famSelecionada.Tipos.Clear();
            foreach (var symId in fam.GetFamilySymbolIds())
            {
                var sym = doc.GetElement(symId) as FamilySymbol;
                // Elements that are not a FamilySymbol, or that have no type name, yield an empty
                // string and are skipped. Tipos can therefore hold fewer entries than the family
                // has symbols.
                string nomeTipo = sym?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)
                    ?.AsString() ?? "";
                if (!string.IsNullOrEmpty(nomeTipo))
                    famSelecionada.Tipos.Add(nomeTipo);
            }
            famSelecionada.Tipos.Sort();

            // Atualiza dropdown de preview (se foi passado)
            if (cmbPreviewTipo != null)
            {
                // Preserva a selecao atual para nao "perder" o tipo que
                // o usuario estava visualizando.
                var tipoAtual = cmbPreviewTipo.SelectedItem?.ToString();

                cmbPreviewTipo.Items.Clear();
                cmbPreviewTipo.Items.Add("-- Nenhum --");

                // Items follow the sorted Tipos order, so Tipos index i is dropdown index i + 1.
                foreach (var tipo in famSelecionada.Tipos)
                    cmbPreviewTipo.Items.Add(tipo);

                // Restaura selecao se o tipo antigo ainda existe
                if (!string.IsNullOrEmpty(tipoAtual) &&
                    famSelecionada.Tipos.Contains(tipoAtual))
                {
                    // +1 porque index 0 e' "-- Nenhum --"
                    int novoIndex = famSelecionada.Tipos.IndexOf(tipoAtual) + 1;
                    // Example: Tipos = [A, B, C] and B was selected. B is Tipos index 1, so the
                    // dropdown index is 2.
                    cmbPreviewTipo.SelectedIndex = novoIndex;
                }
                else
                {
                    // Tipo antigo nao existe mais; volta para "Nenhum"
                    cmbPreviewTipo.SelectedIndex = 0;
                }
            }

            // Label de tipos disponiveis
            if (lblTagTipo != null)
            {
                lblTagTipo.Text = $"Tipos disponiveis: {famSelecionada.Tipos.Count}";
            }
        }
        catch
        {
            // Nao relançar aqui — um erro nunca deve derrubar o fluxo
            // principal da janela
        }
    }
}
