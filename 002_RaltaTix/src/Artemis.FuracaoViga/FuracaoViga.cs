/*
 * Plain data types shared by the hole-cutting and clash-report code: settings, computed holes,
 * report entries, existing openings and structural members. They hold no behaviour beyond the
 * defaults in HoleConfiguration and the derived Interference.IsCritical flag. Any consistency
 * between properties therefore depends on the code that fills them.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FuracaoPlugin
{
    /// <summary>
    /// Holds an element together with a Transform and a category; nothing here applies the
    /// transform to the element's geometry.
    /// </summary>
    public class LinkedElementData
    {
        public Element Element { get; set; }
        public Transform Transform { get; set; }
        public BuiltInCategory Category { get; set; }
    }

    public class NivelNode
    {
        public string Name { get; set; }
        public double Elevation { get; set; }
        public ElementId Id { get; set; }
    }

    public class ZRange
    {
        public double Min { get; set; }
        public double Max { get; set; }
    }

    /// <summary>
    /// The beam and slab settings form two parallel groups with the same four fields and the same
    /// defaults, so changing one group leaves the other untouched.
    /// </summary>
    public class HoleConfiguration
    {
        public double BeamSpacing { get; set; } = 20.0;
        public double BeamExcessLength { get; set; } = 50.0;
        public bool BeamEnableShaft { get; set; }
        public double BeamShaftGroupingDistance { get; set; } = 150.0;

        public double SlabSpacing { get; set; } = 20.0;
        public double SlabExcessLength { get; set; } = 50.0;
        public bool SlabEnableShaft { get; set; }
        public double SlabShaftGroupingDistance { get; set; } = 150.0;

        public double LevelOffsetDown { get; set; } = 1.5;
        public double LevelOffsetUp { get; set; } = 1.0;

        public string Discipline { get; set; } = "HID";
        /// <summary>
        /// The three lists start empty rather than null, so callers can add to them or iterate them
        /// without a null check.
        /// </summary>
        public List<LinkedElementData> Pipes { get; set; } = new List<LinkedElementData>();
        public List<LinkedElementData> Structures { get; set; } = new List<LinkedElementData>();
        public List<LinkedElementData> Fittings { get; set; } = new List<LinkedElementData>();
        public TargetCategory CategoryMode { get; set; }

        public HoleShape Shape { get; set; }
        public bool IgnoreExistingVoids { get; set; }
    }

    public class Interference
    {
        // ── Dados calculados ──────────────────────────────────────
        public XYZ CenterPoint { get; set; }
        public XYZ HoleDirection { get; set; }
        public double HoleWidth { get; set; }
        public double HoleHeight { get; set; }
        public double HoleLength { get; set; }
        public bool IsSlab { get; set; }
        public bool IsShaft { get; set; }
        public ElementId SourcePipeId { get; set; }
        public ElementId SourceStructureId { get; set; }

        // ── Campos para análise Engenheiro Sênior ─────────────────
        public XYZ PipeDirection { get; set; }
        public double PipeDiameter { get; set; }
        public bool IsColumnClash { get; set; }
        public bool IsFittingClash { get; set; }
        public bool IsHighSlope { get; set; }
        public bool IsDiagonal { get; set; }
        public bool IsGrazing { get; set; }

        /// <summary>
        /// Recomputed on every read: true when any of the five flags is set, so an interference is
        /// non-critical only when all five are cleared.
        /// </summary>
        public bool IsCritical =>
            IsColumnClash || IsFittingClash || IsHighSlope || IsDiagonal || IsGrazing;

        public string CriticalMessage { get; set; }
    }

    // ── Item do relatório estrutural lateral ──────────────────────
    public class ReportItem
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public ElementId TargetId { get; set; }
        public bool IsCritical { get; set; }
    }

    // ── Furo existente no projeto (detecção de conflito existente) ─
    public class ExistingHole
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public XYZ Center { get; set; }       
        public bool IsSlab { get; set; }        
        public Element Element { get; set; }       
        public BoundingBoxXYZ BBox { get; set; }      
    }

    public class HoleClashGroup
    {
        public string GroupName { get; set; }
        public bool IsSlabGroup { get; set; }
        /// <summary>
        /// Starts as an empty list so a new group can take holes directly.
        /// </summary>
        public List<ExistingHole> Holes { get; set; } = new List<ExistingHole>();
    }

    // ── Aviso estrutural detalhado ────────────────────────────────
    public class StructuralWarning
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public ElementId HoleId { get; set; }
        public bool RequiresReinforcement { get; set; }
    }

    public class MemStruct
    {
        public Element Element { get; set; }
        public Outline WorldBox { get; set; }
        /// <summary>
        /// Height has its own setter rather than being TopZ minus BottomZ, so it keeps whatever the
        /// caller assigned and can disagree with the two bounds if they are set separately.
        /// </summary>
        public double BottomZ { get; set; }
        public double TopZ { get; set; }
        public double Height { get; set; }
    }
}
