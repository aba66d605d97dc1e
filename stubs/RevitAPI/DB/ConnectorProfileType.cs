// Stand-in do RevitAPI (Autodesk.Revit.DB.ConnectorProfileType): forma da seção de um conector.
namespace Autodesk.Revit.DB
{
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
}
