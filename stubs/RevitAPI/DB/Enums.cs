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
        OST_PipeTags = -2008206,
        OST_MultiCategoryTags = -2008208,
        OST_PlumbingEquipment = -2001350,
        OST_MechanicalEquipment = -2001140,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        SYMBOL_NAME_PARAM = -1002002,
        ALL_MODEL_TYPE_NAME = -1002052,
        TEXT_SIZE = -1001000,
        TEXT_FONT = -1001001,
        TEXT_STYLE_BOLD = -1001002,
        TEXT_STYLE_ITALIC = -1001003,
        LINE_PEN = -1001004,
        DIM_LEADER_ARROWHEAD = -1001005,
    }
}
