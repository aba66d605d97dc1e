// Stand-in do RevitAPI (Autodesk.Revit.DB.Location): posição de um elemento.
namespace Autodesk.Revit.DB
{
    public class Location
    {
        public virtual bool Move(XYZ translacao) => false;
    }
}
