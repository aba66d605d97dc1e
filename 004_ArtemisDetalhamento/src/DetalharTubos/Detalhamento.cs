using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharTubos
{
    /// <summary>
    /// Tag de tubos (indicação de diâmetro) na vista ativa. Cada tubo não vertical recebe a tag do tamanho
    /// que cabe no seu comprimento no papel — comprida, média ou compacta (tag_tubo_{tamanho}_familia/_tipos,
    /// por disciplina: _esgoto para esgoto/pluvial/ventilação/gordura/sabão, _hidr para o resto) —, acima do
    /// eixo do tubo e alinhada com ele. Tubos verticais ficam para o DetalharColunas; tubos que já têm uma
    /// dessas tags na vista não recebem outra.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Detalhamento : IExternalCommand
    {
        private Document _doc;
        private View _view;
        private int _escala;
        private XYZ _right;
        private XYZ _up;

        // Acima disso (|Z| da direção) o tubo é coluna.
        private const double Z_VERTICAL_LIMITE = 0.7;

        // Comprimento mínimo do tubo no papel (mm) para cada tamanho de tag; abaixo do menor, sem tag.
        private const double MIN_COMPRIDA_MM = 40.0;
        private const double MIN_MEDIA_MM = 20.0;
        private const double MIN_COMPACTA_MM = 8.0;

        // Distância da cabeça da tag ao eixo do tubo (mm do papel).
        private const double AFASTAMENTO_MM = 3.0;

        public int TagsInseridas { get; private set; }

        private class Tamanho
        {
            public double MinMm;
            public FamilySymbol Esgoto, Hidr;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            _doc = uidoc.Document;
            try { ArtemisConfig.Recarregar(); } catch { }

            View activeView = uidoc.ActiveView;
            if (activeView == null || activeView.IsTemplate)
            {
                TaskDialog.Show("ArtemisX - Tag de Tubos", "Abra uma vista valida (Planta, Corte, Elevacao, 3D).");
                return Result.Cancelled;
            }
            _view = activeView;
            _escala = activeView.Scale > 0 ? activeView.Scale : 1;
            _right = activeView.RightDirection;
            _up = activeView.UpDirection;

            // --- Fase 0: tipos de tag configurados, do maior para o menor ---
            var tamanhos = new List<Tamanho>
            {
                new Tamanho { MinMm = MIN_COMPRIDA_MM,
                    Esgoto = ResolverSymbol(ArtemisConfig.TagTuboCompridaFamiliaEsgoto, ArtemisConfig.TagTuboCompridaTiposEsgoto),
                    Hidr = ResolverSymbol(ArtemisConfig.TagTuboCompridaFamiliaHidr, ArtemisConfig.TagTuboCompridaTiposHidr) },
                new Tamanho { MinMm = MIN_MEDIA_MM,
                    Esgoto = ResolverSymbol(ArtemisConfig.TagTuboMediaFamiliaEsgoto, ArtemisConfig.TagTuboMediaTiposEsgoto),
                    Hidr = ResolverSymbol(ArtemisConfig.TagTuboMediaFamiliaHidr, ArtemisConfig.TagTuboMediaTiposHidr) },
                new Tamanho { MinMm = MIN_COMPACTA_MM,
                    Esgoto = ResolverSymbol(ArtemisConfig.TagTuboCompactaFamiliaEsgoto, ArtemisConfig.TagTuboCompactaTiposEsgoto),
                    Hidr = ResolverSymbol(ArtemisConfig.TagTuboCompactaFamiliaHidr, ArtemisConfig.TagTuboCompactaTiposHidr) },
            };
            var simbolos = tamanhos.SelectMany(t => new[] { t.Esgoto, t.Hidr }).Where(s => s != null).ToList();
            if (simbolos.Count == 0)
            {
                BatchLog.Log("  Tubos: nenhuma familia de tag de tubo configurada (tag_tubo_*_familia).");
                return Result.Succeeded;
            }

            // --- Fase 1: tubos da vista sem tag de tubo ---
            var idsSimbolos = new HashSet<long>(simbolos.Select(s => s.Id.ValorId()));
            var jaTagueados = new HashSet<long>(new FilteredElementCollector(_doc, _view.Id)
                .OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .Where(t => idsSimbolos.Contains(t.GetTypeId().ValorId()))
                .SelectMany(t => t.GetTaggedLocalElementIds()).Select(id => id.ValorId()));

            var planos = new List<(Element Tubo, FamilySymbol Sym, XYZ Cabeca)>();
            foreach (var tubo in new FilteredElementCollector(_doc, _view.Id)
                .OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType().ToElements())
            {
                if (jaTagueados.Contains(tubo.Id.ValorId())) continue;
                if (!((tubo.Location as LocationCurve)?.Curve is Line linha)) continue;
                XYZ p0 = linha.GetEndPoint(0), p1 = linha.GetEndPoint(1);
                if (p0.DistanceTo(p1) < 1e-9 || Math.Abs((p1 - p0).Normalize().Z) > Z_VERTICAL_LIMITE) continue;

                // --- Fase 2: tamanho da tag pelo comprimento no papel ---
                double du = (p1 - p0).DotProduct(_right), dv = (p1 - p0).DotProduct(_up);
                double compMm = Math.Sqrt(du * du + dv * dv) * 304.8 / _escala;
                bool esgoto = EhEsgoto(tubo);
                var sym = tamanhos.Where(t => compMm >= t.MinMm).Select(t => esgoto ? t.Esgoto : t.Hidr).FirstOrDefault(s => s != null);
                if (sym == null) continue;

                // Cabeça acima do eixo (normal do tubo na tela, do lado de cima / da direita).
                double nu = -dv, nv = du;
                if (nv < 0 || (Math.Abs(nv) < 1e-9 && nu < 0)) { nu = -nu; nv = -nv; }
                double n = Math.Sqrt(nu * nu + nv * nv);
                XYZ meio = (p0 + p1) * 0.5;
                XYZ cabeca = meio + (_right * (nu / n) + _up * (nv / n)) * MmP(AFASTAMENTO_MM);
                planos.Add((tubo, sym, cabeca));
            }
            if (planos.Count == 0) return Result.Succeeded;

            // --- Fase 3: uma transação para todas as tags ---
            using (var tx = new Transaction(_doc, "ArtemisX - Tag de Tubos"))
            {
                tx.Start();
                foreach (var sym in planos.Select(p => p.Sym).Distinct())
                    if (!sym.IsActive) { try { sym.Activate(); } catch { } }
                foreach (var (tubo, sym, cabeca) in planos)
                {
                    IndependentTag tag = null;
                    try
                    {
                        tag = IndependentTag.Create(_doc, sym.Id, _view.Id, new Reference(tubo), false, TagOrientation.AnyModelDirection, cabeca);
                    }
                    catch
                    {
                        try { tag = IndependentTag.Create(_doc, sym.Id, _view.Id, new Reference(tubo), false, TagOrientation.Horizontal, cabeca); }
                        catch (Exception ex) { BatchLog.Log("  Tubos: falha no tubo " + tubo.Id.ValorId() + " — " + ex.Message); }
                    }
                    if (tag == null) continue;
                    TagsInseridas++;
                    BatchMetrics.RegistrarTag("Tubos", tag);
                }
                tx.Commit();
            }
            BatchLog.Log("  Tubos: " + TagsInseridas + " tag(s) em " + planos.Count + " tubo(s).");
            return Result.Succeeded;
        }

        // Tipo de tag de tubo pela família e pelo primeiro tipo da lista (sem o tipo, o primeiro da família).
        private FamilySymbol ResolverSymbol(string nomeFamilia, List<string> tipos)
        {
            if (string.IsNullOrWhiteSpace(nomeFamilia)) return null;
            string nomeTipo = tipos?.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
            FamilySymbol daFamilia = null;
            foreach (FamilySymbol sym in new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_PipeTags).Cast<FamilySymbol>())
            {
                if (!string.Equals(sym.Family?.Name, nomeFamilia, StringComparison.OrdinalIgnoreCase)) continue;
                if (daFamilia == null) daFamilia = sym;
                if (nomeTipo != null && string.Equals(sym.Name, nomeTipo, StringComparison.OrdinalIgnoreCase)) return sym;
            }
            return daFamilia;
        }

        // Esgoto: o tipo de sistema do tubo ou o parâmetro de classificação (param_classificacao) tem uma
        // palavra de esgoto, pluvial, ventilação, gordura ou sabão (sis_eg, sis_pl, sis_cv, sis_gd, sis_es).
        private bool EhEsgoto(Element tubo)
        {
            var tipoSistema = _doc.GetElement(tubo.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId() ?? ElementId.InvalidElementId);
            string texto = ((tipoSistema?.Name ?? "") + " " + (tubo.LookupParameter(ArtemisConfig.ParamClassificacao)?.AsString() ?? "")).ToLowerInvariant();
            return new[] { ArtemisConfig.SisEG, ArtemisConfig.SisPL, ArtemisConfig.SisCV, ArtemisConfig.SisGD, ArtemisConfig.SisES }
                .SelectMany(csv => (csv ?? "").Split(','))
                .Select(k => k.Trim().ToLowerInvariant())
                .Any(k => k.Length > 0 && texto.Contains(k));
        }

        private double MmP(double mmPapel) => mmPapel / 304.8 * _escala;
    }
}
