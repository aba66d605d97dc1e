using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ProdutividadeArtemis.BuscarSubstituir
{
    /// <summary>
    /// Buscar/Substituir: acha os elementos cujos parâmetros atendem às condições (juntadas da
    /// esquerda para a direita por E/OU) e troca um texto num parâmetro escolhido desses elementos.
    /// </summary>
    public static class BuscarSubstituirAction
    {
        /// <summary>Nomes dos parâmetros dos elementos do modelo, em ordem alfabética.</summary>
        public static List<string> ListarParametros(Document doc)
        {
            return new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .SelectMany(e => e.Parameters.Cast<Parameter>())
                .Select(p => p.Definition?.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Elementos (não tipos) que atendem às condições.</summary>
        public static List<ElementId> Buscar(Document doc, IList<CondicaoFiltro> condicoes)
        {
            return new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => Atende(e, condicoes))
                .Select(e => e.Id)
                .ToList();
        }

        /// <summary>O elemento atende às condições? O conector de cada condição a junta ao resultado das
        /// anteriores (o da primeira não conta). Sem condições, nada atende.</summary>
        public static bool Atende(Element e, IList<CondicaoFiltro> condicoes)
        {
            if (condicoes == null || condicoes.Count == 0) return false;
            bool r = AtendeCondicao(e, condicoes[0]);
            for (int i = 1; i < condicoes.Count; i++)
            {
                bool c = AtendeCondicao(e, condicoes[i]);
                r = condicoes[i].Conector == ConectorLogico.E ? r && c : r || c;
            }
            return r;
        }

        /// <summary>Compara o valor do parâmetro (como texto, sem distinguir maiúsculas); elemento sem o
        /// parâmetro não atende.</summary>
        private static bool AtendeCondicao(Element e, CondicaoFiltro c)
        {
            Parameter p = string.IsNullOrWhiteSpace(c.Parametro) ? null : e.LookupParameter(c.Parametro);
            if (p == null) return false;
            string v = LerValor(p);
            string alvo = c.Valor ?? "";
            const StringComparison ic = StringComparison.OrdinalIgnoreCase;
            switch (c.Operador)
            {
                case OperadorCondicao.Igual: return string.Equals(v, alvo, ic);
                case OperadorCondicao.Diferente: return !string.Equals(v, alvo, ic);
                case OperadorCondicao.Contem: return v.IndexOf(alvo, ic) >= 0;
                case OperadorCondicao.NaoContem: return v.IndexOf(alvo, ic) < 0;
                case OperadorCondicao.ComecaCom: return v.StartsWith(alvo, ic);
                case OperadorCondicao.TerminaCom: return v.EndsWith(alvo, ic);
                default: return false;
            }
        }

        private static string LerValor(Parameter p) =>
            (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "";

        /// <summary>Troca <paramref name="buscar"/> por <paramref name="novo"/> (sem distinguir maiúsculas) no
        /// parâmetro de texto <paramref name="parametro"/> dos elementos, numa transação só.
        /// Devolve quantos elementos mudaram.</summary>
        public static int Substituir(Document doc, IEnumerable<ElementId> ids, string parametro, string buscar, string novo)
        {
            if (string.IsNullOrEmpty(buscar) || string.IsNullOrWhiteSpace(parametro)) return 0;
            int n = 0;
            using (Transaction t = new Transaction(doc, "Artemis - Buscar e Substituir"))
            {
                t.Start();
                foreach (ElementId id in ids)
                {
                    Parameter p = doc.GetElement(id)?.LookupParameter(parametro);
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) continue;
                    string v = p.AsString() ?? "";
                    if (v.IndexOf(buscar, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (p.Set(v.Replace(buscar, novo ?? "", StringComparison.OrdinalIgnoreCase))) n++;
                }
                t.Commit();
            }
            return n;
        }
    }
}
