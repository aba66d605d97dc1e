using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        private static void PosicionarBlocoSuperior(List<int> supSorted, List<int> infSorted,
            int nSupEsq, int nInfEsq, (double x, double y)[] outPos,
            ref LimitesColunas a)
        {
            var slSup1 = supSorted.Take(nSupEsq).ToList();
            var slSup2 = supSorted.Skip(nSupEsq).Reverse().ToList();
            var slInf1 = infSorted.Take(nInfEsq).ToList();
            var slInf2 = infSorted.Skip(nInfEsq).Reverse().ToList();
            var sf1 = new List<int>(); var sf2 = new List<int>();
            for (int k = 0; k < slSup1.Count; k++) (k % 2 == 0 ? sf1 : sf2).Add(slSup1[k]);
            var a1 = new List<int>(); var a2 = new List<int>();
            for (int k = 0; k < slSup2.Count; k++) (k % 2 == 0 ? a1 : a2).Add(slSup2[k]);
            var i1 = new List<int>(); var i2 = new List<int>();
            for (int k = 0; k < slInf1.Count; k++) (k % 2 == 0 ? i1 : i2).Add(slInf1[k]);
            var n1 = new List<int>(); var n2 = new List<int>();
            for (int k = 0; k < slInf2.Count; k++) (k % 2 == 0 ? n1 : n2).Add(slInf2[k]);
            for (int k = 0; k < sf1.Count; k++) outPos[sf1[k]] = (a.xCol1Esq, a.yBaseSup + (2 * k + 1) * a.passoY);
            for (int k = 0; k < sf2.Count; k++) outPos[sf2[k]] = (a.xCol2Esq, a.yBaseSup + (2 * k + 2) * a.passoY);
            for (int k = 0; k < a1.Count; k++) outPos[a1[k]] = (a.xCol1Dir, a.yBaseSup + (2 * k + 1) * a.passoY);
            for (int k = 0; k < a2.Count; k++) outPos[a2[k]] = (a.xCol2Dir, a.yBaseSup + (2 * k + 2) * a.passoY);
            for (int k = 0; k < i1.Count; k++) outPos[i1[k]] = (a.xCol1Esq, a.yBaseInf - (2 * k + 1) * a.passoY);
            for (int k = 0; k < i2.Count; k++) outPos[i2[k]] = (a.xCol2Esq, a.yBaseInf - (2 * k + 2) * a.passoY);
            for (int k = 0; k < n1.Count; k++) outPos[n1[k]] = (a.xCol1Dir, a.yBaseInf - (2 * k + 1) * a.passoY);
            for (int k = 0; k < n2.Count; k++) outPos[n2[k]] = (a.xCol2Dir, a.yBaseInf - (2 * k + 2) * a.passoY);
        }

        // Bloco dois colunas para tags laterais (tubos laterais verticais).
        private static void PosicionarBlocoLateral(List<int> esqSorted, List<int> dirSorted,
            int nEsqSup, int nDirSup, (double x, double y)[] outPos,
            ref LimitesLinhas a)
        {
            var slEsq1 = esqSorted.Take(nEsqSup).ToList();
            var slEsq2 = esqSorted.Skip(nEsqSup).Reverse().ToList();
            var slDir1 = dirSorted.Take(nDirSup).ToList();
            var slDir2 = dirSorted.Skip(nDirSup).Reverse().ToList();
            var ef1 = new List<int>(); var ef2 = new List<int>();
            for (int k = 0; k < slEsq1.Count; k++) (k % 2 == 0 ? ef1 : ef2).Add(slEsq1[k]);
            var e3 = new List<int>(); var e4 = new List<int>();
            for (int k = 0; k < slEsq2.Count; k++) (k % 2 == 0 ? e3 : e4).Add(slEsq2[k]);
            var d3 = new List<int>(); var d4 = new List<int>();
            for (int k = 0; k < slDir1.Count; k++) (k % 2 == 0 ? d3 : d4).Add(slDir1[k]);
            var d7 = new List<int>(); var d8 = new List<int>();
            for (int k = 0; k < slDir2.Count; k++) (k % 2 == 0 ? d7 : d8).Add(slDir2[k]);
            for (int k = 0; k < ef1.Count; k++) outPos[ef1[k]] = (a.xBaseEsq - (2 * k + 1) * a.passoX, a.yLin1Sup);
            for (int k = 0; k < ef2.Count; k++) outPos[ef2[k]] = (a.xBaseEsq - (2 * k + 2) * a.passoX, a.yLin2Sup);
            for (int k = 0; k < e3.Count; k++) outPos[e3[k]] = (a.xBaseEsq - (2 * k + 1) * a.passoX, a.yLin1Inf);
            for (int k = 0; k < e4.Count; k++) outPos[e4[k]] = (a.xBaseEsq - (2 * k + 2) * a.passoX, a.yLin2Inf);
            for (int k = 0; k < d3.Count; k++) outPos[d3[k]] = (a.xBaseDir + (2 * k + 1) * a.passoX, a.yLin1Sup);
            for (int k = 0; k < d4.Count; k++) outPos[d4[k]] = (a.xBaseDir + (2 * k + 2) * a.passoX, a.yLin2Sup);
            for (int k = 0; k < d7.Count; k++) outPos[d7[k]] = (a.xBaseDir + (2 * k + 1) * a.passoX, a.yLin1Inf);
            for (int k = 0; k < d8.Count; k++) outPos[d8[k]] = (a.xBaseDir + (2 * k + 2) * a.passoX, a.yLin2Inf);
        }

        private class PlanRegionInfo
        {
            public long Id;
            public IList<CurveLoop> Boundary;
            public double ZTop;
            public double ZBot;
        }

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
            public double cU, cV;    // centro
            public double hU, hV;    // meia-largura em cada direcao local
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

            public static ObstaculoRect FromOBB(double cU, double cV, double hLen, double hWid, double angRad,
                long id, TipoObstaculo tipo = TipoObstaculo.ElementoFisico) =>
                new ObstaculoRect {
                    cU = cU, cV = cV, hU = hLen, hV = hWid,
                    cosA = Math.Cos(angRad), sinA = Math.Sin(angRad), id = id, tipo = tipo
                };
        }

        private class OpcaoLayout
        {
            public string nome;
            public int score;
            public int prioridade;
            public List<(double u, double v)> posicoes;
            public bool leaderVertical;
        }

        private class GrupoLayout
        {
            public List<TuboEntry> grupo;
            public List<OpcaoLayout> opcoes;
            public HashSet<long> idsGrupo;
        }
    }
}
