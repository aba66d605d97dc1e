// Stand-in do RevitAPI: tipo de cota, agrupado pelo estilo.
namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, SpotCoordinate, SpotSlope, Diameter, AlignmentStationLabel, LinearFixed }

    public class DimensionType : ElementType
    {
        public DimensionType(Document document) : base(document) { }
        public DimensionStyleType StyleType { get; set; }
    }
}
