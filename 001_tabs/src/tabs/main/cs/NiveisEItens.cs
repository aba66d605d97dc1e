/*
 * Plain property bags with no behavior: NativeBound pairs a Revit Level with a vertical range,
 * NivelNode groups such ranges under one name with base and top offsets, and _Item and ResumoItem
 * hold per-floor quantity rows and their summarized purchase rows.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Runtime.Loader;
using System.Windows;
using System.Windows.Controls;

namespace ComprasDoMeuJeito
{
    #region Classes de Níveis e Itens

    public class NativeBound
    {
        public Level Level { get; set; }
        public double ZMin { get; set; }
        public double ZMax { get; set; }
    }

    public class NivelNode
    {
        public string Name { get; set; }
        /// <summary>
        /// No initializer is given, so Bounds stays null until a caller assigns a list.
        /// </summary>
        public List<NativeBound> Bounds { get; set; }
        public double OffsetBase { get; set; }
        public double OffsetTopo { get; set; }
    }


    public class _Item
    {
        public string Pavimento { get; set; }
        public string Descricao { get; set; }
        public string Unidade { get; set; }
        public double Quantidade { get; set; }
        public string Categoria { get; set; }
        public string Angulo { get; set; }
    }
    #endregion

    #region Classes de Relatório (Resumo e Copiar & Colar)
    public class ResumoItem
    {
        public string Descricao { get; set; }
        public string Unidade { get; set; }
        public double QtdOriginal { get; set; }
        /// <summary>
        /// QtdCompra and Barras are stored beside QtdOriginal; nothing here derives one from the
        /// other.
        /// </summary>
        public double QtdCompra { get; set; }
        public int Barras { get; set; }
    }
    #endregion

}
