/*
 * Reads system and type data and a radius from MEP elements, tests points against a visible Z
 * range, picks a Z height inside that range, and walks the connected network breadth-first from
 * one end of a pipe. The range tests share _sectionBox, _sbTransform, _planZMin and _planZMax. The
 * section box wins whenever both it and its transform are set; otherwise the plan Z bounds apply.
 * PercorrerDirecao uses TemFaixaZ and NaSb to stop the walk once it leaves that range.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Tipo comes first from the name of the pipe's piping system type, then from a built-in
        /// parameter. Sistema comes from the first parameter whose name contains both "Classifica"
        /// and "sistema", matched case-sensitively. Either value stays "" when nothing matches or a
        /// read throws.
        /// </summary>
        private (string Sistema, string Tipo) ExtrairParams(Element el)
        {
            string sistema = "", tipo = "";
            try
            {
                // Only a Pipe attached to a PipingSystem gets here; any other element falls
                // through to the parameter fallback.
                if (el is Pipe pipe && pipe.MEPSystem is PipingSystem ps
                    && _doc.GetElement(ps.GetTypeId()) is PipingSystemType pst)
                    tipo = pst.Name ?? "";
            }
            catch { }
            if (string.IsNullOrEmpty(tipo))
            {
                try
                {
                    var p = el.get_Parameter((BuiltInParameter)(-1140324));
                    // The formatted value is preferred over the raw string.
                    if (p != null) tipo = p.AsValueString() ?? p.AsString() ?? "";
                }
                catch { }
            }
            foreach (Parameter p in el.Parameters)
            {
                try
                {
                    var name = p.Definition?.Name ?? "";
                    if (name.Contains("Classifica") && name.Contains("sistema"))
                    { sistema = p.AsString() ?? p.AsValueString() ?? ""; break; }
                }
                catch { }
            }
            return (sistema, tipo);
        }

        /// <summary>
        /// Tries the two parameters in order, converts the first one that has a value with Ft2Mm,
        /// and halves it. The method returns 0 when neither parameter has a value, so a missing
        /// value looks the same as a zero one.
        /// </summary>
        private double GetRaioMm(Element el)
        {
            foreach (var biP in new[] {
                (BuiltInParameter)(-1140238),
                (BuiltInParameter)(-1140225),
            })
            {
                try
                {
                    var p = el.get_Parameter(biP);
                    if (p != null && p.HasValue) return Ft2Mm(p.AsDouble()) / 2.0;
                }
                catch { }
            }
            return 0;
        }

        private bool NaSb(XYZ p)
        {
            if (_sectionBox != null && _sbTransform != null)
            {
                // The box's Min and Max are in the box's own coordinates, so the point is moved
                // into that frame first.
                var pLocal = _sbTransform.Inverse.OfPoint(p);
                return pLocal.X >= _sectionBox.Min.X && pLocal.X <= _sectionBox.Max.X
                    && pLocal.Y >= _sectionBox.Min.Y && pLocal.Y <= _sectionBox.Max.Y
                    && pLocal.Z >= _sectionBox.Min.Z && pLocal.Z <= _sectionBox.Max.Z;
            }
            // Each bound that is missing lets every point pass.
            return !_planZMin.HasValue || !_planZMax.HasValue || (p.Z >= _planZMin.Value && p.Z <= _planZMax.Value);
        }

        /// <summary>
        /// Unlike NaSb, this needs both plan bounds, so with only one bound set the walk skips the
        /// range test.
        /// </summary>
        private bool TemFaixaZ() =>
            (_sectionBox != null && _sbTransform != null) || (_planZMin.HasValue && _planZMax.HasValue);

        private double ZVisivel(XYZ ptBase, XYZ ptTopo)
        {
            if (_sectionBox == null || _sbTransform == null)
            {
                // If the segment crosses zMax, the result is just under that bound; otherwise it
                // is measured down from the top point.
                if (_planZMax.HasValue)
                {
                    double zMax = _planZMax.Value;
                    if (ptTopo.Z > zMax && ptBase.Z < zMax) return zMax - M2Ft(50.0);
                    if (ptTopo.Z <= zMax) return ptTopo.Z - M2Ft(100.0);
                    return ptTopo.Z - M2Ft(100.0);
                }
            }
            if (_sectionBox == null || _sbTransform == null) return ptTopo.Z - M2Ft(100.0);
            var inv = _sbTransform.Inverse;
            var pBase = inv.OfPoint(ptBase);
            var pTopo = inv.OfPoint(ptTopo);
            double dz = pTopo.Z - pBase.Z;
            // Segments that are nearly flat in the box frame skip the plane intersection, which
            // avoids dividing by a tiny dz.
            if (Math.Abs(dz) > 0.001)
            {
                double? tMelhor = null;
                foreach (double zEdge in new[] { _sectionBox.Max.Z, _sectionBox.Min.Z })
                {
                    // Example: local base Z 0, top Z 10, Max.Z 8, Min.Z -2 gives t = 0.8 and t =
                    // -0.2. Only 0.8 is in range, so the result is the world Z 80% of the way
                    // along, minus the offset. The same t holds in world Z because the transform
                    // is linear.
                    double t = (zEdge - pBase.Z) / dz;
                    if (t >= 0 && t <= 1)
                        if (tMelhor == null || Math.Abs(t - 1) < Math.Abs(tMelhor.Value - 1)) tMelhor = t;
                }
                if (tMelhor != null)
                    return ptBase.Z + (ptTopo.Z - ptBase.Z) * tMelhor.Value - M2Ft(DIST_RUIM_MM);
            }
            return ptTopo.Z - M2Ft(100.0);
        }

        private (ResultadoPercurso resultado, Element fixture) PercorrerDirecao(
            Element tubo, string direcao)
        {
            try
            {
                var curve = (tubo.Location as LocationCurve)?.Curve;
                if (curve == null) return (ResultadoPercurso.Termina, null);
                var lp0 = curve.GetEndPoint(0);
                var lp1 = curve.GetEndPoint(1);
                // "cima" starts from the higher end; any other string starts from the lower end.
                var ptBase = direcao == "cima"
                    ? (lp0.Z >= lp1.Z ? lp0 : lp1)
                    : (lp0.Z <= lp1.Z ? lp0 : lp1);

                // The start connector is the one nearest to that end.
                var cm = GetConnMgr(tubo);
                if (cm == null) return (ResultadoPercurso.Termina, null);
                Connector connInicio = null;
                double minDist = double.MaxValue;
                foreach (Connector c in cm.Connectors)
                {
                    double d = c.Origin.DistanceTo(ptBase);
                    if (d < minDist) { minDist = d; connInicio = c; }
                }
                if (connInicio == null) return (ResultadoPercurso.Termina, null);

                List<Element> conectados = new List<Element>();
                try
                {
                    foreach (Connector r in connInicio.AllRefs)
                        if (r.Owner.Id != tubo.Id) conectados.Add(r.Owner);
                }
                catch { }
                if (conectados.Count == 0) return (ResultadoPercurso.Termina, null);

                // Ids are marked when queued, so each element enters the queue at most once. Each
                // entry keeps the id it came from, so GetConectados can skip going back.
                HashSet<long> visitados = new HashSet<long> { ElementIdCompat.ValorId(tubo.Id) };
                var fila = new Queue<(Element el, long ancestral)>();
                foreach (var e in conectados)
                {
                    visitados.Add(ElementIdCompat.ValorId(e.Id));
                    fila.Enqueue((e, ElementIdCompat.ValorId(tubo.Id)));
                }

                int steps = 0;
                // The walk ends with Indefinido when the queue empties or MAX_STEPS elements have
                // been taken.
                while (fila.Count > 0 && steps < MAX_STEPS)
                {
                    var (atual, ancestral) = fila.Dequeue();
                    steps++;

                    // These checks run before the range test, so a match is reported even outside
                    // the range.
                    if (EhAcessorioGaveta(atual))
                        return (ResultadoPercurso.Gaveta, atual);
                    if (EhPecaSanitaria(atual))
                        return (ResultadoPercurso.Fixture, atual);

                    if (TemFaixaZ())
                    {
                        try
                        {
                            var bb = atual.get_BoundingBox(null);
                            if (bb != null)
                            {
                                var centro = new XYZ(
                                    (bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, (bb.Min.Z + bb.Max.Z) / 2);
                                // The first element whose bounding-box centre is out of range ends
                                // the whole walk, not only that branch.
                                if (!NaSb(centro)) return (ResultadoPercurso.Continua, null);
                            }
                        }
                        catch { }
                    }

                    int catVal = CatId(atual);
                    // Only pipes and accessory categories are expanded; any other element is a
                    // dead end.
                    if (catVal == CAT_TUBO || _catAcessorio.Contains(catVal))
                    {
                        foreach (var viz in GetConectados(atual, ancestral))
                        {
                            if (!visitados.Contains(ElementIdCompat.ValorId(viz.Id)))
                            {
                                visitados.Add(ElementIdCompat.ValorId(viz.Id));
                                fila.Enqueue((viz, ElementIdCompat.ValorId(atual.Id)));
                            }
                        }
                    }
                }

                return (ResultadoPercurso.Indefinido, null);
            }
            catch
            {
                return (ResultadoPercurso.Indefinido, null);
            }
        }
    }
}
