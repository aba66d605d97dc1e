/*
 * Finds plumbing fixture instances that carry at least one independent tag and numbers them in
 * sequence through a chosen parameter. Data flows from ColetarConexoes into Ordenar and then into
 * Aplicar, while ListarParametrosCandidatos supplies names the caller can offer for nomeParametro.
 * Aplicar calls Parameter.Set, so it must run inside an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.RenumerarConexoes
{
    public class ConexaoDetectada
    {
        public ElementId ElementoId;
        public string Nome;
        public XYZ Posicao;
        public double Elevacao;
        public string Familia;
        public List<ElementId> TagsAssociadas = new List<ElementId>();
    }

    /// <summary>
    /// Coleta as Plumbing Fixtures (caixas sanitárias) com tags, ordena por uma chave escolhida,
    /// e escreve uma sequência de N no parâmetro indicado.
    /// </summary>
    public static class RenumerarConexoesAction
    {
        /// <summary>
        /// Returns one entry per fixture reached from at least one tag, so untagged fixtures are
        /// never numbered; output order follows the dictionary and means nothing until Ordenar
        /// runs.
        /// </summary>
        public static List<ConexaoDetectada> ColetarConexoes(Document doc)
        {
            var fixtures = new FilteredElementCollector(doc)
                          .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                          .WhereElementIsNotElementType()
                          .ToDictionary(e => e.Id, e => e);

            var tagsPorFix = new Dictionary<ElementId, List<ElementId>>();
            foreach (IndependentTag tag in new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            {
                IList<ElementId> taggedIds = null;
                // Tags whose tagged-element query throws or returns null are skipped; only local
                // ids are read, so tags on linked-model elements never match.
                try { taggedIds = tag.GetTaggedLocalElementIds()?.ToList(); } catch { taggedIds = null; }
                if (taggedIds == null) continue;

                foreach (ElementId tid in taggedIds)
                {
                    if (!fixtures.ContainsKey(tid)) continue;
                    if (!tagsPorFix.TryGetValue(tid, out var lista))
                    {
                        lista = new List<ElementId>();
                        tagsPorFix[tid] = lista;
                    }
                    lista.Add(tag.Id);
                }
            }

            var resultado = new List<ConexaoDetectada>();
            foreach (var kvp in tagsPorFix)
            {
                Element fix = fixtures[kvp.Key];
                // Without a point location or bounding box, or if reading them throws, the item
                // keeps the origin and elevation 0 and sorts as if it stood there.
                XYZ pos = XYZ.Zero;
                double elev = 0;
                try
                {
                    if (fix.Location is LocationPoint lp) { pos = lp.Point; elev = lp.Point.Z; }
                    else if (fix is FamilyInstance fi)
                    {
                        var bb = fix.get_BoundingBox(null);
                        // Uses the bounding-box centre: Min (0,0,0) and Max (2,4,6) give (1,2,3)
                        // and elevation 3.
                        if (bb != null) { pos = (bb.Min + bb.Max) * 0.5; elev = pos.Z; }
                    }
                }
                catch { }

                string familia = "—";
                try
                {
                    if (fix is FamilyInstance fi2)
                        familia = fi2.Symbol?.Family?.Name ?? fix.Name;
                    else familia = fix.Name;
                }
                catch { }

                resultado.Add(new ConexaoDetectada
                {
                    ElementoId = fix.Id,
                    Nome = fix.Name,
                    Posicao = pos,
                    Elevacao = elev,
                    Familia = familia,
                    TagsAssociadas = kvp.Value,
                });
            }
            return resultado;
        }

        /// <summary>Devolve, em ordem alfabética, os parâmetros editáveis de texto ou inteiro das primeiras Plumbing Fixtures.</summary>
        public static List<string> ListarParametrosCandidatos(Document doc)
        {
            // Only the first 20 instances are sampled, so a parameter present solely on later
            // fixtures is not listed.
            var fixtures = new FilteredElementCollector(doc)
                          .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                          .WhereElementIsNotElementType()
                          .Take(20).ToList();
            // Case-insensitive, so names differing only by case collapse into the first spelling
            // seen.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var fix in fixtures)
            {
                foreach (Parameter p in fix.Parameters)
                {
                    if (p?.Definition == null || p.IsReadOnly) continue;
                    if (p.StorageType == StorageType.String || p.StorageType == StorageType.Integer)
                        set.Add(p.Definition.Name);
                }
            }
            return set.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Ordena as conexões conforme a ordem de renumeração escolhida.</summary>
        public static List<ConexaoDetectada> Ordenar(List<ConexaoDetectada> lista, OrdemRenumeracao ordem)
        {
            switch (ordem)
            {
                case OrdemRenumeracao.XY:
                    // Null positions count as 0; (1,5), (1,2), (0,9) sort to (0,9), (1,2), (1,5).
                    return lista.OrderBy(c => c.Posicao?.X ?? 0).ThenBy(c => c.Posicao?.Y ?? 0).ToList();
                case OrdemRenumeracao.YX:
                    return lista.OrderBy(c => c.Posicao?.Y ?? 0).ThenBy(c => c.Posicao?.X ?? 0).ToList();
                case OrdemRenumeracao.PorNivel:
                    return lista.OrderBy(c => c.Elevacao).ThenBy(c => c.Posicao?.X ?? 0).ThenBy(c => c.Posicao?.Y ?? 0).ToList();
                default:
                    // Any other value returns the same list instance unsorted.
                    return lista;
            }
        }

        /// <summary>Aplica a numeração definindo o parâmetro escolhido em cada conexão na ordem fornecida.</summary>
        public static int Aplicar(Document doc, List<ConexaoDetectada> ordenadas, string nomeParametro, string prefixo, int inicio)
        {
            // n advances only after a write, so skipped fixtures leave no gap: with inicio 1 and
            // prefixo "CX-", text parameters get CX-1, CX-2, while integer parameters get 1, 2 and
            // ignore the prefix.
            int n = inicio;
            int alterados = 0;
            foreach (var item in ordenadas)
            {
                Element fix = doc.GetElement(item.ElementoId);
                // Elements deleted since collection, lacking the named parameter, or holding it
                // read-only are skipped without taking a number.
                if (fix == null) continue;

                Parameter pm = fix.LookupParameter(nomeParametro);
                if (pm == null || pm.IsReadOnly) continue;

                try
                {
                    string valor = prefixo + n.ToString();
                    if (pm.StorageType == StorageType.String)
                        pm.Set(valor);
                    else if (pm.StorageType == StorageType.Integer)
                        pm.Set(n);
                    // For storage types other than text or integer nothing is written, yet the
                    // item is still counted and takes a number.
                    alterados++;
                    n++;
                }
                catch { }
            }
            return alterados;
        }
    }
}
