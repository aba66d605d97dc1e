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
        OST_FlexPipeCurves = -2008050,
        OST_MechanicalEquipment = -2001140,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_TYPE_NAME = -1002002,
        ALL_MODEL_TYPE_MARK = -1002003,
        CURVE_ELEM_LENGTH = -1004005,
        RBS_PIPE_DIAMETER_PARAM = -1140200,
        RBS_CURVE_DIAMETER_PARAM = -1140202,
        RBS_SYSTEM_CLASSIFICATION_PARAM = -1140325,
        RBS_SYSTEM_MATERIAL_PARAM = -1140380,
    }
}
