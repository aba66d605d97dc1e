using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Coleta os PipingSystemType efetivamente EM USO no modelo e agrupa
    /// os tubos por sub-tipo (PipeType) + conta peças por sistema.
    /// </summary>
    public static class ColetarSistemasAtivosAction
    {
        /// <summary>
        /// Faz a varredura dos tubos do modelo (ou da vista) e retorna a lista
        /// de SistemaInfo prontos pra serem populados na grid da UI.
        /// </summary>
        public static List<SistemaInfo> Execute(Document doc, View view = null)
        {
            // Coleta todos os tubos do modelo e seus sistemas (via Pipe.MEPSystem).
            var pipes = (view != null
                    ? new FilteredElementCollector(doc, view.Id)
                    : new FilteredElementCollector(doc))
                .OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType()
                .ToElements()
                .Cast<Element>()
                .ToList();

            // Keyed by PipingSystemType id, so every MEPSystem of the same system type lands in
            // one row. Example: two separate circuits of one type, with 12 and 8 pipes, give a
            // single entry counting 20.
            var acc = new Dictionary<ElementId, _Acc>();

            foreach (var p in pipes)
            {
                ElementId sysTypeId = _GetSystemTypeId(p);
                // Pipes with no MEPSystem, or whose system can't be read, are left out entirely
                // and appear in no count.
                if (sysTypeId == null || sysTypeId == ElementId.InvalidElementId) continue;

                if (!acc.ContainsKey(sysTypeId))
                {
                    var systemType = doc.GetElement(sysTypeId) as PipingSystemType;
                    // The first pipe seen for a system type becomes its sample element for the
                    // colour lookup. An element that isn't a PipingSystemType falls back to "(sem
                    // nome)" and an empty classification.
                    acc[sysTypeId] = new _Acc
                    {
                        Nome = systemType?.Name ?? "(sem nome)",
                        Classificacao = systemType?.SystemClassification.ToString() ?? "",
                        Contagem = 0,
                        AmostraId = p.Id,
                        SubTipos = new Dictionary<ElementId, _SubAcc>(),
                        IdsAmostras = new List<long>(),
                    };
                }
                acc[sysTypeId].Contagem++;
                // Guarda os primeiros 20 IDs (pra PNG preview).
                if (acc[sysTypeId].IdsAmostras.Count < 20)
                    acc[sysTypeId].IdsAmostras.Add(p.Id.ValorId());

                // Sub-tipo (PipeType): tubos do mesmo sistema podem ter
                // PipeTypes diferentes.
                ElementId subTypeId = p.GetTypeId();
                // A pipe without a valid PipeType still counts toward the system total, so the
                // sub-type counts can add up to less than Contagem.
                if (subTypeId != null && subTypeId != ElementId.InvalidElementId)
                {
                    if (!acc[sysTypeId].SubTipos.TryGetValue(subTypeId, out _SubAcc sub))
                    {
                        var pipeType = doc.GetElement(subTypeId) as PipeType;
                        sub = new _SubAcc
                        {
                            Nome = pipeType?.Name ?? "(sem nome)",
                            Contagem = 0,
                            AmostraId = p.Id,
                        };
                        acc[sysTypeId].SubTipos[subTypeId] = sub;
                    }
                    // _SubAcc is a class, so incrementing the instance returned by TryGetValue
                    // updates the stored entry.
                    sub.Contagem++;
                }
            }

            // Gera sugestão de cor por SYSTEM_TYPE (a partir do tipo e de
            // um elemento representativo).
            View activeView = doc.ActiveView;
            var out_ = new List<SistemaInfo>();
            // The largest systems come first. OrderByDescending is stable, so ties keep the
            // dictionary's enumeration order.
            foreach (var kv in acc.OrderByDescending(k => k.Value.Contagem))
            {
                // The colour is resolved against doc.ActiveView, even when the scan was limited to
                // another view.
                Autodesk.Revit.DB.Color corSis = CoresDefaultProvider.ResolverCor(
                    doc, activeView, kv.Value.Nome,
                    kv.Value.Classificacao, kv.Key, kv.Value.AmostraId);

                // CorEscolhida starts equal to the suggestion. The sample ID list is handed over
                // as the same instance, not copied.
                var item = new SistemaInfo
                {
                    Nome = kv.Value.Nome,
                    Classificacao = kv.Value.Classificacao,
                    SystemTypeId = kv.Key,
                    QtdeTubos = kv.Value.Contagem,
                    CorSugerida = corSis,
                    CorEscolhida = corSis,
                    IdsAmostraTubos = kv.Value.IdsAmostras,
                };

                foreach (var subKv in kv.Value.SubTipos.OrderByDescending(k => k.Value.Contagem))
                {
                    // Cor inicial do SUB-TIPO = null; o usuário escolhe a cor.
                    item.SubTipos.Add(new SistemaSubTipoInfo
                    {
                        TipoId = subKv.Key,
                        Nome = subKv.Value.Nome,
                        QtdeTubos = subKv.Value.Contagem,
                        CorSugerida = null,
                        CorEscolhida = null,
                    });
                }

                out_.Add(item);
            }
            return out_;
        }

        /// <summary>
        /// Never returns null. Non-Pipe elements, pipes without a system and exceptions while
        /// reading MEPSystem all give InvalidElementId.
        /// </summary>
        private static ElementId _GetSystemTypeId(Element el)
        {
            try
            {
                if (el is Pipe p && p.MEPSystem != null)
                {
                    // GetTypeId() retorna o PipingSystemType do MEPSystem.
                    return p.MEPSystem.GetTypeId();
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        private class _Acc
        {
            public string Nome;
            public string Classificacao;
            public int Contagem;
            public ElementId AmostraId;
            public Dictionary<ElementId, _SubAcc> SubTipos;
            public List<long> IdsAmostras;
        }

        private class _SubAcc
        {
            public string Nome;
            public int Contagem;
            public ElementId AmostraId;
        }
    }
}
