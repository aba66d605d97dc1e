// Stand-in do RevitAPI: StructuralType, tipo estrutural de uma instância nova.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}
