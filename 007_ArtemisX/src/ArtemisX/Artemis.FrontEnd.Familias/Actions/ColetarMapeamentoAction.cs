using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Artemis.FrontEnd.Familias.Actions;

/// <summary>
/// Action para coletar o mapeamento de familias atual da UI.
/// </summary>
public static class ColetarMapeamentoAction
{
    /// <summary>
    /// Keys are discipline names. A discipline missing from cmbDisc, or with index 0 selected, gets
    /// no entry, so the result can be empty.
    /// </summary>
    public static Dictionary<string, string> Execute(
        string[] disciplinas,
        Dictionary<string, ComboBox> cmbDisc)
    {
        var mapeamentos = new Dictionary<string, string>();

        foreach (var disc in disciplinas)
        {
            if (cmbDisc.TryGetValue(disc, out var cmbDiscInner) && cmbDiscInner.SelectedIndex > 0)
            {
                string nomeFam = cmbDiscInner.SelectedItem?.ToString() ?? "";
                if (!string.IsNullOrEmpty(nomeFam))
                {
                    // Troca o sufixo final "Sobe"/"Desce" (e os espacos e
                    // hifens antes dele) por " - {sentido}". Exemplo:
                    //   "ID.COLUNA - ARTEMIS - 3535 Sobe" → "ID.COLUNA - ARTEMIS - 3535 - {sentido}"
                    string nomeFamComSentido = nomeFam;
                    if (nomeFam.EndsWith("Sobe", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // TrimEnd also strips hyphens. Both "X - Sobe" and "X Sobe" become "X -
                        // {sentido}". The suffix match ignores case, so "SOBE" counts too.
                        nomeFamComSentido = nomeFam.Substring(0, nomeFam.Length - "Sobe".Length)
                            .TrimEnd(' ', '-') + " - {sentido}";
                    }
                    else if (nomeFam.EndsWith("Desce", System.StringComparison.OrdinalIgnoreCase))
                    {
                        nomeFamComSentido = nomeFam.Substring(0, nomeFam.Length - "Desce".Length)
                            .TrimEnd(' ', '-') + " - {sentido}";
                    }
                    // Names ending in neither suffix are stored unchanged.
                    mapeamentos[disc] = nomeFamComSentido;
                }
            }
        }

        return mapeamentos;
    }
}
