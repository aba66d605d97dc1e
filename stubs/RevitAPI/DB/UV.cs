// Stand-in do RevitAPI (Autodesk.Revit.DB.UV): ponto 2D sobre uma face.
namespace Autodesk.Revit.DB
{
    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }
}
