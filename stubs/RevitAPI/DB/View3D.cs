// Stand-in do RevitAPI (Autodesk.Revit.DB.View3D): vista 3D com caixa de corte.
namespace Autodesk.Revit.DB
{
    public class View3D : View
    {
        public View3D(Document document) : base(document) { }

        public static View3D CreateIsometric(Document doc, ElementId tipoVistaId)
        {
            var v = doc.Adicionar(new View3D(doc) { Name = "{3D}" });
            v.ChangeTypeId(tipoVistaId);
            return v;
        }

        public bool IsSectionBoxActive { get; set; }
        private BoundingBoxXYZ _caixaCorte;
        public void SetSectionBox(BoundingBoxXYZ caixa) { IsSectionBoxActive = true; _caixaCorte = caixa; }
        public BoundingBoxXYZ GetSectionBox() => _caixaCorte;
        /// <summary>Orientação travada (o que o detalhamento em 3D exige para etiquetar).</summary>
        public bool IsLocked { get; set; }
    }
}
