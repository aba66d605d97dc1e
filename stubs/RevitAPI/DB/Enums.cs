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
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        RBS_PIPING_SYSTEM_TYPE_PARAM = -1140096,
        RBS_PIPE_DIAMETER_PARAM = -1140228,
        RBS_CURVE_DIAMETER_PARAM = -1140226,
        RBS_PIPE_OUTER_DIAMETER = -1140225,
        RBS_PIPE_SLOPE = -1140218,
        VIEW_DESCRIPTION = -1012201,
    }
}
