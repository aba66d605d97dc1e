// Stand-in do RevitAPI (Autodesk.Revit.DB.Mechanical.Duct): duto; Create o põe no documento com largura e altura.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve
    {
        public Duct(Document document) : base(document) { }

        public static Duct Create(Document doc, ElementId sistemaId, ElementId tipoId, ElementId nivelId, XYZ inicio, XYZ fim)
        {
            // Unlike Revit, where a new duct has two end connectors, this duct gets none here.
            var d = Criar(new Duct(doc), new Category(BuiltInCategory.OST_DuctCurves, "Dutos"), sistemaId,
                BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, tipoId, nivelId, inicio, fim);
            d.AdicionarParametro("Largura", StorageType.Double, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            d.AdicionarParametro("Altura", StorageType.Double, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            return d;
        }
    }
}
