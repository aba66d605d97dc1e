using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions;

/// <summary>
/// Action para coletar todas as familias do documento.
/// </summary>
public static class ColetarFamiliasAction
{
    /// <summary>
    /// Returns only annotation families, sorted by name. A family that throws while being read is
    /// dropped instead of aborting the whole list.
    /// </summary>
    public static List<FamiliaInfo> Execute(Document doc)
    {
        var famInfos = new List<FamiliaInfo>();

        var families = new FilteredElementCollector(doc)
            .OfClass(typeof(Family))
            .Cast<Family>();

        foreach (Family fam in families)
        {
            try
            {
                var symbolIds = fam.GetFamilySymbolIds();
                var firstSymId = symbolIds.FirstOrDefault();
                // Families with no symbols are skipped, because the category test below needs a
                // first symbol.
                if (firstSymId == null || firstSymId == ElementId.InvalidElementId)
                    continue;

                // Aceita apenas familias de Categoria de Anotação
                // (CategoryType.Annotation). Rejeita categoria NULL,
                // Model e qualquer outra.
                var firstSym = doc.GetElement(firstSymId) as FamilySymbol;
                // Only the first symbol's category decides whether the whole family is kept.
                if (firstSym?.Category == null) continue;

                // Aceita apenas Annotation, rejeita Model e qualquer outro
                if (firstSym.Category.CategoryType != CategoryType.Annotation)
                    continue;

                var famInfo = new FamiliaInfo
                {
                    Nome = fam.Name,
                    PrimeiroSimboloId = firstSymId
                };

                // Coleta todos os tipos da familia
                foreach (var symId in fam.GetFamilySymbolIds())
                {
                    var sym = doc.GetElement(symId) as FamilySymbol;
                    string nomeTipo = sym?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)
                        ?.AsString() ?? "";
                    if (!string.IsNullOrEmpty(nomeTipo))
                        famInfo.Tipos.Add(nomeTipo);
                }

                // Ordena os tipos em ordem alfabetica
                famInfo.Tipos.Sort();

                famInfos.Add(famInfo);
            }
            catch { }
        }

        // String ordering here and in Tipos.Sort uses the default culture-sensitive comparer.
        return famInfos.OrderBy(f => f.Nome).ToList();
    }
}
