// Stand-in do RevitAPI (Autodesk.Revit.DB.Material): material com cor e transparência; Create o põe no documento.
namespace Autodesk.Revit.DB
{
    public class Material : Element
    {
        public Material(Document document) : base(document) { }
        public static ElementId Create(Document doc, string nome) => doc.Adicionar(new Material(doc) { Name = nome }).Id;
        public Color Color { get; set; }
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }
}
