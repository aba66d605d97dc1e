// Stand-in do RevitAPI (Autodesk.Revit.DB.Transform): sistema de coordenadas (origem e eixo Z).
namespace Autodesk.Revit.DB
{
    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisZ { get; set; } = new XYZ(0, 0, 1);
    }
}
