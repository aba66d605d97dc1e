using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions;

/// <summary>
/// Action responsavel por carregar automaticamente as familias padrao
/// do ArtemisX em um projeto onde elas ainda NAO existem.
///
/// Lista de familias gerenciadas (atualmente 2):
/// <list type="bullet">
/// <item><c>ID.COLUNA - ARTEMIS.rfa</c></item>
/// <item><c>ID.CONEXÃO - ARTEMIS.rfa</c></item>
/// </list>
/// Para adicionar mais familias padrao, basta incluir uma nova
/// entrada em <see cref="_familiasPadrao"/>.
///
/// Caminho fonte: <c>W:\Meu Drive\Artemis\Artemis\Families\</c>.
/// Se o arquivo nao existir, a action ignora silenciosamente.
/// </summary>
public static class CarregarFamiliasPadraoAction
{
    /// <summary>
    /// Pasta padrao de origem das familias.
    /// </summary>
    internal static string _pastaPadrao = @"W:\Meu Drive\Artemis\Artemis\Families";

    /// <summary>
    /// Lista de familias padrao gerenciadas pela extensao. Cada entrada
    /// e' uma tupla com o nome interno da Family (exatamente como aparece
    /// na Project Browser do Revit) e o nome do arquivo .rfa (relativo a
    /// <see cref="_pastaPadrao"/>).
    /// </summary>
    private static readonly (string Nome, string ArquivoRfa)[] _familiasPadrao =
    {
        ("ID.COLUNA - ARTEMIS",   "ID.COLUNA - ARTEMIS.rfa"),
        ("ID.CONEXÃO - ARTEMIS",  "ID.CONEXÃO - ARTEMIS.rfa"),
    };

    /// <summary>
    /// Verifica cada entrada de <see cref="_familiasPadrao"/> e carrega
    /// no projeto as que ainda nao existem. Inicia/aborta transacoes
    /// internamente; se a familia ja esta' carregada, nao faz nada.
    /// </summary>
    /// <param name="doc">Documento Revit do projeto onde carregar.</param>
    public static void Execute(Document doc)
    {
        // A null document does nothing.
        if (doc == null) return;

        // Pre-coleta de todas as Families existentes no projeto UMA vez so
        var nomesExistentes = _ColetarNomesFamiliasExistentes(doc);

        // Each entry is checked against the name set gathered once before the loop.
        foreach (var (nome, arquivo) in _familiasPadrao)
        {
            // Se ja existe (compara pelo nome interno da Family), pula
            if (nomesExistentes.Contains(nome)) continue;

            // Tenta localizar o .rfa na pasta padrao. Se nao achar,
            // ignora essa familia em vez de derrubar todo o load.
            string caminho = Path.Combine(_pastaPadrao, arquivo);
            // A missing .rfa skips only this entry; the remaining entries are still tried.
            if (!File.Exists(caminho)) continue;

            // Each family gets its own transaction, so one failed load does not undo the others.
            try
            {
                // Nome descritivo aparece em Edit > Undo (Ctrl+Z)
                using var t = new Transaction(doc, "ArtemisX — Carregar Familia Padrao");
                t.Start();

                Family loaded;
                bool ok = doc.LoadFamily(
                    caminho,
                    new FamilyLoadOptions(),
                    out loaded);

                // A false result means nothing was loaded. The rollback closes the transaction so
                // the next entry can start its own.
                if (ok)
                    t.Commit();
                else
                    t.RollBack();
            }
            catch (Exception)
            {
                // Falha silenciosa de proposito: o load desta familia e'
                // best-effort.
            }
        }
    }

    /// <summary>
    /// Coleta os nomes de todas as Families ja carregadas no documento.
    /// </summary>
    /// <param name="doc">Documento Revit.</param>
    /// <returns>Conjunto dos nomes das Families presentes.</returns>
    private static HashSet<string> _ColetarNomesFamiliasExistentes(Document doc)
    {
        // The set is case-insensitive, matching how Execute decides whether a family already
        // exists.
        var nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (Family fam in new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>())
            {
                if (!string.IsNullOrEmpty(fam.Name))
                    nomes.Add(fam.Name);
            }
        }
        catch
        {
            // Se algo der errado na coleta, segue com HashSet vazio
        }
        // If collection failed, the set is empty and every default family whose .rfa exists is
        // passed to LoadFamily.
        return nomes;
    }
}
