/*
 * Plain data holder for one detected pipe: its element id, name, position, elevation, system,
 * diameter in millimetres and attached tag ids.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace ProdutividadeArtemis.RenumerarColunas
{
    public class ColunaDetectada
    {
        public ElementId TuboId;
        public string NomeTubo;
        public XYZ Posicao;
        public double Elevacao;
        public string Sistema;
        public double DiametroMm;
        public List<ElementId> TagsAssociadas = new List<ElementId>();
    }
}
