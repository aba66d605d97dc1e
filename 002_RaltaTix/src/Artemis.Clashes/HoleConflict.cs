/*
 * Holds one detected hole conflict: a new interference, the existing hole element, a description
 * and the chosen resolution.
 */
using Autodesk.Revit.DB;

namespace FuracaoPlugin
{
    public class HoleConflict
    {
        public Interference NewHole { get; set; }
        public Element ExistingHole { get; set; }
        public string Description { get; set; }
        public ConflictResolution Resolution { get; set; }
    }
}
