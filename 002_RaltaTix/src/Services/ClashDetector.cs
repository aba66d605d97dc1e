/*
 * Finds where pipes, fittings and accessories pass through structural elements and turns each hit
 * into a sized, oriented hole request. FindClashes walks the configured pipe and fitting items and
 * builds a test line for each. For the pipe-like categories this is the item's located line; for
 * the accessory categories it is a vertical line through the item's bounding box. It tests that
 * line against each structure's largest solid, or against a box made from the structure's bounding
 * box when the configuration asks to ignore existing voids. Hits are confirmed by a curve
 * intersection or by a ray-parity point-in-solid test, then sized with GetThickParam and
 * GetWidthParam. Points move between host and linked coordinates through each item's Transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;

namespace FuracaoPlugin
{
    /// <summary>
    /// Holds the document, configuration and progress callback for one run; FindClashes reads the
    /// configuration lists and keeps no other state between calls.
    /// </summary>
    public class ClashDetector
    {
        private Document _doc;
        private HoleConfiguration _config;
        /// <summary>
        /// Called with a status text, false, and a completion percentage from 0 to 100.
        /// </summary>
        private Action<string, bool, double> _updateProgress;
        public ClashDetector(Document doc, HoleConfiguration config, Action<string, bool, double> updateProgress) { _doc = doc; _config = config; _updateProgress = updateProgress; }
        /// <summary>
        /// Builds one lowercase text from the family-and-type value and the element name, folds a
        /// few accented vowels to plain letters, and returns true when any listed phrase appears.
        /// For example, "Ralo Linear 50" becomes "ralo linear 50", which matches. A null element
        /// counts as ignored, while an exception while reading counts as not ignored.
        /// </summary>
        private bool IsIgnored(Element e)
        {
            try
            {
                if (e == null) { return true; }
                // Only ã, õ, á, é and í are folded, so the phrases below are written without those
                // accents and without any other accented letter.
                string n = ((e.get_Parameter(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM)?.AsValueString() ?? "") + " " + e.Name).ToLower().Replace("ã", "a").Replace("õ", "o").Replace("á", "a").Replace("é", "e").Replace("í", "i");
                return n.Contains("antiinfiltracao") || n.Contains("anti infiltracao") || n.Contains("anti-infiltracao") || n.Contains("naousar") || n.Contains("nao usar") || n.Contains("ralolinear") || n.Contains("ralo linear"); 
            }
            catch { return false; }
        }
        /// <summary>
        /// Returns one Interference per item/structure pair that collides and is not grazing, in
        /// the order of the combined item list and then the structure list. An exception on one
        /// pair skips only that pair, and an exception on one item skips only that item.
        /// </summary>
        public List<Interference> FindClashes(List<ReportItem> reports)
        {
            // Fine detail is used for every structure solid fetched through GetSolid inside the
            // loops.
            var interferences = new List<Interference>(); Options opt = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = true };
            // Pipes come first, unfiltered, so the loop still checks them for null; fittings are
            // filtered here for a missing element or category.
            var allElements = _config.Pipes.Concat(_config.Fittings.Where(f => f != null && f.Element != null && f.Category != null)).ToList();
            int total = allElements.Count;
            for (int kIdx = 0; kIdx < total; kIdx++)
            {
                try
                {
                    var k = allElements[kIdx];
                    if (k == null || k.Element == null) { continue; }
                    // Reports progress on every tenth item; total is at least 1 inside the loop,
                    // so the division is defined. For example, kIdx 20 of 80 reports 25.
                    if (kIdx % 10 == 0) { _updateProgress($"Testando colisões ({kIdx}/{total})...", false, (double)kIdx / total * 100); }
                    var pipe = k.Element; if (pipe.Category == null || IsIgnored(pipe)) { continue; }
                    if (pipe is FamilyInstance fi && fi.GetSubComponentIds().Count > 0) { continue; } // IGNORA PEÇAS MÃE PARA EVITAR FUROS FANTASMAS EM ÂNGULOS

                    // The category number picks one of three branches below; an item matching none
                    // of them leaves pc null and is skipped.
                    int catId = (int)ElementIdCompat.ValorId(pipe.Category.Id);
                    bool isTuboIsolado = (catId == -2008044); 
                    bool isConexao = (catId == -2008000);     
                    bool isAcessorio = (catId == -2001160 || catId == -2008055); 

                    Curve pc = null; double pw = 0;
                    // The located line is stretched 0.03 past each end so that a pipe stopping
                    // flush with a face still intersects it. It is then moved into host
                    // coordinates with the item's Transform. A curved or missing location leaves
                    // pc null.
                    if (isTuboIsolado || isConexao)
                    {
                        if (((pipe.Location as LocationCurve)?.Curve as Line) is Line pl)
                        {
                            pc = Line.CreateBound(pl.GetEndPoint(0) - pl.Direction * 0.03, pl.GetEndPoint(1) + pl.Direction * 0.03).CreateTransformed(k.Transform);
                        }
                        var dp = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER) ?? pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                        // If neither diameter parameter is present or filled, 0.33 is used as the
                        // width.
                        pw = (dp != null && dp.HasValue) ? dp.AsDouble() : 0.33; 
                    }
                    else if (isAcessorio)
                    {
                        // The accessory's box is in its own document's coordinates, so both
                        // corners are moved to host coordinates before measuring.
                        var bb = pipe.get_BoundingBox(null);
                        if (bb == null) { continue; }
                        
                        // A rotating or mirroring Transform can swap corners, so min and max are
                        // recomputed per axis below.
                        XYZ p1 = k.Transform.OfPoint(bb.Min);
                        XYZ p2 = k.Transform.OfPoint(bb.Max);
                        
                        double minX = Math.Min(p1.X, p2.X); double maxX = Math.Max(p1.X, p2.X);
                        double minY = Math.Min(p1.Y, p2.Y); double maxY = Math.Max(p1.Y, p2.Y);
                        double minZ = Math.Min(p1.Z, p2.Z); double maxZ = Math.Max(p1.Z, p2.Z);
                        
                        double lenX = maxX - minX; double lenY = maxY - minY; double lenZ = maxZ - minZ;
                        
                        // The width is the larger horizontal extent, clamped: anything above 3.28
                        // is replaced by 0.5, and anything below 0.1 is raised to 0.1. For
                        // example, extents of 0.4 by 0.25 give 0.4.
                        pw = Math.Max(lenX, lenY);
                        if (pw > 3.28) { pw = 0.5; }
                        if (pw < 0.1) { pw = 0.1; }
                        
                        // The line is vertical through the box centre and reaches 0.08 beyond the
                        // top and bottom. For example, a height of 0.5 gives pLen 0.66, running
                        // from centre Z − 0.33 to centre Z + 0.33.
                        double pLen = lenZ + 0.16; 
                        XYZ center = new XYZ((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
                        XYZ start = new XYZ(center.X, center.Y, center.Z - (pLen / 2));
                        XYZ end = new XYZ(center.X, center.Y, center.Z + (pLen / 2));
                        
                        pc = Line.CreateBound(start, end);
                    } 
                    
                    // Only straight lines go on; pd is the unit direction that every slope test
                    // below reads.
                    if (pc == null || !(pc is Line l1)) { continue; }
                    XYZ pd = l1.Direction.Normalize();

                    foreach (var s in _config.Structures)
                    {
                        try
                        {
                            if (s == null || s.Element == null || s.Element.Category == null) { continue; }
                            int sCat = (int)ElementIdCompat.ValorId(s.Element.Category.Id);

                            // Structures of this category are never tested.
                            if (sCat == -2000151) { continue; }
                            bool pipeIsLinked = !k.Transform.IsIdentity; bool structIsLinked = !s.Transform.IsIdentity;
                            // A pair is skipped when both transforms are non-identity and their
                            // origins lie within 0.001 of each other.
                            if (pipeIsLinked && structIsLinked && k.Transform.Origin.IsAlmostEqualTo(s.Transform.Origin, .001)) { continue; }

                            Element vb = s.Element; int vbId = (int)ElementIdCompat.ValorId(vb.Category.Id);
                            // A slab-category element is skipped when this offset parameter reads
                            // as integer 0 and its type name contains any of the three words.
                            if (vbId == -2000032)
                            {
                                var sLvl = vb.get_Parameter(BuiltInParameter.FAMILY_LEVEL_OFFSET_PARAM); 
                                if (sLvl != null && sLvl.AsInteger() == 0) 
                                { 
                                    string typeName = (vb.Name ?? "").ToLower(); 
                                    if (typeName.Contains("arq") || typeName.Contains("acabamento") || typeName.Contains("piso")) { continue; } 
                                }
                            }

                            // Cheap vertical pre-check with a 0.02 margin before any solid work.
                            // For example, a line spanning Z 10–12 against a structure spanning
                            // 12.5–13.2 fails because 12 < 12.48, so the pair is skipped.
                            var vEB = vb.get_BoundingBox(null);
                            if (vEB != null && s.Transform != null)
                            {
                                double sMinZ = Math.Min(s.Transform.OfPoint(vEB.Min).Z, s.Transform.OfPoint(vEB.Max).Z); 
                                double sMaxZ = Math.Max(s.Transform.OfPoint(vEB.Min).Z, s.Transform.OfPoint(vEB.Max).Z);
                                double pMaxZ = Math.Max(pc.GetEndPoint(0).Z, pc.GetEndPoint(1).Z); 
                                double pMinZ = Math.Min(pc.GetEndPoint(0).Z, pc.GetEndPoint(1).Z);
                                
                                if (pMaxZ < sMinZ - .020 || pMinZ > sMaxZ + .020) { continue; }
                            }

                            // The solid is in the structure's own coordinates, so the test line is
                            // moved into them. Every point found from it is mapped back with
                            // s.Transform.OfPoint.
                            Curve pct = pc.CreateTransformed(s.Transform.Inverse);
                            Solid sl = GetSolid(vb, opt); if (sl == null) { continue; }
                            bool collided = false; 
                            XYZ cPt = null; double lenInt = 0;
                            Curve iCv = null; SolidCurveIntersection sic = null;
                            
                            try
                            {
                                // If the intersection call throws, sic stays null and only the
                                // endpoint fallback below can report a hit.
                                sic = sl.IntersectWithCurve(pct, new SolidCurveIntersectionOptions());
                            }
                            catch { }

                            if (isTuboIsolado || isConexao)
                            { 
                                if (sic != null && sic.SegmentCount > 0) 
                                { 
                                    // The longest intersected segment is kept, and it counts only
                                    // when at least 0.00328 long.
                                    for(int j=0; j<sic.SegmentCount; j++)
                                    { 
                                        Curve seg = sic.GetCurveSegment(j); 
                                        if (seg.Length > lenInt) { lenInt = seg.Length; iCv = seg; }
                                    } 
                                    if (lenInt >= .00328 && iCv != null) 
                                    { 
                                        if (vbId == -2000032) 
                                        { 
                                            try 
                                            { 
                                                var tPar = GetThickParam(vb); 
                                                XYZ p1 = iCv.GetEndPoint(0); XYZ p2 = iCv.GetEndPoint(1); 
                                                double intHeight = Math.Abs(p1.Z - p2.Z); 
                                                // For slabs, a steep line (|pd.Z| > 0.5) whose
                                                // segment rises less than half the slab thickness is
                                                // rejected. For example, with a thickness of 0.6 the
                                                // segment must span at least 0.3 vertically.
                                                if (Math.Abs(pd.Z) > 0.5 && intHeight < tPar * 0.50) 
                                                { 
                                                    collided = false; 
                                                } 
                                                else 
                                                { 
                                                    // The hole centre is the segment midpoint, mapped
                                                    // back to host coordinates.
                                                    collided = true; cPt = s.Transform.OfPoint(iCv.Evaluate(.5, true)); 
                                                } 
                                            } catch { } 
                                        } 
                                        else 
                                        { 
                                            collided = true; cPt = s.Transform.OfPoint(iCv.Evaluate(.5, true)); 
                                        } 
                                    } 
                                } 
                                
                                // Fallback for a line that ends inside the structure: exactly one
                                // endpoint must lie inside the solid. Its distance to the nearest
                                // face it projects onto must be at least half the thickness, which
                                // is the slab thickness for slabs and 0.5 otherwise.
                                if (!collided) 
                                { 
                                    try 
                                    { 
                                        XYZ pt1 = pct.GetEndPoint(0); XYZ pt2 = pct.GetEndPoint(1); 
                                        bool in1 = IsPointInsideSolid(pt1, sl); bool in2 = IsPointInsideSolid(pt2, sl); 
                                        if (in1 != in2) 
                                        { 
                                            XYZ insidePt = in1 ? pt1 : pt2; 
                                            double minDist = double.MaxValue; 
                                            if (sl.Faces != null) 
                                            { 
                                                foreach (Face f in sl.Faces) 
                                                { 
                                                    try 
                                                    { 
                                                        // Project returns null when the point does not
                                                        // project inside the face, so only faces that take
                                                        // the projection set minDist.
                                                        IntersectionResult ir = f.Project(insidePt); 
                                                        if (ir != null && ir.Distance < minDist) { minDist = ir.Distance; } 
                                                    } catch { } 
                                                }
                                            }
                                            
                                            double thick = (vbId == -2000032 ? GetThickParam(vb) : 0.5);
                                            if (minDist >= thick * 0.5) 
                                            { 
                                                collided = true; 
                                                var lDir = (pct as Line).Direction; 
                                                var ext1 = insidePt - lDir * 0.05; var ext2 = insidePt + lDir * 0.05; 
                                                iCv = Line.CreateBound(ext1, ext2); 
                                                cPt = s.Transform.OfPoint(iCv.Evaluate(.5, true)); 
                                            } 
                                        } 
                                    } catch { } 
                                } 
                            } 
                            else if (isAcessorio)
                            { 
                                // For accessories against slabs, the pair goes on only when the
                                // line's bottom plus 0.08 lies below the slab underside minus
                                // 0.065. For example, with a slab underside at Z 10, pMinZ must be
                                // below 9.855.
                                if (vbId == -2000032 && vEB != null) 
                                { 
                                    double sMinZ = Math.Min(s.Transform.OfPoint(vEB.Min).Z, s.Transform.OfPoint(vEB.Max).Z); 
                                    double pMinZ = Math.Min(pc.GetEndPoint(0).Z, pc.GetEndPoint(1).Z); 
                                    if (pMinZ + .08 >= sMinZ - .065) { continue; } 
                                } 

                                bool found = false; XYZ fPt = null; 
                                // The longest segment is chosen as in the pipe branch, with the
                                // same 0.00328 minimum length.
                                if (sic != null && sic.SegmentCount > 0) 
                                { 
                                    iCv = sic.GetCurveSegment(0); 
                                    for(int j=1; j<sic.SegmentCount; j++) 
                                    { 
                                        if(sic.GetCurveSegment(j).Length > iCv.Length) { iCv = sic.GetCurveSegment(j); }
                                    }
                                    
                                    if (iCv.Length >= .00328) 
                                    { 
                                        found = true; 
                                        fPt = s.Transform.OfPoint(iCv.Evaluate(.5, true)); 
                                    } 
                                } 
                                
                                if (!found) 
                                { 
                                     // If no segment qualifies, the line's midpoint is tested
                                     // inside the solid in structure coordinates. The
                                     // host-coordinate midpoint is then kept as the centre.
                                     XYZ pt = pc.Evaluate(.5, true); 
                                     XYZ tPt = s.Transform.Inverse.OfPoint(pt); 
                                     if (IsPointInsideSolid(tPt, sl)) { found = true; fPt = pt; }
                                } 

                                if (found && fPt != null) { collided = true; cPt = fPt; }
                            } 

                            if (collided && cPt != null)
                            {
                                bool isColumn = (sCat == -2001330);
                                bool isSlab = (vbId == -2000032);
                                bool hSlope = false, graz = false, diag = false;
                                // Spacing and excess length come from the configuration, divided
                                // by 304.8 to turn millimetres into feet, and use the slab or beam
                                // values.
                                double sp = (isSlab ? _config.SlabSpacing : _config.BeamSpacing) / 304.8;
                                
                                XYZ lcPt = s.Transform.Inverse.OfPoint(cPt);
                                // Defaults to a vertical square hole as wide as the item; each
                                // branch below overrides these values.
                                XYZ hDir = XYZ.BasisZ; double hW = pw; double hH = pw; double hL = 0; 
                                double ex = (isSlab ? _config.SlabExcessLength : _config.BeamExcessLength) / 304.8;

                                if (isSlab)
                                {
                                    // Slab slope classes: |pd.Z| below 0.8 marks a high slope and
                                    // a hole along the pipe, 0.8 up to 0.98 marks diagonal, and
                                    // anything steeper is treated as plain vertical.
                                    if (Math.Abs(pd.Z) < .8) { hSlope = true; graz = true; }
                                    else if (Math.Abs(pd.Z) < .98) { diag = true; }
                                    
                                    double laje_espessura = GetThickParam(vb);
                                    if (graz) 
                                    { 
                                        hDir = pd; 
                                        // The length is the pipe's run through the slab, thickness
                                        // / |pd.Z|, with |pd.Z| floored at 0.1 and the result
                                        // capped at four times the thickness. For example, a
                                        // thickness of 0.5 with pd.Z 0.6 gives 0.833, under the
                                        // 2.0 cap.
                                        double tz = Math.Max(Math.Abs(pd.Z), 0.1); 
                                        double cv = laje_espessura / tz; 

                                        if (cv > laje_espessura * 4.0) { cv = laje_espessura * 4.0; } 
                                        hL = cv + ex; hW = pw + sp; hH = pw + sp; 
                                    }
                                    else 
                                    { 
                                        // Vertical and diagonal cases get a vertical hole whose
                                        // centre height is moved to the middle of the slab's
                                        // bounding box.
                                        hDir = XYZ.BasisZ; 
                                        hL = laje_espessura + ex;
                                        
                                        if (vEB != null)
                                        {
                                            double lajeMinZ = Math.Min(s.Transform.OfPoint(vEB.Min).Z, s.Transform.OfPoint(vEB.Max).Z);
                                            double lajeMaxZ = Math.Max(s.Transform.OfPoint(vEB.Min).Z, s.Transform.OfPoint(vEB.Max).Z);
                                            double lajeCenterZ = (lajeMinZ + lajeMaxZ) / 2;
                                            cPt = new XYZ(cPt.X, cPt.Y, lajeCenterZ);
                                        }

                                        // The width grows with tilt by pw × horizontal/vertical,
                                        // capped at pw. For example, pw 0.33 with pd (0.3, 0,
                                        // 0.954) gives a tilt of about 0.104, so hW ≈ 0.434 + sp.
                                        double absZ = Math.Abs(pd.Z);
                                        if (absZ < 0.1) { absZ = 0.1; }
                                        double hLen = Math.Sqrt(pd.X * pd.X + pd.Y * pd.Y);
                                        double tiltX = pw * (hLen / absZ);
                                        if (tiltX > pw) { tiltX = pw; }
                                        
                                        hW = pw + tiltX + sp; 
                                        hH = hW; 
                                    } 
                                }
                                else if (isColumn) 
                                { 
                                    // Column holes follow the pipe and are as long as the column
                                    // width plus the excess length.
                                    hDir = pd; hL = GetWidthParam(vb) + ex; 
                                    hW = pw + sp; hH = pw + sp; 
                                }
                                else 
                                { 
                                    // The beam axis comes from its located line, or else from the
                                    // longer horizontal side of its bounding box, or else defaults
                                    // to X.
                                    Line sL = (vb.Location as LocationCurve)?.Curve as Line; XYZ vD = XYZ.BasisX; 
                                    if (sL != null) { vD = s.Transform.OfVector(sL.Direction).Normalize(); } 
                                    else { var vEBBeam = vb.get_BoundingBox(null); if (vEBBeam != null) { var eMin = s.Transform.OfPoint(vEBBeam.Min); var eMax = s.Transform.OfPoint(vEBBeam.Max); double dxC = Math.Abs(eMax.X - eMin.X); double dyC = Math.Abs(eMax.Y - eMin.Y); vD = dxC > dyC ? XYZ.BasisX : XYZ.BasisY; } } 
                                    
                                    // A steep pipe through a beam (|pd.Z| > 0.707) gets a vertical
                                    // hole as long as the beam's box height. A height under 0.3,
                                    // or a missing box, uses 0.5 instead.
                                    if (Math.Abs(pd.Z) > .707) 
                                    { 
                                        hDir = XYZ.BasisZ; 
                                        double bEX = (vEB != null) ? Math.Abs(s.Transform.OfPoint(vEB.Max).Z - s.Transform.OfPoint(vEB.Min).Z) : 0.5; 
                                        if(bEX < 0.3) { bEX = 0.5; } 
                                        hL = bEX + ex; hW = pw + sp; hH = pw + sp; 
                                    } 
                                    else 
                                    { 
                                        // The horizontal normal to the beam axis, flipped to point
                                        // the same way as the pipe, is used as the hole direction.
                                        hDir = new XYZ(-vD.Y, vD.X, 0).Normalize(); if (hDir.DotProduct(pd) < 0) { hDir = -hDir; } 
                                        hL = GetWidthParam(vb) + ex; 
                                        
                                        double absHD = Math.Abs(pd.DotProduct(hDir)); if (absHD < .1) { absHD = .1; } 
                                        double absDotX = Math.Abs(pd.DotProduct(vD)); 
                                        double absZ = Math.Abs(pd.Z); 
                                        
                                        // Along-axis and vertical components of the pipe, each
                                        // divided by its across-beam component (floored at 0.1),
                                        // widen the hole and are capped at pw. For example, pw
                                        // 0.33 with components 0.6 along and 0.8 across gives tX ≈
                                        // 0.248, so hW ≈ 0.578 + sp.
                                        double tX = pw * (absDotX / absHD);
                                        double tZ = pw * (absZ / absHD);
                                        
                                        if (tX > pw) tX = pw;
                                        if (tZ > pw) tZ = pw;
                                        
                                        hW = pw + tX + sp; 
                                        hH = pw + tZ + sp; 
                                        
                                        // Both sides are capped at 1.64 regardless of tilt and
                                        // spacing.
                                        if (hW > 1.64) { hW = 1.64; } 
                                        if (hH > 1.64) { hH = 1.64; } 
                                    }
                                }
                                
                                // A hit counts as grazing when the centre, in structure
                                // coordinates, lies closer than radius − 0.03 to a side face and
                                // projects inside that face. For example, pw 0.33 gives a limit of
                                // 0.135.
                                bool grazing = false;
                                double radius = pw / 2;
                                double tol = .03;
                                
                                if (vb.Category != null && sl.Faces != null)
                                {
                                    foreach (Face f in sl.Faces)
                                    {
                                        PlanarFace pf = f as PlanarFace;
                                        if (pf != null && Math.Abs(pf.FaceNormal.Z) < 0.5) // Identifica se é face lateral/retangular
                                        {
                                            IntersectionResult ir = pf.Project(lcPt);
                                            if (ir != null && ir.Distance < (radius - tol))
                                            {
                                                if (f.IsInside(ir.UVPoint)) 
                                                {
                                                    grazing = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                if (grazing) { continue; } // Pula gerar linhas para o furo raspado
                                
                                // Because grazing hits were skipped above, IsGrazing is false on
                                // every record added. Only accessory hits carry the warning
                                // message.
                                interferences.Add(new Interference { CenterPoint = cPt, HoleDirection = hDir, HoleWidth = hW, HoleHeight = hH, HoleLength = hL, PipeDirection = pd, PipeDiameter = pw, IsSlab = isSlab, SourcePipeId = pipe.Id, SourceStructureId = vb.Id, IsColumnClash = isColumn, IsFittingClash = isAcessorio, IsHighSlope = hSlope, IsDiagonal = diag, IsGrazing = grazing, CriticalMessage = isAcessorio ? "Atenção: Furo gerado por acessório/peça." : "" });
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return interferences;
        }
        
        /// <summary>
        /// When the configuration ignores existing voids and a box can be built, the bounding-box
        /// solid is returned. Otherwise the largest-volume solid found at top level or one instance
        /// level deep is returned. If none is found or anything throws, the result is null.
        /// </summary>
        private Solid GetSolid(Element e, Options opt)
        {
            try 
            { 
                if (e == null) { return null; }
                
                // Se ignorar modelos existentes for ativado, cria o paralelepípedo
                if (_config.IgnoreExistingVoids)
                {
                    Solid boxSolid = CriarSolidoDeBoundingBox(e.get_BoundingBox(null));
                    if (boxSolid != null) { return boxSolid; }
                }

                GeometryElement ge = e.get_Geometry(opt); if (ge == null) { return null; }
                Solid bS = null; double bV = 0; 
                foreach (GeometryObject go in ge) 
                { 
                    // The running best starts at volume 0, so a zero-volume solid is never chosen.
                    if (go is Solid s && s.Volume > bV) { bV = s.Volume; bS = s; } 
                    else if (go is GeometryInstance gi) 
                    { 
                        // Instance geometry comes back already placed by the instance's transform,
                        // so it shares coordinates with top-level solids.
                        GeometryElement ig = gi.GetInstanceGeometry(); 
                        if (ig != null) 
                        { 
                            foreach (GeometryObject obj in ig) 
                            { 
                                if (obj is Solid si && si.Volume > bV) { bV = si.Volume; bS = si; } 
                            } 
                        }
                    }
                }
                return bS;
            } 
            catch { return null; }
        }

        /// <summary>
        /// Returns false for null input or a solid without faces. Otherwise it rejects points
        /// outside the solid's box plus 0.001, then casts a ray and counts face crossings.
        /// </summary>
        private bool IsPointInsideSolid(XYZ point, Solid s)
        {
            try
            {
                if (s == null || point == null) { return false; }
                if (s.Faces == null || s.Faces.Size == 0) { return false; }

                BoundingBoxXYZ bb = null;
                try { bb = s.GetBoundingBox(); } catch { }
                
                if (bb != null)
                {
                    // BoundingBox do Revit pode vir com Transform. Pontos do projeto (distante).
                    // Precisamos converter o ponto absoluto para a matriz do Solido local.
                    XYZ localPoint = bb.Transform.Inverse.OfPoint(point);
                    
                    if (localPoint.X < bb.Min.X - 0.001 || localPoint.X > bb.Max.X + 0.001) { return false; }
                    if (localPoint.Y < bb.Min.Y - 0.001 || localPoint.Y > bb.Max.Y + 0.001) { return false; }
                    if (localPoint.Z < bb.Min.Z - 0.001 || localPoint.Z > bb.Max.Z + 0.001) { return false; }
                }

                // Direção levemente inclinada em relação ao eixo X (1, 0, 0)
                // Assim o raio nunca fica alinhado exatamente com arestas ou faces do sólido
                XYZ direction = new XYZ(1, 0.0001, 0.0002).Normalize();
                
                // Um raio de 1000 pés garante que a linha atravesse o sólido por completo.
                Line line = Line.CreateBound(point, point + direction * 1000.0);

                // Counts every intersection result on every face; a face whose Intersect throws
                // adds nothing to the count.
                int countDataIntersections = 0;

                foreach (Face f in s.Faces)
                {
                    if (f == null) { continue; }
                    
                    IntersectionResultArray ira = null;
                    SetComparisonResult res;
                    try 
                    {
                        res = f.Intersect(line, out ira);
                    }
                    catch
                    {
                        continue; 
                    }
                    
                    if (res == SetComparisonResult.Overlap && ira != null)
                    {
                        foreach (object obj in ira)
                        {
                            if (obj is IntersectionResult) 
                            {
                                countDataIntersections++;
                            }
                        }
                    }
                }

                // An odd count means inside. For example, a ray from inside a box crosses one
                // face, giving 1 and true, while one from outside that passes through crosses two,
                // giving 2 and false.
                return (countDataIntersections % 2 == 1);
            }
            catch { return false; }
        }
        
        /// <summary>
        /// Checks the parameters "b", "Largura" and "Width" in that order. It then falls back to
        /// the smaller horizontal side of the bounding box, for example 0.66 from a 0.66 by 4.0
        /// box. Without a box, or on any exception, it returns 0.5.
        /// </summary>
        private double GetWidthParam(Element e)
        {
            try
            {
                var p = e.LookupParameter("b") ?? e.LookupParameter("Largura") ?? e.LookupParameter("Width");
                if (p != null && p.HasValue) { return p.AsDouble(); }
                var vb = e.get_BoundingBox(null);
                if (vb != null) { return Math.Min(Math.Abs(vb.Max.X - vb.Min.X), Math.Abs(vb.Max.Y - vb.Min.Y)); }
                return 0.5;
            }
            catch { return 0.5; }
        }

        /// <summary>
        /// Reads the floor thickness parameter or "Espessura". It then falls back to the
        /// bounding-box height, and finally to 0.3 when there is no box or something throws.
        /// </summary>
        private double GetThickParam(Element e)
        {
            try 
            {
                var p = e.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM) ?? e.LookupParameter("Espessura");
                if (p != null && p.HasValue) { return p.AsDouble(); }
                var vb = e.get_BoundingBox(null);
                if (vb != null) { return vb.Max.Z - vb.Min.Z; }
                return 0.3;
            } 
            catch { return 0.3; }
        }

        /// <summary>
        /// Draws the box's bottom rectangle at Min.Z through its four corners and extrudes it
        /// upward by the box height, giving an axis-aligned solid. If any geometry call throws, for
        /// example on a flat or degenerate box, the result is null.
        /// </summary>
        private Solid CriarSolidoDeBoundingBox(BoundingBoxXYZ bb)
        {
            try
            {
                if (bb == null) { return null; }
                XYZ pMin = bb.Min;
                XYZ pMax = new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z);
                XYZ pMax2 = new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z);
                XYZ pMax3 = new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z);

                List<Curve> profile = new List<Curve>();
                profile.Add(Line.CreateBound(pMin, pMax));
                profile.Add(Line.CreateBound(pMax, pMax2));
                profile.Add(Line.CreateBound(pMax2, pMax3));
                profile.Add(Line.CreateBound(pMax3, pMin));

                CurveLoop loop = CurveLoop.Create(profile);
                List<CurveLoop> loops = new List<CurveLoop>();
                loops.Add(loop);

                double height = bb.Max.Z - bb.Min.Z;
                return GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, height);
            }
            catch { return null; }
        }
    }
}
