/*
 * Two static methods place tags in blocks by writing (x, y) coordinates into an output array,
 * indexed by the integers held in pre-sorted lists. The other types only hold data: plan regions
 * with boundary loops and a Z range, pipe records, rotated rectangles, and layout options grouped
 * with their pipes. Each method cuts a sorted list at a count into a near half, kept in order, and
 * a far half, reversed. It then alternates the entries of each half between two columns or rows.
 * All positions step out from base lines stored in the limits struct, which is passed by ref and
 * only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Every integer in the two lists must be a valid index into outPos, whose slots are
        /// overwritten. Counts above a list's length send every entry to the left side, and the
        /// other side stays empty.
        /// </summary>
        private static void PosicionarBlocoSuperior(List<int> supSorted, List<int> infSorted,
            int nSupEsq, int nInfEsq, (double x, double y)[] outPos,
            ref LimitesColunas limites)
        {
            var slSup1 = supSorted.Take(nSupEsq).ToList();
            // Reversing the far half makes the last sorted entry the first one placed on the
            // right, closest to the base line.
            var slSup2 = supSorted.Skip(nSupEsq).Reverse().ToList();
            var slInf1 = infSorted.Take(nInfEsq).ToList();
            var slInf2 = infSorted.Skip(nInfEsq).Reverse().ToList();
            var supEsqCol1 = new List<int>(); var supEsqCol2 = new List<int>();
            // Even positions go to column 1 and odd positions to column 2. For [a, b, c] this
            // gives column 1 = [a, c] and column 2 = [b].
            for (int k = 0; k < slSup1.Count; k++) (k % 2 == 0 ? supEsqCol1 : supEsqCol2).Add(slSup1[k]);
            var supDirCol1 = new List<int>(); var supDirCol2 = new List<int>();
            for (int k = 0; k < slSup2.Count; k++) (k % 2 == 0 ? supDirCol1 : supDirCol2).Add(slSup2[k]);
            var infEsqCol1 = new List<int>(); var infEsqCol2 = new List<int>();
            for (int k = 0; k < slInf1.Count; k++) (k % 2 == 0 ? infEsqCol1 : infEsqCol2).Add(slInf1[k]);
            var infDirCol1 = new List<int>(); var infDirCol2 = new List<int>();
            for (int k = 0; k < slInf2.Count; k++) (k % 2 == 0 ? infDirCol1 : infDirCol2).Add(slInf2[k]);
            // Column 1 takes odd multiples of passoY and column 2 takes even multiples, so no two
            // tags on one side share a height. With the split above, a sits at yBaseSup +
            // 1·passoY, b at + 2·passoY and c at + 3·passoY.
            for (int k = 0; k < supEsqCol1.Count; k++) outPos[supEsqCol1[k]] = (limites.xCol1Esq, limites.yBaseSup + (2 * k + 1) * limites.passoY);
            for (int k = 0; k < supEsqCol2.Count; k++) outPos[supEsqCol2[k]] = (limites.xCol2Esq, limites.yBaseSup + (2 * k + 2) * limites.passoY);
            for (int k = 0; k < supDirCol1.Count; k++) outPos[supDirCol1[k]] = (limites.xCol1Dir, limites.yBaseSup + (2 * k + 1) * limites.passoY);
            for (int k = 0; k < supDirCol2.Count; k++) outPos[supDirCol2[k]] = (limites.xCol2Dir, limites.yBaseSup + (2 * k + 2) * limites.passoY);
            // The lower block mirrors the upper one and steps downward from yBaseInf, using the
            // same odd and even multiples.
            for (int k = 0; k < infEsqCol1.Count; k++) outPos[infEsqCol1[k]] = (limites.xCol1Esq, limites.yBaseInf - (2 * k + 1) * limites.passoY);
            for (int k = 0; k < infEsqCol2.Count; k++) outPos[infEsqCol2[k]] = (limites.xCol2Esq, limites.yBaseInf - (2 * k + 2) * limites.passoY);
            for (int k = 0; k < infDirCol1.Count; k++) outPos[infDirCol1[k]] = (limites.xCol1Dir, limites.yBaseInf - (2 * k + 1) * limites.passoY);
            for (int k = 0; k < infDirCol2.Count; k++) outPos[infDirCol2[k]] = (limites.xCol2Dir, limites.yBaseInf - (2 * k + 2) * limites.passoY);
        }

        // Bloco dois colunas para tags laterais (tubos laterais verticais).
        private static void PosicionarBlocoLateral(List<int> esqSorted, List<int> dirSorted,
            int nEsqSup, int nDirSup, (double x, double y)[] outPos,
            ref LimitesLinhas limites)
        {
            // The same splitting as in the upper block, turned sideways: the count picks the
            // entries for the upper rows of each side.
            var slEsq1 = esqSorted.Take(nEsqSup).ToList();
            var slEsq2 = esqSorted.Skip(nEsqSup).Reverse().ToList();
            var slDir1 = dirSorted.Take(nDirSup).ToList();
            var slDir2 = dirSorted.Skip(nDirSup).Reverse().ToList();
            var esqSupLin1 = new List<int>(); var esqSupLin2 = new List<int>();
            for (int k = 0; k < slEsq1.Count; k++) (k % 2 == 0 ? esqSupLin1 : esqSupLin2).Add(slEsq1[k]);
            var esqInfLin1 = new List<int>(); var esqInfLin2 = new List<int>();
            for (int k = 0; k < slEsq2.Count; k++) (k % 2 == 0 ? esqInfLin1 : esqInfLin2).Add(slEsq2[k]);
            var dirSupLin1 = new List<int>(); var dirSupLin2 = new List<int>();
            for (int k = 0; k < slDir1.Count; k++) (k % 2 == 0 ? dirSupLin1 : dirSupLin2).Add(slDir1[k]);
            var dirInfLin1 = new List<int>(); var dirInfLin2 = new List<int>();
            for (int k = 0; k < slDir2.Count; k++) (k % 2 == 0 ? dirInfLin1 : dirInfLin2).Add(slDir2[k]);
            // The left side steps outward toward negative X from xBaseEsq. Row 1 takes odd
            // multiples of passoX and row 2 takes even ones, so tags in the two rows never share
            // an X.
            for (int k = 0; k < esqSupLin1.Count; k++) outPos[esqSupLin1[k]] = (limites.xBaseEsq - (2 * k + 1) * limites.passoX, limites.yLin1Sup);
            for (int k = 0; k < esqSupLin2.Count; k++) outPos[esqSupLin2[k]] = (limites.xBaseEsq - (2 * k + 2) * limites.passoX, limites.yLin2Sup);
            for (int k = 0; k < esqInfLin1.Count; k++) outPos[esqInfLin1[k]] = (limites.xBaseEsq - (2 * k + 1) * limites.passoX, limites.yLin1Inf);
            for (int k = 0; k < esqInfLin2.Count; k++) outPos[esqInfLin2[k]] = (limites.xBaseEsq - (2 * k + 2) * limites.passoX, limites.yLin2Inf);
            // The right side mirrors the left one and steps toward positive X from xBaseDir.
            for (int k = 0; k < dirSupLin1.Count; k++) outPos[dirSupLin1[k]] = (limites.xBaseDir + (2 * k + 1) * limites.passoX, limites.yLin1Sup);
            for (int k = 0; k < dirSupLin2.Count; k++) outPos[dirSupLin2[k]] = (limites.xBaseDir + (2 * k + 2) * limites.passoX, limites.yLin2Sup);
            for (int k = 0; k < dirInfLin1.Count; k++) outPos[dirInfLin1[k]] = (limites.xBaseDir + (2 * k + 1) * limites.passoX, limites.yLin1Inf);
            for (int k = 0; k < dirInfLin2.Count; k++) outPos[dirInfLin2[k]] = (limites.xBaseDir + (2 * k + 2) * limites.passoX, limites.yLin2Inf);
        }

        /// <summary>
        /// Holds a region's identifier, its boundary curve loops and its top and bottom elevations.
        /// </summary>
        private class PlanRegionInfo
        {
            public long Id;
            public IList<CurveLoop> Boundary;
            public double ZTop;
            public double ZBot;
        }

        /// <summary>
        /// Holds one pipe's element and its geometry, its labels and the placement state of its
        /// tag, all as public mutable fields.
        /// </summary>
        private class TuboEntry
        {
            public Element    el;
            public double     cx, cy;
            public XYZ        ptTopo, ptBase;
            public double     zTag;
            public string     sentido;
            public string     classif, sistema, familiaTubo;
            public string     disciplina;
            public double     uPipe, vPipe, vTop, vBot;
            public double     raioFt;
            public string     motivo;
            public double     uTag;
            public double     vTag;
            public int        conflitos;
            public string     lado;
            public bool       leaderVertical;
        }

        // ObstaculoRect: retangulo (centro + halfExtents 2D + angulo).
        // FromAABB: sem rotacao. FromOBB: com angulo de rotacao.
        private struct ObstaculoRect
        {
            /// <summary>
            /// FromAABB derives this centre as the midpoint of the bounds. For uMin = 0 and uMax =
            /// 4, cU = 2 and hU = 2.
            /// </summary>
            public double cU, cV;    // centro
            public double hU, hV;    // meia-largura em cada direcao local
            /// <summary>
            /// The cosine and sine are stored instead of the angle, so the trigonometry runs once,
            /// at construction.
            /// </summary>
            public double cosA, sinA; // componentes do angulo de rotacao
            public long id;
            public TipoObstaculo tipo;

            public static ObstaculoRect FromAABB(double uMin, double vMin, double uMax, double vMax,
                long id, TipoObstaculo tipo = TipoObstaculo.ElementoFisico) =>
                new ObstaculoRect {
                    cU = (uMin + uMax) * 0.5, cV = (vMin + vMax) * 0.5,
                    hU = (uMax - uMin) * 0.5, hV = (vMax - vMin) * 0.5,
                    cosA = 1, sinA = 0, id = id, tipo = tipo
                };

            /// <summary>
            /// Unlike FromAABB, this factory takes half-extents and the centre directly, so callers
            /// must pass half of each full size.
            /// </summary>
            public static ObstaculoRect FromOBB(double cU, double cV, double hLen, double hWid, double angRad,
                long id, TipoObstaculo tipo = TipoObstaculo.ElementoFisico) =>
                new ObstaculoRect {
                    cU = cU, cV = cV, hU = hLen, hV = hWid,
                    cosA = Math.Cos(angRad), sinA = Math.Sin(angRad), id = id, tipo = tipo
                };
        }

        /// <summary>
        /// One candidate layout: a name, an integer score, a priority, a list of (u, v) positions
        /// and a flag for the leader direction.
        /// </summary>
        private class OpcaoLayout
        {
            public string nome;
            public int score;
            public int prioridade;
            public List<(double u, double v)> posicoes;
            public bool leaderVertical;
        }

        /// <summary>
        /// Links a group of pipes to its candidate layouts, together with the set of the group's
        /// element ids.
        /// </summary>
        private class GrupoLayout
        {
            public List<TuboEntry> grupo;
            public List<OpcaoLayout> opcoes;
            public HashSet<long> idsGrupo;
        }
    }
}
