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
        OST_DuctCurves = -2008000,
        OST_DuctFitting = -2008010,
        OST_Floors = -2000032,
        OST_Walls = -2000011,
        OST_Columns = -2000100,
        OST_GenericModel = -2000151,
        OST_StructuralColumns = -2001330,
        OST_StructuralFraming = -2001320,
        OST_StructuralFoundation = -2001300,
        OST_FlexPipeCurves = -2008050,
        OST_MechanicalEquipment = -2001140,
        OST_FabricationHangers = -2008193,
        OST_FabricationPipework = -2008208,
        OST_PipeTags = -2008206,
        OST_MultiCategoryTags = -2008209,
        OST_PlumbingEquipment = -2001350,
        OST_SectionBox = -2000301,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ELEM_FAMILY_AND_TYPE_PARAM,
        FAMILY_LEVEL_OFFSET_PARAM,
        FLOOR_ATTR_THICKNESS_PARAM,
        MATERIAL_ID_PARAM,
        RBS_PIPE_OUTER_DIAMETER,
        RBS_PIPING_SYSTEM_TYPE_PARAM,
        RBS_DUCT_SYSTEM_TYPE_PARAM,
        RBS_CURVE_WIDTH_PARAM,
        RBS_CURVE_HEIGHT_PARAM,
        ALL_MODEL_TYPE_MARK,
        RBS_CURVE_DIAMETER_PARAM,
        RBS_SYSTEM_CLASSIFICATION_PARAM,
        RBS_SYSTEM_MATERIAL_PARAM,
        CURVE_ELEM_LENGTH = -1004005,
        RBS_PIPE_DIAMETER_PARAM = -1140246,
        RBS_CONDUIT_DIAMETER_PARAM = -1140120,
        SYMBOL_NAME_PARAM = -1002002,
        ALL_MODEL_TYPE_NAME = -1002052,
        TEXT_SIZE = -1001000,
        TEXT_FONT = -1001001,
        TEXT_STYLE_BOLD = -1001002,
        TEXT_STYLE_ITALIC = -1001003,
        LINE_PEN = -1001004,
        DIM_LEADER_ARROWHEAD = -1001005,
        VIEW_SCALE = -1005010,
        VIEW_DISCIPLINE = -1005123,
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, RealisticWithEdges, FlatColors }
    public enum TemporaryViewMode { TemporaryHideIsolate, RevealHiddenElements, WorksharingDisplay }
    public enum SetComparisonResult { LeftEmpty, RightEmpty, BothEmpty, Disjoint, Overlap, Subset, Superset, Equal }
    public enum ConnectorProfileType { Invalid, Round, Rectangular, Oval }
}
