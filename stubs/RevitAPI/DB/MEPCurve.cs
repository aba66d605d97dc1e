// Stand-in do RevitAPI (Autodesk.Revit.DB.MEPCurve): base de tubos e dutos (curva com tipo e sistema).
namespace Autodesk.Revit.DB
{
    public class MEPCurve : Element
    {
        public MEPCurve(Document document) : base(document) { }

        private ConnectorManager _conectores;
        public ConnectorManager ConnectorManager => _conectores ??= new ConnectorManager(this);
        public MEPSystem MEPSystem { get; set; }
        public Level ReferenceLevel => Document?.GetElement(LevelId) as Level;

        /// <summary>O que Pipe.Create e Duct.Create fazem: põe a curva no documento com tipo, nível e sistema.
        /// Como no Revit, o nome do elemento é o nome do seu tipo.</summary>
        internal static T Criar<T>(T curva, Category categoria, ElementId sistemaId, BuiltInParameter parSistema,
            ElementId tipoId, ElementId nivelId, XYZ inicio, XYZ fim) where T : MEPCurve
        {
            Document doc = curva.Document;
            curva.Name = doc.GetElement(tipoId)?.Name ?? "";
            curva.Category = categoria;
            curva.LevelId = nivelId;
            curva.Location = new LocationCurve(Line.CreateBound(inicio, fim));
            doc.Adicionar(curva);
            curva.ChangeTypeId(tipoId);
            curva.AdicionarParametro("Tipo de sistema", StorageType.ElementId, parSistema).Set(sistemaId);
            curva.AdicionarParametro("Comprimento", StorageType.Double, BuiltInParameter.CURVE_ELEM_LENGTH).Set(inicio.DistanceTo(fim));
            return curva;
        }
    }
}
