// Stand-in do RevitAPI (Autodesk.Revit.DB.MEPSystemClassification): classificação de um sistema MEP.
namespace Autodesk.Revit.DB
{
    public enum MEPSystemClassification { UndefinedSystemClassification, DomesticColdWater, DomesticHotWater, Sanitary, Vent, OtherPipe, FireProtectWet, FireProtectDry }
}
