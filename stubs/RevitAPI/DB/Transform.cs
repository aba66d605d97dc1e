// Stand-in do RevitAPI (Autodesk.Revit.DB.Transform): transformação afim (bases + origem), matemática real.
namespace Autodesk.Revit.DB
{
    public class Transform
    {
        /// <summary>
        /// Revit's Transform has no public constructor taking an origin and bases; this stub adds
        /// one, where the library builds transforms through Identity, CreateTranslation, its other
        /// static methods or copying.
        /// </summary>
        public Transform(XYZ origem, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            Origin = origem; BasisX = basisX; BasisY = basisY; BasisZ = basisZ;
        }

        public static Transform Identity => new Transform(new XYZ(0, 0, 0), XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public static Transform CreateTranslation(XYZ v) => new Transform(v, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public bool IsIdentity =>
            Origin.IsAlmostEqualTo(new XYZ(0, 0, 0), 1e-9) && BasisX.IsAlmostEqualTo(XYZ.BasisX, 1e-9) &&
            BasisY.IsAlmostEqualTo(XYZ.BasisY, 1e-9) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ, 1e-9);

        public bool AlmostEqual(Transform t) =>
            Origin.IsAlmostEqualTo(t.Origin, 1e-9) && BasisX.IsAlmostEqualTo(t.BasisX, 1e-9) &&
            BasisY.IsAlmostEqualTo(t.BasisY, 1e-9) && BasisZ.IsAlmostEqualTo(t.BasisZ, 1e-9);

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Multiply(Transform t) => new Transform(OfPoint(t.Origin), OfVector(t.BasisX), OfVector(t.BasisY), OfVector(t.BasisZ));

        public Transform Inverse
        {
            get
            {
                // Inversa da matriz 3x3 das bases (colunas) pela adjunta, e origem -M⁻¹·o.
                XYZ a = BasisX, b = BasisY, c = BasisZ;
                double det = a.X * (b.Y * c.Z - c.Y * b.Z) - b.X * (a.Y * c.Z - c.Y * a.Z) + c.X * (a.Y * b.Z - b.Y * a.Z);
                var ix = new XYZ((b.Y * c.Z - c.Y * b.Z) / det, (c.Y * a.Z - a.Y * c.Z) / det, (a.Y * b.Z - b.Y * a.Z) / det);
                var iy = new XYZ((c.X * b.Z - b.X * c.Z) / det, (a.X * c.Z - c.X * a.Z) / det, (b.X * a.Z - a.X * b.Z) / det);
                var iz = new XYZ((b.X * c.Y - c.X * b.Y) / det, (c.X * a.Y - a.X * c.Y) / det, (a.X * b.Y - b.X * a.Y) / det);
                var inv = new Transform(new XYZ(0, 0, 0), ix, iy, iz);
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }
    }
}
