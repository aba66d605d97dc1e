// Stand-in do RevitAPI (Autodesk.Revit.DB.IFCVersion): as versões do esquema IFC que o projeto escolhe.
namespace Autodesk.Revit.DB
{
    public enum IFCVersion { IFC2x3CV2, IFC4, IFC4RV, IFC4DTV }
}
