/*
 * Holds a three-level view plan as plain data: each AreaPrincipal owns SubAreas, and each SubArea
 * owns DetalheItems. Every level carries a name, bounding box and scale, defaulting to 100, 50 and
 * 25. Its Label builds display text.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CriarVistas
{
    public class DetalheItem
    {
        public TipoDetalhe Tipo { get; set; }
        public string Nome { get; set; }
        public Autodesk.Revit.DB.BoundingBoxXYZ BB { get; set; }
        public int Escala { get; set; } = 25;
        /// <summary>
        /// Direction letter for a section detail, defaulting to north.
        /// </summary>
        public string Direcao { get; set; } = "N";
        public string Label => $"{(Tipo == TipoDetalhe.Corte ? "✂" : "📦")}  {Nome}  [1:{Escala}]";
    }

    public class SubArea
    {
        public string Nome { get; set; }
        public Autodesk.Revit.DB.BoundingBoxXYZ BB { get; set; }
        public int Escala { get; set; } = 50;
        public List<DetalheItem> Detalhes { get; set; } = new List<DetalheItem>();
        public string Label => $"{Nome}  [1:{Escala} | {Detalhes.Count} det.]";
    }

    public class AreaPrincipal
    {
        public string Nome { get; set; }
        public Autodesk.Revit.DB.BoundingBoxXYZ BB { get; set; }
        public string LevelName { get; set; }
        /// <summary>
        /// -1 marks that no level id is set.
        /// </summary>
        public long LevelId { get; set; } = -1L;
        public int Escala { get; set; } = 100;
        public List<SubArea> Subs { get; set; } = new List<SubArea>();
        public string Label => $"{Nome}  [1:{Escala} | {Subs.Count} sub(s)]";
    }
}
