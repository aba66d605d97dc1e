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
        OST_FabricationHangers = -2008193,
        OST_FabricationPipework = -2008208,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        CURVE_ELEM_LENGTH = -1004005,
        RBS_PIPE_DIAMETER_PARAM = -1140246,
        RBS_CONDUIT_DIAMETER_PARAM = -1140120,
    }
}
