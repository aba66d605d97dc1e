// Stand-in do RevitAPI: ponto/vetor 3D (pés), com a distância entre pontos.
using System;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double DistanceTo(XYZ outro) =>
            Math.Sqrt((X - outro.X) * (X - outro.X) + (Y - outro.Y) * (Y - outro.Y) + (Z - outro.Z) * (Z - outro.Z));
    }
}
