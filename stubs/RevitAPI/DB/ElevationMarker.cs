// Stand-in do RevitAPI (Autodesk.Revit.DB.ElevationMarker): marcador de elevação com quatro posições
// (0..3); CreateElevation põe no documento a elevação da posição pedida, vista a partir da planta dada.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Elevations are named ViewSections that take the marker's scale and type. Unlike Revit, an
    /// index that already holds a view is not refused, and no view direction is set.
    /// </summary>
    public class ElevationMarker : Element
    {
        public ElevationMarker(Document document) : base(document) { }
        public XYZ Origem { get; private set; }
        public int Escala { get; private set; }

        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
        {
            var marcador = document.Adicionar(new ElevationMarker(document) { Name = "Marcador de elevação", Origem = origin, Escala = initialViewScale });
            marcador.ChangeTypeId(viewFamilyTypeId);
            return marcador;
        }

        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            if (index < 0 || index > 3) throw new System.ArgumentOutOfRangeException(nameof(index));
            if (!(document.GetElement(viewPlanId) is ViewPlan)) throw new System.ArgumentException("A vista de referência deve ser uma planta.", nameof(viewPlanId));
            var elevacao = document.Adicionar(new ViewSection(document) { Name = "Elevação " + (index + 1), ViewType = ViewType.Elevation, Scale = Escala });
            elevacao.ChangeTypeId(GetTypeId());
            return elevacao;
        }
    }
}
