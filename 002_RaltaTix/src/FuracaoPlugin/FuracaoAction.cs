/*
 * Runs automatic hole creation in a Revit model. Selected references are sorted into pipes,
 * fittings and structures on a HoleConfiguration, and structures outside a height band around the
 * view's level are dropped. ClashDetector then finds interferences, nearby holes on the same
 * structure are merged into shafts, and HoleCreator builds the result. Executar chains these steps
 * in that order, with cfg as shared state that AdicionarSelecao fills and
 * FiltrarEstruturasPorFaixa trims before detection. Existing Artemis holes are collected twice:
 * before creation to find clashes with new holes, and after it to report overlapping ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace FuracaoPlugin
{
    /// <summary>
    /// O trabalho da furação automática que a FuracaoWindow dispara: separa a seleção em tubos,
    /// peças e estruturas, limita as estruturas ao pavimento, acha as interferências (ClashDetector),
    /// agrupa furos próximos em shafts, trata os furos que já existem e cria os novos (HoleCreator).
    /// </summary>
    public static class FuracaoAction
    {
        /// <summary>
        /// Millimetres per foot. Dividing a millimetre setting by it gives Revit's internal feet,
        /// e.g. 100 mm / 304.8 ≈ 0.328 ft.
        /// </summary>
        const double FT_TO_MM = 304.8;

        // ── 1. Seleção → listas da configuração ────────────────────
        public static void AdicionarSelecao(Document doc, HoleConfiguration cfg, IEnumerable<Reference> refs)
        {
            // A reference into a linked file carries the link instance in ElementId and the linked
            // element in LinkedElementId. Its total transform maps link coordinates into the host;
            // host elements keep Identity.
            foreach (Reference r in refs)
            {
                Element e;
                Transform t = Transform.Identity;
                if (r.LinkedElementId != ElementId.InvalidElementId)
                {
                    RevitLinkInstance link = doc.GetElement(r.ElementId) as RevitLinkInstance;
                    // A missing link instance or an unloaded link document yields a null element,
                    // which AdicionarElemento ignores.
                    e = link?.GetLinkDocument()?.GetElement(r.LinkedElementId);
                    if (link != null) t = link.GetTotalTransform();
                }
                else e = doc.GetElement(r.ElementId);
                AdicionarElemento(cfg, e, t);
            }
        }

        public static void AdicionarElemento(HoleConfiguration cfg, Element e, Transform t)
        {
            // Elements without a category are ignored, and so are categories not listed below,
            // without notice. Ducts go with pipes, while accessories and plumbing fixtures go with
            // fittings.
            if (e == null || e.Category == null) return;
            BuiltInCategory bic = (BuiltInCategory)ElementIdCompat.ValorId(e.Category.Id);
            var dado = new LinkedElementData { Element = e, Transform = t, Category = bic };
            switch (bic)
            {
                case BuiltInCategory.OST_PipeCurves:
                case BuiltInCategory.OST_DuctCurves:
                    cfg.Pipes.Add(dado); break;
                case BuiltInCategory.OST_PipeFitting:
                case BuiltInCategory.OST_DuctFitting:
                case BuiltInCategory.OST_PipeAccessory:
                case BuiltInCategory.OST_PlumbingFixtures:
                    cfg.Fittings.Add(dado); break;
                case BuiltInCategory.OST_StructuralFraming:
                case BuiltInCategory.OST_Floors:
                case BuiltInCategory.OST_StructuralColumns:
                    cfg.Structures.Add(dado); break;
            }
        }

        // ── 2. Limites de busca de pavimento (metros acima/abaixo do nível da vista) ──
        public static ZRange FaixaDoPavimento(View vista, HoleConfiguration cfg)
        {
            // Returns null when the view has no associated level; FiltrarEstruturasPorFaixa then
            // keeps every structure.
            Level nivel = vista?.GenLevel;
            if (nivel == null) return null;
            // Offsets are in metres and divided by 0.3048 to get feet. A level at 30 ft with 1 m
            // down and 4 m up gives a band from 26.72 to 43.12 ft.
            return new ZRange
            {
                Min = nivel.Elevation - cfg.LevelOffsetDown / 0.3048,
                Max = nivel.Elevation + cfg.LevelOffsetUp / 0.3048
            };
        }

        /// <summary>Tira da configuração as estruturas inteiramente fora da faixa; devolve quantas saíram.</summary>
        public static int FiltrarEstruturasPorFaixa(HoleConfiguration cfg, ZRange faixa)
        {
            if (faixa == null) return 0;
            var fora = new List<LinkedElementData>();
            foreach (LinkedElementData s in cfg.Structures)
            {
                // Structures with no bounding box are kept.
                BoundingBoxXYZ bb = s.Element?.get_BoundingBox(null);
                if (bb == null) continue;
                // Box corners are moved into host coordinates so linked structures are compared in
                // the same frame as the level. Min and max are retaken because a transform can
                // swap the corners.
                XYZ a = s.Transform.OfPoint(bb.Min), b = s.Transform.OfPoint(bb.Max);
                var m = new MemStruct
                {
                    Element = s.Element,
                    WorldBox = new Outline(new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)),
                                           new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z))),
                    BottomZ = Math.Min(a.Z, b.Z),
                    TopZ = Math.Max(a.Z, b.Z)
                };
                m.Height = m.TopZ - m.BottomZ;
                // Only structures lying wholly above or below the band are removed; one crossing
                // either limit stays. With the band 26.72–43.12 ft, a beam spanning 25–27 ft is
                // kept.
                if (m.TopZ < faixa.Min || m.BottomZ > faixa.Max) fora.Add(s);
            }
            // Removal waits until the loop ends because a List cannot change while foreach
            // enumerates it.
            foreach (LinkedElementData s in fora) cfg.Structures.Remove(s);
            return fora.Count;
        }

        // ── 3. Shafts: furos próximos na mesma estrutura viram um só ──
        public static List<Interference> AgruparShafts(List<Interference> furos, HoleConfiguration cfg)
        {
            var resultado = new List<Interference>();
            var restantes = new List<Interference>(furos);
            // Greedy grouping: the first remaining hole seeds a group, and the group grows until
            // nothing left is near any member. Chains of close holes therefore merge transitively,
            // and seeds keep input order.
            while (restantes.Count > 0)
            {
                var grupo = new List<Interference> { restantes[0] };
                restantes.RemoveAt(0);
                // Whether shafts are enabled, and the grouping distance, come from the seed's slab
                // or beam settings. When shafts are disabled, the seed stays alone.
                bool ativo = grupo[0].IsSlab ? cfg.SlabEnableShaft : cfg.BeamEnableShaft;
                double distFt = (grupo[0].IsSlab ? cfg.SlabShaftGroupingDistance : cfg.BeamShaftGroupingDistance) / FT_TO_MM;
                // grupo.Count is re-read on each pass, so holes appended here are themselves
                // searched for neighbours.
                for (int i = 0; ativo && i < grupo.Count; i++)
                {
                    // A candidate needs the same slab/beam kind and source structure. Its gap
                    // (centre distance minus half the sum of both largest sides) must also be
                    // within the distance. Centres 0.5 ft apart with sizes 0.2 ft each give a 0.3
                    // ft gap, which passes a 100 mm (≈0.328 ft) setting.
                    var perto = restantes.Where(o => o.IsSlab == grupo[i].IsSlab && o.SourceStructureId == grupo[i].SourceStructureId
                        && o.CenterPoint.DistanceTo(grupo[i].CenterPoint) - (Tamanho(o) + Tamanho(grupo[i])) / 2.0 <= distFt).ToList();
                    grupo.AddRange(perto);
                    restantes.RemoveAll(perto.Contains);
                }
                // A group of one keeps the original Interference object; larger groups become a
                // new shaft.
                resultado.Add(grupo.Count == 1 ? grupo[0] : Shaft(grupo));
            }
            return resultado;
        }

        /// <summary>
        /// Largest side of the hole, used as its size in the grouping and conflict tests.
        /// </summary>
        static double Tamanho(Interference f) => Math.Max(f.HoleWidth, f.HoleHeight);

        /// <summary>
        /// Builds one rectangle enclosing every hole of the group, in the plane across the first
        /// hole's direction. For near-vertical directions (|Z| &gt; 0.9) the axes are world X and
        /// Y; otherwise they are a horizontal axis perpendicular to the direction, plus world Z.
        /// </summary>
        static Interference Shaft(List<Interference> grupo)
        {
            Interference f0 = grupo[0];
            XYZ d = f0.HoleDirection.Normalize();
            XYZ u = Math.Abs(d.Z) > 0.9 ? XYZ.BasisX : new XYZ(-d.Y, d.X, 0).Normalize();
            XYZ v = Math.Abs(d.Z) > 0.9 ? XYZ.BasisY : XYZ.BasisZ;
            // Extents along u use HoleWidth and along v use HoleHeight. Two holes 0.2 ft wide
            // centred at u = 0 and u = 1 give a width of 1.2 ft centred at u = 0.5.
            double minU = grupo.Min(f => f.CenterPoint.DotProduct(u) - f.HoleWidth / 2), maxU = grupo.Max(f => f.CenterPoint.DotProduct(u) + f.HoleWidth / 2);
            double minV = grupo.Min(f => f.CenterPoint.DotProduct(v) - f.HoleHeight / 2), maxV = grupo.Max(f => f.CenterPoint.DotProduct(v) + f.HoleHeight / 2);
            // The centre keeps the first hole's position along the direction. Length and diameter
            // take the group maximum, and each warning flag is set if any member has it. Source
            // ids and pipe direction come from the first hole only.
            return new Interference
            {
                CenterPoint = d * f0.CenterPoint.DotProduct(d) + u * ((minU + maxU) / 2) + v * ((minV + maxV) / 2),
                HoleDirection = f0.HoleDirection,
                HoleWidth = maxU - minU,
                HoleHeight = maxV - minV,
                HoleLength = grupo.Max(f => f.HoleLength),
                IsSlab = f0.IsSlab,
                IsShaft = true,
                SourcePipeId = f0.SourcePipeId,
                SourceStructureId = f0.SourceStructureId,
                PipeDirection = f0.PipeDirection,
                PipeDiameter = grupo.Max(f => f.PipeDiameter),
                IsColumnClash = grupo.Any(f => f.IsColumnClash),
                IsFittingClash = grupo.Any(f => f.IsFittingClash),
                IsHighSlope = grupo.Any(f => f.IsHighSlope),
                IsDiagonal = grupo.Any(f => f.IsDiagonal),
                CriticalMessage = $"Shaft com {grupo.Count} furos agrupados."
            };
        }

        // ── 4. Furos que já existem no projeto ──────────────────────
        /// <summary>Furos já modelados: dutos e tubos de tipo Artemis_Furo_* ou Shaft (como o MotorDetalhamento os acha).</summary>
        public static List<ExistingHole> ColetarFurosExistentes(Document doc)
        {
            // Existing holes are recognised by element name alone: pipes and ducts whose name
            // contains Artemis_Furo or starts with Shaft.
            return new FilteredElementCollector(doc).OfClass(typeof(Duct)).WhereElementIsNotElementType()
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(Pipe)).WhereElementIsNotElementType())
                .Where(e => e.Name.Contains("Artemis_Furo") || e.Name.StartsWith("Shaft "))
                .Select(e =>
                {
                    // Elements without a bounding box get a null centre here and are dropped by
                    // the final filter.
                    BoundingBoxXYZ bb = e.get_BoundingBox(null);
                    // IsSlab is true when the location is a line more than half vertical (|Z| >
                    // 0.5); elements without a straight-line location count as beam holes.
                    Line l = (e.Location as LocationCurve)?.Curve as Line;
                    return new ExistingHole
                    {
                        Id = e.Id, Name = e.Name, Element = e, BBox = bb,
                        Center = bb == null ? null : (bb.Min + bb.Max) * 0.5,
                        IsSlab = l != null && Math.Abs(l.Direction.Z) > 0.5
                    };
                })
                .Where(h => h.BBox != null).ToList();
        }

        /// <summary>
        /// Only the first existing hole that matches a new hole yields a conflict, and every
        /// conflict carries the single resolution chosen by the caller.
        /// </summary>
        public static List<HoleConflict> AcharConflitos(List<Interference> novos, List<ExistingHole> existentes, ConflictResolution resolucao)
        {
            var conflitos = new List<HoleConflict>();
            foreach (Interference inf in novos)
            {
                // The existing box is widened by half the new hole's size, so a centre slightly
                // outside still counts. A size of 0.4 ft widens each side by 0.2 ft.
                ExistingHole h = existentes.FirstOrDefault(x => Dentro(inf.CenterPoint, x.BBox, Tamanho(inf) / 2.0));
                if (h != null)
                    conflitos.Add(new HoleConflict
                    {
                        NewHole = inf, ExistingHole = h.Element, Resolution = resolucao,
                        Description = $"Já existe o furo {h.Name} (id {ElementIdCompat.ValorId(h.Id)}) neste ponto."
                    });
            }
            return conflitos;
        }

        /// <summary>
        /// Inclusive bounds test, with the same margin on every axis.
        /// </summary>
        static bool Dentro(XYZ p, BoundingBoxXYZ bb, double folga) =>
            p.X >= bb.Min.X - folga && p.X <= bb.Max.X + folga && p.Y >= bb.Min.Y - folga && p.Y <= bb.Max.Y + folga
            && p.Z >= bb.Min.Z - folga && p.Z <= bb.Max.Z + folga;

        /// <summary>Furos cujas caixas se tocam, em grupos (só os grupos de dois ou mais).</summary>
        public static List<HoleClashGroup> AgruparFurosSobrepostos(List<ExistingHole> furos)
        {
            var grupos = new List<HoleClashGroup>();
            var restantes = new List<ExistingHole>(furos);
            // Uses the same transitive flood grouping as AgruparShafts, but joins holes by
            // touching boxes regardless of kind or structure; IsSlabGroup follows the seed only.
            while (restantes.Count > 0)
            {
                var g = new HoleClashGroup { IsSlabGroup = restantes[0].IsSlab };
                g.Holes.Add(restantes[0]);
                restantes.RemoveAt(0);
                for (int i = 0; i < g.Holes.Count; i++)
                {
                    var tocam = restantes.Where(o => CaixasTocam(o.BBox, g.Holes[i].BBox)).ToList();
                    g.Holes.AddRange(tocam);
                    restantes.RemoveAll(tocam.Contains);
                }
                // A lone hole forms no group and takes no number, so group numbers run without
                // gaps.
                if (g.Holes.Count < 2) continue;
                g.GroupName = $"Furos sobrepostos ({(g.IsSlabGroup ? "Laje" : "Viga")}) #{grupos.Count + 1}";
                grupos.Add(g);
            }
            return grupos;
        }

        /// <summary>
        /// Inclusive comparisons make boxes that only share a face or an edge count as touching.
        /// </summary>
        static bool CaixasTocam(BoundingBoxXYZ a, BoundingBoxXYZ b) =>
            a.Min.X <= b.Max.X && a.Max.X >= b.Min.X && a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y && a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;

        // ── 5. Criação dos furos e avisos estruturais ───────────────
        public static List<ElementId> CriarFuros(Document doc, HoleConfiguration cfg, List<Interference> furos,
            List<HoleConflict> conflitos, List<ReportItem> relatorio, List<string> erros)
        {
            var criados = new List<ElementId>();
            var creator = new HoleCreator(doc, cfg);
            // All deletions and creations share one transaction, which is committed even when some
            // holes failed. EnsureMaterialsAndSystemsExist runs inside it before any hole is
            // created.
            using (Transaction t = new Transaction(doc, "ArtemisX - Criar Furos"))
            {
                t.Start();
                creator.EnsureMaterialsAndSystemsExist();
                foreach (Interference inf in furos)
                {
                    // ManterOriginal skips the new hole. Any other resolution deletes the existing
                    // hole, and CriarShaft also marks the new one as a shaft. IsValidObject
                    // prevents a second delete when several new holes matched the same existing
                    // hole.
                    HoleConflict c = conflitos.FirstOrDefault(x => x.NewHole == inf);
                    if (c != null)
                    {
                        if (c.Resolution == ConflictResolution.ManterOriginal) continue;
                        if (c.Resolution == ConflictResolution.CriarShaft) inf.IsShaft = true;
                        if (c.ExistingHole.IsValidObject) doc.Delete(c.ExistingHole.Id);
                    }
                    // A failure creating one hole is recorded in erros and the loop goes on with
                    // the next hole.
                    try
                    {
                        ElementId id = creator.CreateElement(inf);
                        criados.Add(id);
                        StructuralWarning aviso = AvisoEstrutural(inf, id);
                        if (aviso != null)
                            relatorio.Add(new ReportItem { Title = aviso.Title, Description = aviso.Description, TargetId = aviso.HoleId, IsCritical = aviso.RequiresReinforcement });
                    }
                    catch (Exception ex) { erros.Add(ex.Message); }
                }
                t.Commit();
            }
            return criados;
        }

        public static StructuralWarning AvisoEstrutural(Interference inf, ElementId furoId)
        {
            // Only critical interferences produce a warning. Fitting and grazing cases add text
            // only; reinforcement is flagged for column, high-slope or diagonal cases.
            if (!inf.IsCritical) return null;
            var motivos = new List<string>();
            if (inf.IsColumnClash) motivos.Add("Furo em pilar: exige aprovação do projetista estrutural.");
            if (inf.IsFittingClash) motivos.Add(inf.CriticalMessage);
            if (inf.IsHighSlope) motivos.Add("Tubo muito inclinado atravessando a laje: furo alongado.");
            if (inf.IsDiagonal) motivos.Add("Tubo na diagonal: furo ampliado pela inclinação.");
            if (inf.IsGrazing) motivos.Add("Tubo raspando a face da estrutura.");
            return new StructuralWarning
            {
                Title = $"Furo em {(inf.IsSlab ? "laje" : "viga")} (id {ElementIdCompat.ValorId(furoId)})",
                Description = string.Join("\n", motivos),
                HoleId = furoId,
                RequiresReinforcement = inf.IsColumnClash || inf.IsHighSlope || inf.IsDiagonal
            };
        }

        // ── Fluxo completo (botão "Selecionar e Furar") ─────────────
        public static List<ReportItem> Executar(Document doc, View vista, HoleConfiguration cfg, ConflictResolution resolucao,
            Action<string, bool, double> progresso, out string resumo)
        {
            // Structures are filtered before ClashDetector is built, so dropped ones are never
            // tested. This also changes cfg.Structures for any later use of cfg.
            int fora = FiltrarEstruturasPorFaixa(cfg, FaixaDoPavimento(vista, cfg));
            var relatorio = new List<ReportItem>();
            List<Interference> achados = new ClashDetector(doc, cfg, progresso).FindClashes(relatorio);
            List<Interference> furos = AgruparShafts(achados, cfg);
            // This first collection of existing holes is taken before creation and is used for
            // conflicts only.
            List<HoleConflict> conflitos = AcharConflitos(furos, ColetarFurosExistentes(doc), resolucao);
            var erros = new List<string>();
            List<ElementId> criados = CriarFuros(doc, cfg, furos, conflitos, relatorio, erros);

            // Collected again after the commit, so newly created holes are included and deleted
            // ones are gone. Each overlap group becomes a critical report item aimed at its last
            // hole.
            foreach (HoleClashGroup g in AgruparFurosSobrepostos(ColetarFurosExistentes(doc)))
                relatorio.Add(new ReportItem
                {
                    Title = g.GroupName,
                    Description = string.Join(", ", g.Holes.Select(h => $"{h.Name} (id {ElementIdCompat.ValorId(h.Id)})")),
                    TargetId = g.Holes.Last().Id,
                    IsCritical = true
                });

            // The shaft count is taken after CriarFuros, so it includes holes marked as shafts by
            // the CriarShaft resolution. Only the first error message is quoted.
            resumo = $"Interferências: {achados.Count} · Furos criados: {criados.Count} · Shafts: {furos.Count(f => f.IsShaft)}"
                + $" · Conflitos com furos existentes: {conflitos.Count} · Estruturas fora do pavimento: {fora}"
                + (erros.Count > 0 ? $" · Erros: {erros.Count} ({erros[0]})" : "");
            // The final progress call passes the summary with true and 100.
            progresso(resumo, true, 100);
            return relatorio;
        }
    }
}
