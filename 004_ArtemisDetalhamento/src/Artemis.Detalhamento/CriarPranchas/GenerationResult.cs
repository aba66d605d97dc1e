/*
 * Carries the outcome of a sheet generation run: sheet and viewport counts, created sheet ids, a
 * success flag with error text, and warnings.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    public class GenerationResult
    {
        public int SheetsCreated { get; set; }
        public int ViewportsPlaced { get; set; }
        public List<ElementId> CreatedSheetIds { get; set; } = new List<ElementId>();
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
