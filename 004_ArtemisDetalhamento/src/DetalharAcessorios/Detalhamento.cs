using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharAcessorios
{
    /// <summary>
    /// Tag de acessórios (registros, válvulas, ralos...) na vista ativa, com a família e o tipo escolhidos
    /// na aba "Tag de Acessorios" (selfam_acessorio, seltipo_acessorio). A poluição visual
    /// (poluicao_acessorio: 0 = um por tipo de acessório, 100 = todos) decide quantos de cada tipo recebem
    /// tag. A tag fica acima do acessório, com chamada; acessórios que já têm essa tag não recebem outra.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Detalhamento : IExternalCommand
    {
        private Document _doc;
        private View _view;
        private int _escala;

        // Distância da cabeça da tag acima da caixa do acessório (mm do papel).
        private const double AFASTAMENTO_MM = 5.0;

        public int TagsInseridas { get; private set; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            _doc = uidoc.Document;
            try { ArtemisConfig.Recarregar(); } catch { }

            View activeView = uidoc.ActiveView;
            if (activeView == null || activeView.IsTemplate)
            {
                TaskDialog.Show("ArtemisX - Tag de Acessorios", "Abra uma vista valida (Planta, Corte, Elevacao, 3D).");
                return Result.Cancelled;
            }
            _view = activeView;
            _escala = activeView.Scale > 0 ? activeView.Scale : 1;

            // --- Fase 0: tipo de tag escolhido ---
            FamilySymbol sym = ResolverSymbol(ArtemisConfig.GetRaw("selfam_acessorio", ""), ArtemisConfig.GetRaw("seltipo_acessorio", ""));
            if (sym == null)
            {
                BatchLog.Log("  Acessorios: nenhuma familia de tag de acessorio escolhida (selfam_acessorio).");
                return Result.Succeeded;
            }
            if (!Enum.TryParse(ArtemisConfig.CatAcessorios, out BuiltInCategory categoria))
                categoria = BuiltInCategory.OST_PipeAccessory;

            // --- Fase 1: acessórios da vista sem essa tag ---
            var jaTagueados = new HashSet<long>(new FilteredElementCollector(_doc, _view.Id)
                .OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .Where(t => t.GetTypeId() == sym.Id)
                .SelectMany(t => t.GetTaggedLocalElementIds()).Select(id => id.ValorId()));
            var acessorios = new FilteredElementCollector(_doc, _view.Id)
                .OfCategory(categoria).WhereElementIsNotElementType().ToElements()
                .Where(a => !jaTagueados.Contains(a.Id.ValorId()) && a.get_BoundingBox(_view) != null)
                .ToList();

            // --- Fase 2: poluição visual — quantos de cada tipo ---
            var paraTagear = FiltrarPorDensidade(acessorios, Math.Max(0, Math.Min(100, ArtemisConfig.PoluicaoAcessorio)));
            if (paraTagear.Count == 0) return Result.Succeeded;

            // --- Fase 3: uma transação para todas as tags ---
            using (var tx = new Transaction(_doc, "ArtemisX - Tag de Acessorios"))
            {
                tx.Start();
                if (!sym.IsActive) { try { sym.Activate(); } catch { } }
                foreach (var acessorio in paraTagear)
                {
                    var bb = acessorio.get_BoundingBox(_view);
                    XYZ centro = (bb.Min + bb.Max) * 0.5;
                    double meiaAltura = Math.Abs((bb.Max - bb.Min).DotProduct(_view.UpDirection)) / 2;
                    XYZ cabeca = centro + _view.UpDirection * (meiaAltura + AFASTAMENTO_MM / 304.8 * _escala);
                    try
                    {
                        var tag = IndependentTag.Create(_doc, sym.Id, _view.Id, new Reference(acessorio), true, TagOrientation.Horizontal, cabeca);
                        if (tag == null) continue;
                        TagsInseridas++;
                        BatchMetrics.RegistrarTag("Acessórios", tag);
                    }
                    catch (Exception ex) { BatchLog.Log("  Acessorios: falha no elemento " + acessorio.Id.ValorId() + " — " + ex.Message); }
                }
                tx.Commit();
            }
            BatchLog.Log("  Acessorios: " + TagsInseridas + " tag(s) de " + acessorios.Count + " acessorio(s) sem tag.");
            return Result.Succeeded;
        }

        // 0% = um representante por tipo; 100% = todos; entre eles, interpolação linear (como nos equipamentos).
        private List<Element> FiltrarPorDensidade(List<Element> acessorios, int densidade)
        {
            if (densidade >= 100) return acessorios;
            var resultado = new List<Element>();
            foreach (var grupo in acessorios.GroupBy(a => a.GetTypeId().ValorId()))
            {
                var doTipo = grupo.OrderBy(a => a.Id.ValorId()).ToList();
                int qtd = (int)Math.Round(1 + (doTipo.Count - 1) * (densidade / 100.0));
                resultado.AddRange(doTipo.Take(Math.Max(1, qtd)));
            }
            return resultado;
        }

        // Tipo de tag de acessório (ou multicategoria) pela família e pelo nome do tipo (sem ele, o primeiro da família).
        private FamilySymbol ResolverSymbol(string nomeFamilia, string nomeTipo)
        {
            if (string.IsNullOrWhiteSpace(nomeFamilia)) return null;
            FamilySymbol daFamilia = null;
            foreach (var cat in new[] { BuiltInCategory.OST_PipeAccessoryTags, BuiltInCategory.OST_MultiCategoryTags })
                foreach (FamilySymbol s in new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(cat).Cast<FamilySymbol>())
                {
                    if (!string.Equals(s.Family?.Name, nomeFamilia, StringComparison.OrdinalIgnoreCase)) continue;
                    if (daFamilia == null) daFamilia = s;
                    if (string.Equals(s.Name, nomeTipo, StringComparison.OrdinalIgnoreCase)) return s;
                }
            return daFamilia;
        }
    }
}
