using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Equivalente do ColetarSistemasAtivosAction.cs mas pro GRID
    /// "Cor por Tipo de Tubo". Agrupa pipes por PipeType e resolve a
    /// cor sugerida por tipo.
    /// Guarda também um dict de "sistemas usando" pra exibir popup
    /// de ajuda.
    /// </summary>
    public static class ColetarTiposTuboAtivosAction
    {
        private class _Acc
        {
            public string Nome;
            public int Contagem;
            public ElementId AmostraId;
            public Dictionary<string, int> Sistemas;
        }

        /// <summary>
        /// Scans pipes in the model, or only those in the given view, and returns one TipoTuboInfo
        /// per PipeType. The list is ordered by pipe count, highest first.
        /// </summary>
        public static List<TipoTuboInfo> Execute(Document doc, View view = null)
        {
            // Coleta todos os tubos no modelo (via PipeCurves).
            var pipes = (view != null
                    ? new FilteredElementCollector(doc, view.Id)
                    : new FilteredElementCollector(doc))
                .OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType()
                .ToElements()
                .Cast<Element>()
                .ToList();

            // Keyed by PipeType id, so one type used across several systems is a single row.
            var acc = new Dictionary<ElementId, _Acc>();

            foreach (var p in pipes)
            {
                ElementId tipoTuboId = p.GetTypeId();
                // Pipes without a valid type are dropped here. The system scan only drops pipes
                // without a system.
                if (tipoTuboId == null || tipoTuboId == ElementId.InvalidElementId)
                    continue;

                if (!acc.ContainsKey(tipoTuboId))
                {
                    var type = doc.GetElement(tipoTuboId) as PipeType;
                    acc[tipoTuboId] = new _Acc
                    {
                        Nome = type?.Name ?? "(sem nome)",
                        Contagem = 0,
                        AmostraId = p.Id,
                        Sistemas = new Dictionary<string, int>(),
                    };
                }
                acc[tipoTuboId].Contagem++;

                // Agrupa "quais sistemas usam esse tipo de tubo" — info
                // usada no popup de ajuda da UI.
                string sistemaNome = "Sem sistema";
                try
                {
                    var pipeSis = p as Pipe;
                    MEPSystem ms = pipeSis?.MEPSystem;
                    if (ms != null)
                    {
                        var sisTypeId = ms.GetTypeId();
                        if (sisTypeId != null && sisTypeId != ElementId.InvalidElementId)
                        {
                            var sisType = doc.GetElement(sisTypeId);
                            if (sisType != null && !string.IsNullOrEmpty(sisType.Name))
                                sistemaNome = sisType.Name;
                        }
                    }
                }
                catch { /* ignora */ }

                // Keyed by system type name, not id, so two types with the same name merge.
                // Example: 3 pipes in "AF" and 1 without a system give {"AF":3, "Sem sistema":1}.
                // The values always sum to Contagem.
                if (!acc[tipoTuboId].Sistemas.ContainsKey(sistemaNome))
                    acc[tipoTuboId].Sistemas[sistemaNome] = 0;
                acc[tipoTuboId].Sistemas[sistemaNome]++;
            }

            // Gera sugestão de cor por TIPO a partir do nome do PipeType
            // e de um elemento representativo.
            View activeView = doc.ActiveView;
            var out_ = new List<TipoTuboInfo>();
            foreach (var kv in acc.OrderByDescending(k => k.Value.Contagem))
            {
                // Uses doc.ActiveView and the first pipe seen for the type, not the view passed
                // in.
                Autodesk.Revit.DB.Color corTipo = CoresDefaultProvider.ResolverCorPorTipo(
                    doc, activeView, kv.Value.Nome, kv.Value.AmostraId);
                out_.Add(new TipoTuboInfo
                {
                    TipoId = kv.Key,
                    Nome = kv.Value.Nome,
                    QtdeTubos = kv.Value.Contagem,
                    CorSugerida = corTipo,
                    CorEscolhida = corTipo,
                    SistemasUsando = kv.Value.Sistemas,
                });
            }
            return out_;
        }
    }
}
