// Stand-in do RevitAPI (Autodesk.Revit.DB.Dimension): cota numa vista.
namespace Autodesk.Revit.DB
{
    public class Dimension : Element
    {
        public Dimension(Document document) : base(document) { }

        // A linha e as referências da criação; texto e chamada ficam como dados (não há desenho aqui).
        public Curve Curve { get; internal set; }
        public ReferenceArray References { get; internal set; } = new ReferenceArray();
        public DimensionType DimensionType => Document?.GetElement(GetTypeId()) as DimensionType;
        public System.Collections.Generic.List<DimensionSegment> Segments { get; } = new System.Collections.Generic.List<DimensionSegment>();
        public int NumberOfSegments => Segments.Count;
        public XYZ TextPosition { get; set; }
        public string ValueString { get; set; } = "";
        public bool HasLeader { get; set; }
        public XYZ LeaderEndPosition { get; set; }

        /// <summary>Caixa da cota: a da sua linha (não há texto desenhado aqui).</summary>
        public override BoundingBoxXYZ get_BoundingBox(View vista)
        {
            if (CaixaEnvolvente != null || Curve == null) return CaixaEnvolvente;
            XYZ a = Curve.GetEndPoint(0), b = Curve.GetEndPoint(1);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y), System.Math.Min(a.Z, b.Z)),
                Max = new XYZ(System.Math.Max(a.X, b.X), System.Math.Max(a.Y, b.Y), System.Math.Max(a.Z, b.Z)),
            };
        }
    }
}
