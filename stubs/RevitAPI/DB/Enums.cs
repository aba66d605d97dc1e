// Stand-in do RevitAPI: as categorias e parâmetros internos que o projeto usa.
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049,
        OST_PipeAccessory = -2008055,
        OST_PlumbingFixtures = -2001160,
        OST_Levels = -2000240,
        OST_TitleBlocks = -2000280,
        OST_Viewports = -2000510,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        VIEW_SCALE = -1005010,
        VIEW_DISCIPLINE = -1005123,
    }
}
