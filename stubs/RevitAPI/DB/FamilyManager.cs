// Stand-in do RevitAPI: os tipos de um documento de família e o tipo corrente.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class FamilyManager
    {
        public List<FamilyType> Types { get; } = new List<FamilyType>();
        public FamilyType CurrentType { get; set; }
        public List<FamilyParameter> Parameters { get; } = new List<FamilyParameter>();
    }

    public class FamilyType
    {
        public string Name { get; set; } = "";
    }
}
