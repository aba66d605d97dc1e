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
    }
}
