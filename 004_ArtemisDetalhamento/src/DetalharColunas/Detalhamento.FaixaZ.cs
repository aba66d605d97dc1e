using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>Registra via <paramref name="log"/> todos os parâmetros de um elemento
        /// (nome, BIP, GUID e os valores em cada forma de leitura).</summary>
        private static void DumparTodosParams(Element el, string rotulo, Action<string> log)
        {
            int total = 0;
            try
            {
                foreach (Parameter p in el.Parameters)
                {
                    // Counted before the inner try, so the "param #" in an error message is the
                    // 1-based position of the parameter that failed.
                    total++;
                    try
                    {
                        string nome = p.Definition?.Name ?? "(null)";
                        string bip = "";
                        string guid = "";
                        if (p.Definition is InternalDefinition id) bip = id.BuiltInParameter.ToString();
                        try
                        {
                            // Kept in its own try so a failure reading the GUID leaves guid empty
                            // and the rest of the line is still logged.
                            if (p.Definition is ExternalDefinition ed) guid = ed.GUID.ToString();
                        }
                        catch { }
                        // "-" means that reader threw, which keeps it distinct from a real value
                        // such as 0 or an empty string.
                        string sDouble = "-", sInt = "-", sStr = "-", sEid = "-", sVal = "-";
                        try { sDouble = p.AsDouble().ToString("R"); } catch { }
                        try { sInt = p.AsInteger().ToString(); } catch { }
                        try { sStr = p.AsString() ?? "(null)"; } catch { }
                        try
                        {
                            var eidp = p.AsElementId();
                            sEid = eidp != null
                                ? ElementIdCompat.ValorId(eidp).ToString()
                                : "(null)";
                        }
                        catch { }
                        try { sVal = p.AsValueString() ?? "(null)"; } catch { }
                        log($"        [{rotulo}] '{nome}' bip={bip} guid={guid} StorageType={p.StorageType}\n" +
                            $"             AsDouble={sDouble}  AsInteger={sInt}  AsString='{sStr}'\n" +
                            $"             AsElementId={sEid}  AsValueString='{sVal}'\n" +
                            $"             HasValue={p.HasValue}  ReadOnly={p.IsReadOnly}  IsShared={p.IsShared}\n");
                    }
                    catch (Exception ex) { log($"        [{rotulo}] param #{total} excecao: {ex.Message}\n"); }
                }
                log($"      --- {total} params lidos ({rotulo}) ---\n");
            }
            catch (Exception ex)
            {
                // Reached when enumerating el.Parameters itself fails, not a single parameter.
                log($"      DumparTodosParams ({rotulo}) falhou geral: {ex.Message}\n");
            }
        }

        /// <summary>Lê z de topo/fundo a partir dos params <c>PLAN_VIEW_RANGE_TOP_LEVEL_ID/_TOP_LEVEL_OFFSET</c>
        /// e <c>*_BOTTOM_*</c> direto da instância da VISTA. Retorna null se faltam (ex.: plano de teto).</summary>
        private double? LerZViaParametros(
            Element el,
            BuiltInParameter bipLevel,
            BuiltInParameter bipOffset,
            ViewPlan vp)
        {
            try
            {
                Parameter pLevel = el.get_Parameter(bipLevel);
                Parameter pOffset = el.get_Parameter(bipOffset);
                if (pLevel == null || pOffset == null) return null;

                ElementId lvlId = pLevel.AsElementId();
                double offsetFt = pOffset.AsDouble();
                if (lvlId == null) return null;

                // Unlimited has no elevation. Null here means the plane is unbounded.
                if (lvlId == PlanViewRange.Unlimited) return null;

                Level level = null;
                // Sentinel ids are checked first. Only the remaining ids are looked up as Level
                // elements.
                if (lvlId == PlanViewRange.Current)
                    level = vp.GenLevel;
                else if (lvlId == PlanViewRange.LevelAbove)
                    level = ObterLevelAcima(vp.GenLevel);
                else if (lvlId == PlanViewRange.LevelBelow)
                    level = ObterLevelAbaixo(vp.GenLevel);
                else
                    level = _doc.GetElement(lvlId) as Level;

                if (level == null) return null;

                // Offset is in internal feet. A level at 3.0 ft with an offset of 4.0 gives z =
                // 7.0.
                return level.Elevation + offsetFt;
            }
            catch { return null; }
        }

        /// <summary>Resolve z de um plano (View.Primary ou View.Cut) do PlanViewRange, considerando
        /// os 4 casos mágicos do <c>PlanViewRange</c>: <c>Unlimited</c>, <c>Current</c>,
        /// <c>LevelAbove</c>, <c>LevelBelow</c>. Retorna elevation absoluta ou null pra Unlimited.</summary>
        private double? ResolverZPlano(
            PlanViewRange range, PlanViewPlane plano, ViewPlan vp)
        {
            try
            {
                ElementId lvlId = range.GetLevelId(plano);
                double offsetFt = range.GetOffset(plano);

                if (lvlId == PlanViewRange.Unlimited) return null;

                Level level = null;
                if (lvlId == PlanViewRange.Current)
                    level = vp.GenLevel;
                else if (lvlId == PlanViewRange.LevelAbove)
                    level = ObterLevelAcima(vp.GenLevel);
                else if (lvlId == PlanViewRange.LevelBelow)
                    level = ObterLevelAbaixo(vp.GenLevel);
                else
                    level = _doc.GetElement(lvlId) as Level;

                if (level == null) return null;
                return level.Elevation + offsetFt;
            }
            catch { return null; }
        }

        /// <summary>Encontra o level com a MENOR elevation que seja <b>estritamente maior</b> que a elevation atual.
        /// Usado para resolver o sentinel <c>PlanViewRange.LevelAbove</c>.</summary>
        private Level ObterLevelAcima(Level atual)
        {
            if (atual == null) return null;
            try
            {
                Level melhor = null;
                foreach (Level lvl in new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>())
                {
                    // The 1e-6 ft tolerance skips levels at the same elevation as the current one,
                    // so a duplicate level is never returned as "above". Returns null when nothing
                    // is higher.
                    if (lvl.Elevation <= atual.Elevation + 1e-6) continue;   // só estritamente acima
                    if (melhor == null || lvl.Elevation < melhor.Elevation) melhor = lvl;
                }
                return melhor;
            }
            catch { return null; }
        }

        /// <summary>Encontra o level com a MAIOR elevation que seja <b>estritamente menor</b> que a elevation atual.
        /// Usado para resolver o sentinel <c>PlanViewRange.LevelBelow</c>.</summary>
        private Level ObterLevelAbaixo(Level atual)
        {
            if (atual == null) return null;
            try
            {
                Level melhor = null;
                foreach (Level lvl in new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>())
                {
                    // Mirror of ObterLevelAcima: levels within 1e-6 ft of the current one are
                    // skipped. Returns null when nothing is lower.
                    if (lvl.Elevation >= atual.Elevation - 1e-6) continue;
                    if (melhor == null || lvl.Elevation > melhor.Elevation) melhor = lvl;
                }
                return melhor;
            }
            catch { return null; }
        }

        /// <summary>Retorna (ZMax, ZBot) efetivos pra um ponto XY: se ele cai dentro de algum
        /// polígono de PlanViewSubRegion com range custom, usa a faixa dele; senão retorna
        /// a faixa da view inteira.</summary>
        private (double ZMax, double ZBot) FaixaZEfetivaEm(XYZ pt)
        {
            var (zMax, zBot, _) = FaixaZEfetivaEmComOrigem(pt);
            return (zMax, zBot);
        }

        /// <summary>Versão que também retorna o ElementId da <c>PlanViewSubRegion</c> ou
        /// <c>PlanRegion</c> que provocou o match (ou <c>-1</c> quando o ponto cai no fallback
        /// da ViewPlan inteira).</summary>
        private (double zMax, double zBot, long regionId) FaixaZEfetivaEmComOrigem(XYZ pt)
        {
            // The first region whose boundary contains the point wins. Where regions overlap, the
            // order of _planRegions decides the range.
            foreach (var r in _planRegions)
            {
                if (r.Boundary == null) continue;
                if (PontoDentroDePlanRegion(r.Boundary, pt))
                    return (r.ZTop, r.ZBot, r.Id);
            }
            // A missing view bound becomes ±infinity, so that side never filters anything out.
            return (_planZMax ?? double.PositiveInfinity, _planZMin ?? double.NegativeInfinity, -1);
        }

        /// <summary>Filtra conectores pelo z do ponto contra a faixa efetiva da vista
        /// (ou da sub-região que contém o ponto). Fora de planta sempre visível.
        /// <para>Critério: <c>pt.Z &lt;= ZMax + tol</c> E <c>pt.Z &gt;= ZBot − tol</c>, sendo
        /// <c>(ZMax, ZBot)</c> a faixa efetiva do ponto via subregion match.</para></summary>
        private bool ConectorVisivel(XYZ pt)
        {
            // Views that are not plans apply no Z filtering.
            if (!_ehPlanta) return true;
            var (zMax, zBot) = FaixaZEfetivaEm(pt);
            // Both bounds are inclusive with a 0.0001 ft tolerance, so a connector lying exactly
            // on the cut or bottom plane still counts as visible.
            return pt.Z <= zMax + 0.0001
                && pt.Z >= zBot - 0.0001;
        }

        private static bool PontoDentroDePlanRegion(System.Collections.Generic.IList<CurveLoop> loops, XYZ pt)
        {
            int hits = 0;
            foreach (var loop in loops)
            {
                if (loop == null) continue;
                if (PontoDentroDeCurveLoopXY(loop, pt)) hits++;
            }
            // Even-odd count across loops. A point inside an outer boundary and also inside one
            // hole gets 2 hits and counts as outside. Inside the outer boundary only gives 1 hit
            // and counts as inside.
            return hits % 2 == 1;
        }

        private static bool PontoDentroDeCurveLoopXY(Autodesk.Revit.DB.CurveLoop loop, XYZ pt)
        {
            try
            {
                int cross = 0;
                foreach (var seg in loop)
                {
                    // Lines need only their two endpoints. Other curves are approximated by their
                    // tessellation, so points very close to an arc may fall on either side. Z is
                    // ignored throughout.
                    System.Collections.Generic.IList<XYZ> pts = (seg is Line)
                        ? new[] { seg.GetEndPoint(0), seg.GetEndPoint(1) }
                        : seg.Tessellate();
                    for (int k = 0; k < pts.Count - 1; k++)
                    {
                        var a = pts[k];
                        var b = pts[k + 1];
                        bool aAbove = a.Y > pt.Y;
                        bool bAbove = b.Y > pt.Y;
                        // Each edge is treated as half-open in Y: an endpoint exactly at pt.Y
                        // counts as "not above". A vertex shared by two edges is therefore crossed
                        // once, not twice, and the parity stays right.
                        if (aAbove == bAbove) continue;
                        double dy = b.Y - a.Y;
                        // Skips edges that are nearly horizontal so the division below never uses
                        // a tiny dy.
                        if (Math.Abs(dy) < 1e-12) continue;
                        // X where the edge meets the horizontal line through pt. With a=(0,0),
                        // b=(2,2) and pt.Y=1, xi=1. Only crossings strictly to the right of pt.X
                        // are counted, so this casts a ray toward +X.
                        double xi = a.X + (pt.Y - a.Y) / dy * (b.X - a.X);
                        if (xi > pt.X) cross++;
                    }
                }
                return cross % 2 == 1;
            }
            catch { return false; }
        }

        /// <summary>Menor de dois double?, propagando null.</summary>
        private static double? MenorZ(double? a, double? b)
        {
            // If either value is null the result is null, never the other value.
            if (!a.HasValue || !b.HasValue) return null;
            return Math.Min(a.Value, b.Value);
        }

        private (double u, double v) UvDePt(XYZ pt)
        {
            // Coordinates of pt along _right and _up. The component along the view normal is
            // dropped.
            double u = pt.X * _right.X + pt.Y * _right.Y + pt.Z * _right.Z;
            double v = pt.X * _up.X + pt.Y * _up.Y + pt.Z * _up.Z;
            return (u, v);
        }

        /// <summary>
        /// Devolve o ponto cujo projeção no plano da view equivale a (uAlvo, vAlvo), preservando a
        /// posição "para trás" da view (componente ao longo da normal existente em refPt).
        /// </summary>
        private XYZ PtDeUv(double uAlvo, double vAlvo, XYZ refPt)
        {
            // Moves refPt only within the right/up plane, so its depth along the normal is kept.
            // When _right and _up are orthonormal, UvDePt of the result returns (uAlvo, vAlvo).
            var (uRef, vRef) = UvDePt(refPt);
            double duu = uAlvo - uRef;
            double dvv = vAlvo - vRef;
            return new XYZ(
                refPt.X + _right.X * duu + _up.X * dvv,
                refPt.Y + _right.Y * duu + _up.Y * dvv,
                refPt.Z + _right.Z * duu + _up.Z * dvv);
        }

        private static double M2Ft(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
        private static double Ft2Mm(double ft) => UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters);
        /// <summary>
        /// Sheet millimetres scaled to model feet. 5 mm on the sheet at scale 50 is 250 mm, about
        /// 0.82 ft.
        /// </summary>
        private double MmP(double mmFolha) => M2Ft(mmFolha * _escala);

        public int TagsInseridas { get; private set; }
        public int TagsFalhadas { get; private set; }

        // Lê família e tipos configurados no AC. Chamado no entry point antes do loop.
        private void ResolverConfiguracao()
        {
            try
            {
                // Força recarga do artemis_config.json antes de ler.
                Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar();

                // ---- Diagnóstico: dump do que os leitores enxergam.
                // Escreve em %AppData%\Artemis\debug_detalhar.txt a cada invocação. ----
                try
                {
                    string dbgPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Artemis", "debug_detalhar.txt");
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} — ResolverConfiguracao ===");
                    sb.AppendLine($"selfam_coluna={Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("selfam_coluna", "<VAZIO>")}");
                    sb.AppendLine($"metodo_coluna_Vista3D={Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("metodo_coluna_Vista3D", "<VAZIO>")}");
                    var dumpEntries = Artemis.FrontEnd.Shared.ArtemisConfig.GetPrefixEntries("seldisc_coluna_");
                    sb.AppendLine($"seldisc_coluna_* count={dumpEntries.Count}");
                    foreach (var kv in dumpEntries)
                        sb.AppendLine($"  [{kv.Key}] = {kv.Value}");
                    // Appends on every call, so the file keeps growing. Any failure here is
                    // swallowed so the diagnostics never stop the configuration from being read.
                    File.AppendAllText(dbgPath, sb.ToString());
                }
                catch { }
                // ---- fim diagnóstico ----

                // Família escolhida pelo usuário: "selfam_coluna".
                {
                    string famSel = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("selfam_coluna", "");
                    // An empty value keeps whatever _famExterna already holds.
                    if (!string.IsNullOrEmpty(famSel)) _famExterna = famSel;
                }
                // Tipos por elemento de anotação: entradas com prefixo "seldisc_coluna_".
                var entries = Artemis.FrontEnd.Shared.ArtemisConfig.GetPrefixEntries("seldisc_coluna_");
                if (entries.Count > 0)
                {
                    _tiposExternos = new Dictionary<string, string>();
                    foreach (var kv in entries)
                    {
                        // Chave "modo" carrega o modo de organização — não vai pro dict de tipos.
                        if (kv.Key.Equals("modo", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrEmpty(kv.Value))
                                _modoOrganizacao = kv.Value.Trim().ToLowerInvariant();
                            continue;
                        }
                        if (!string.IsNullOrEmpty(kv.Value))
                            _tiposExternos[kv.Key] = kv.Value;
                    }
                    // If every value was empty this goes back to null, so the static defaults are
                    // used below.
                    if (_tiposExternos.Count == 0) _tiposExternos = null;
                }

                // ---- Detecção de método de inserção ----
                string metodoChave;
                if (_ehPlanta)
                    metodoChave = "Planta";
                else if (_view is ViewSection vs)
                    metodoChave = vs.ViewType == ViewType.Elevation ? "Elevacao" : "Corte";
                else if (_view is View3D)
                    metodoChave = "Vista3D";
                else
                    metodoChave = "Vista3D";

                string cfg = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("metodo_coluna_" + metodoChave, "");
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log($"  [CFG] Lendo metodos de layout: chave='metodo_coluna_{metodoChave}' valor='{cfg}'" + (string.IsNullOrEmpty(cfg) ? " (vazio → usa todos os defaults=true)" : "")); } catch { }
                // An empty value leaves the _et06* flags at their current values. A non-empty list
                // sets every flag, so names left out become false. Matching is trimmed and
                // case-insensitive.
                if (!string.IsNullOrEmpty(cfg))
                {
                    var marcados = new HashSet<string>(
                        cfg.Split(',').Select(s => s.Trim()),
                        StringComparer.OrdinalIgnoreCase);
                    _et06Coluna = marcados.Contains("Coluna");
                    _et06Linha = marcados.Contains("Linha");
                    _et06Split = marcados.Contains("Split");
                    _et06Cascata = marcados.Contains("Cascata");
                    _et06Escalonado = marcados.Contains("Escalonado");
                }
            }
            catch { }

            // Resolve família efetiva:
            //  - família externa (ou, em legado, chave "<eixo>|__familia__") + tipos externos
            //  - caso contrário (defaults estáticos): FAM_PREFERIDA + TIPOS_TAG
            if (_tiposExternos != null && _tiposExternos.Count > 0)
            {
                // Takes the first "|__familia__" entry in dictionary enumeration order.
                if (string.IsNullOrEmpty(_famExterna))
                {
                    // legado: pega qualquer "|__familia__" e usa como fam. de todos os eixos
                    var fam = _tiposExternos
                        .Where(kv => kv.Key.EndsWith("|__familia__", StringComparison.Ordinal) && !string.IsNullOrEmpty(kv.Value))
                        .Select(kv => kv.Value)
                        .FirstOrDefault();
                    if (!string.IsNullOrEmpty(fam)) _famExterna = fam;
                }
                // External types are only used together with a family. Types without a family fall
                // through to the defaults.
                if (!string.IsNullOrEmpty(_famExterna))
                {
                    _famEfetiva = _famExterna;
                    _tiposEfetivos = _tiposExternos;
                    return;
                }
            }
            // Also reached after an exception in the block above, because that catch lets
            // resolution continue with whatever fields were already set.
            _famEfetiva = FAM_PREFERIDA;
            _tiposEfetivos = TIPOS_TAG;
        }
    }
}
