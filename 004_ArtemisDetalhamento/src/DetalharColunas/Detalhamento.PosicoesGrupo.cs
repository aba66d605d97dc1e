/*
 * Computes sheet positions (u, v) for the tags of a group of pipes. PosicoesEmGrade buckets the
 * pipes into rows by v and numbers them left to right within each row. It then places the tags
 * either in columns to the left and right or in rows above and below the group. Every split of the
 * pipes between the two sides is scored with avaliarCusto, and RefinarPorQuadrante then shifts
 * whole quadrants of tags while the score drops. PosicoesEmEscada and the small holder classes
 * give simpler staircase and zigzag placements, distance and ownership tests, and log appends,
 * while the structs carry the limits handed by ref to PosicionarBlocoSuperior and
 * PosicionarBlocoLateral.
 */
#region Namespaces
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
#endregion

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        private sealed partial class ContextoLayoutGrupo
        {
            // Distribui os letreiros em colunas (esquerda/direita) ou em linhas (acima/abaixo),
            // escolhendo a divisão com menos conflitos e refinando o deslocamento por quadrante.
            internal List<(double, double)> PosicoesEmGrade(string lado)
            {
                // The group must not be empty, because Min and Max on an empty sequence of double
                // throw InvalidOperationException.
                int total = contextoGrupo.grupo.Count;
                double uMin = contextoGrupo.grupo.Min(e => e.uPipe);
                double uMax = contextoGrupo.grupo.Max(e => e.uPipe);
                double vMin = contextoGrupo.grupo.Min(e => e.vPipe);
                double vMax = contextoGrupo.grupo.Max(e => e.vPipe);
                double largura = uMax - uMin;
                double altura = vMax - vMin;
                // folga is what MmP returns for 0.5, and it is reused below as the gap between the
                // pipe box, the tag columns or rows, and successive tags.
                double folga = contextoGrupo.comando.detalhamento.MmP(0.5);
                int[] linhaDoTubo = new int[total];
                int[] colunaDoTubo = new int[total];
                // The row tolerance is the larger of MmP(0.5) and 1% of the group height. For a
                // height of 10 the percentage term is 0.1, so rows merge pipes whose v differs by
                // up to max(MmP(0.5), 0.1).
                double tolLinha = Math.Max(contextoGrupo.comando.detalhamento.MmP(0.5), altura * 0.01);

                // Indices sorted by descending v, so row 1 is the topmost row and row numbers grow
                // downward.
                List<int> porV = Enumerable.Range(0, total).OrderByDescending(i => contextoGrupo.grupo[i].vPipe).ToList();
                int numLinha = 0;
                double? vAtual = null;
                Dictionary<int, List<int>> linhas = new Dictionary<int, List<int>>();
                foreach (int idx in porV)
                {
                    // vAtual holds the v of the first, highest pipe in the current row, not the
                    // previous pipe's, so a row never spans more than tolLinha. With tol 0.1, the
                    // values 5.0, 4.95 and 4.88 give two rows: 4.88 is 0.12 below 5.0 even though
                    // it is only 0.07 below 4.95.
                    if (!vAtual.HasValue || vAtual.Value - contextoGrupo.grupo[idx].vPipe > tolLinha)
                    {
                        numLinha++;
                        vAtual = contextoGrupo.grupo[idx].vPipe;
                        linhas[numLinha] = new List<int>();
                    }
                    linhas[numLinha].Add(idx);
                    linhaDoTubo[idx] = numLinha;
                }
                // Columns are numbered from 1 by ascending u inside each row, so
                // colunaDoTubo.Max() later equals the pipe count of the widest row.
                foreach (KeyValuePair<int, List<int>> par in linhas)
                {
                    List<int> ordenados = par.Value.OrderBy(i => contextoGrupo.grupo[i].uPipe).ToList();
                    for (int j = 0; j < ordenados.Count; j++)
                        colunaDoTubo[ordenados[j]] = j + 1;
                }

                // The clearance around the bounding box uses the largest radius in the group, so
                // mixed sizes get the biggest pipe's diameter.
                double raioMax = contextoGrupo.grupo.Max(e => e.raioFt);
                double diametro = 2.0 * raioMax;
                double maiorLado = Math.Max(largura, altura);
                bool emColunas;
                // When width and height differ by less than 5% of the larger one, lado decides,
                // and "esq" gives columns. Otherwise a wider group gets columns. For 10 by 9.6 the
                // difference 0.4 is below 0.5, so lado decides. A single pipe has both sizes 0,
                // skips the 5% test and gets rows.
                if (maiorLado > 0.0 && Math.Abs(largura - altura) < maiorLado * 0.05)
                    emColunas = lado == "esq";
                else
                    emColunas = largura > altura;

                (double, double)[] resultado = new (double, double)[total];
                // Full tag width and height, built from the half sizes kept on detalhamento.
                double tagU = 2.0 * contextoGrupo.comando.detalhamento._meiaU;
                double tagV = 2.0 * contextoGrupo.comando.detalhamento._meiaV;
                // Each pair is a candidate assignment of ordered pipes to the two sides, and every
                // pair is tried with every pair of counts n1, n2.
                List<(List<int> primeiro, List<int> segundo)> divisoes = new List<(List<int> primeiro, List<int> segundo)>();
                (double, double)[] melhor = null;
                // The start value int.MaxValue means melhor stays null only if every trial also
                // costs int.MaxValue. In that case the result is all (0, 0).
                int melhorCusto = int.MaxValue;

                if (emColunas)
                {
                    LimitesColunas limites;
                    double vMeio = (vMax + vMin) / 2.0;
                    int numLinhas = total > 0 ? linhaDoTubo.Max() : 0;
                    // The first column's centre sits one diameter, one folga and half a tag past
                    // the box edge, and the second column lies one tag width plus one folga
                    // further out. With uMin 0, diameter 1, folga 0.1 and tagU 4: xCol1Esq is -3.1
                    // and xCol2Esq is -7.2, which are 4.1 apart.
                    limites.xCol1Esq = uMin - diametro - folga - tagU / 2.0;
                    limites.xCol2Esq = uMin - diametro - 2.0 * folga - 3.0 * tagU / 2.0;
                    limites.xCol1Dir = uMax + diametro + folga + tagU / 2.0;
                    limites.xCol2Dir = uMax + diametro + 2.0 * folga + 3.0 * tagU / 2.0;
                    // Column stacking starts half a diameter beyond the top and bottom of the box
                    // and steps by half a tag height plus folga.
                    limites.yBaseSup = vMax + diametro / 2.0;
                    limites.yBaseInf = vMin - diametro / 2.0;
                    limites.passoY = tagV / 2.0 + folga;

                    // With a single row there is no upper or lower half, so all pipes sorted by u
                    // are tried as the whole first list and, separately, as the whole second list.
                    if (numLinhas == 1)
                    {
                        List<int> porU = Enumerable.Range(0, total).OrderBy(i => contextoGrupo.grupo[i].uPipe).ToList();
                        divisoes.Add((porU, new List<int>()));
                        divisoes.Add((new List<int>(), porU));
                    }
                    else
                    {
                        List<int> superiores = new List<int>();
                        List<int> inferiores = new List<int>();
                        for (int i = 0; i < total; i++)
                        {
                            // Pipes lying exactly on the middle line go to the upper list.
                            if (contextoGrupo.grupo[i].vPipe >= vMeio)
                                superiores.Add(i);
                            else
                                inferiores.Add(i);
                        }
                        divisoes.Add((superiores.OrderBy(i => contextoGrupo.grupo[i].uPipe).ToList(),
                                      inferiores.OrderBy(i => contextoGrupo.grupo[i].uPipe).ToList()));
                    }

                    foreach ((List<int> primeiro, List<int> segundo) in divisoes)
                    {
                        // The counts run from 0 to Count inclusive, giving (p+1)(s+1) trials per
                        // division. Strict < keeps the earliest trial among equal costs.
                        for (int n1 = 0; n1 <= primeiro.Count; n1++)
                        {
                            for (int n2 = 0; n2 <= segundo.Count; n2++)
                            {
                                (double, double)[] tentativa = new (double, double)[total];
                                // Each trial gets a fresh array, so a kept best is never
                                // overwritten by a later trial.
                                PosicionarBlocoSuperior(primeiro, segundo, n1, n2, tentativa, ref limites);
                                int custo = avaliarCusto(tentativa.ToList());
                                if (custo < melhorCusto)
                                {
                                    melhorCusto = custo;
                                    melhor = tentativa;
                                }
                            }
                        }
                    }
                }
                else
                {
                    LimitesLinhas limites;
                    double uMeio = (uMax + uMin) / 2.0;
                    int numColunas = total > 0 ? colunaDoTubo.Max() : 0;
                    // The mirror of the column case on the v axis: the first row of tags is one
                    // diameter, folga and half a tag height beyond the box, and the second row one
                    // tag height plus folga beyond that.
                    limites.yLin1Sup = vMax + diametro + folga + tagV / 2.0;
                    limites.yLin2Sup = vMax + diametro + 2.0 * folga + 3.0 * tagV / 2.0;
                    limites.yLin1Inf = vMin - diametro - folga - tagV / 2.0;
                    limites.yLin2Inf = vMin - diametro - 2.0 * folga - 3.0 * tagV / 2.0;
                    limites.xBaseEsq = uMin - diametro / 2.0;
                    limites.xBaseDir = uMax + diametro / 2.0;
                    limites.passoX = tagU / 2.0 + folga;

                    // A single column cannot be split left and right, so all pipes sorted top to
                    // bottom are tried on one side and then the other.
                    if (numColunas == 1)
                    {
                        List<int> porVDesc = Enumerable.Range(0, total).OrderByDescending(i => contextoGrupo.grupo[i].vPipe).ToList();
                        divisoes.Add((porVDesc, new List<int>()));
                        divisoes.Add((new List<int>(), porVDesc));
                    }
                    else
                    {
                        List<int> esquerdos = new List<int>();
                        List<int> direitos = new List<int>();
                        for (int i = 0; i < total; i++)
                        {
                            // Pipes exactly on the vertical middle line go to the left list.
                            if (contextoGrupo.grupo[i].uPipe <= uMeio)
                                esquerdos.Add(i);
                            else
                                direitos.Add(i);
                        }
                        divisoes.Add((esquerdos.OrderByDescending(i => contextoGrupo.grupo[i].vPipe).ToList(),
                                      direitos.OrderByDescending(i => contextoGrupo.grupo[i].vPipe).ToList()));
                    }

                    foreach ((List<int> primeiro, List<int> segundo) in divisoes)
                    {
                        for (int n1 = 0; n1 <= primeiro.Count; n1++)
                        {
                            for (int n2 = 0; n2 <= segundo.Count; n2++)
                            {
                                (double, double)[] tentativa = new (double, double)[total];
                                PosicionarBlocoLateral(primeiro, segundo, n1, n2, tentativa, ref limites);
                                int custo = avaliarCusto(tentativa.ToList());
                                if (custo < melhorCusto)
                                {
                                    melhorCusto = custo;
                                    melhor = tentativa;
                                }
                            }
                        }
                    }
                }

                // If no trial was kept, refinement is skipped and every returned position stays
                // (0, 0).
                if (melhor != null)
                {
                    melhor = RefinarPorQuadrante(melhor, vMax, uMin, melhorCusto);
                    for (int i = 0; i < total; i++)
                        resultado[i] = melhor[i];
                }
                return resultado.ToList();
            }

            // Desloca em bloco os letreiros de cada quadrante enquanto isso reduzir os conflitos.
            private (double, double)[] RefinarPorQuadrante((double, double)[] posicoes, double vMax, double uMin, int melhorCusto)
            {
                int total = posicoes.Length;
                // Quadrants are 0 for above-left, 1 for above-right, 2 for below-left and 3 for
                // below-right. "Above" means strictly over vMax and "left" means strictly under
                // uMin, so a tag lying inside the box's u range counts as right.
                int[] quadrante = new int[total];
                for (int i = 0; i < total; i++)
                {
                    bool acima = posicoes[i].Item2 > vMax;
                    bool aEsquerda = posicoes[i].Item1 < uMin;
                    if (acima)
                        quadrante[i] = aEsquerda ? 0 : 1;
                    else
                        quadrante[i] = aEsquerda ? 2 : 3;
                }

                double passo = contextoGrupo.comando.detalhamento.MmP(OFFSET_LATERAL_MM);
                double[] deslU = new double[4];
                double[] deslV = new double[4];
                // Up to four rounds of per-quadrant search are run, and the loop ends early after
                // a round that improves no quadrant.
                for (int rodada = 0; rodada < 4; rodada++)
                {
                    bool melhorou = false;
                    for (int q = 0; q < 4; q++)
                    {
                        // The signs only push outward: left quadrants move to negative u, and
                        // upper quadrants move to positive v.
                        int sinalU = (q == 0 || q == 2) ? -1 : 1;
                        int sinalV = (q == 0 || q == 1) ? 1 : -1;
                        double melhorU = deslU[q];
                        double melhorV = deslV[q];
                        int custoQuadrante = melhorCusto;
                        // A 16 by 16 grid of offsets from 0 to 15 steps is searched, which is up
                        // to 255 cost evaluations per quadrant per round. The other quadrants keep
                        // their current accepted offsets during the search.
                        for (int nu = 0; nu <= 15; nu++)
                        {
                            for (int nv = 0; nv <= 15; nv++)
                            {
                                double du = sinalU * nu * passo;
                                double dv = sinalV * nv * passo;
                                // The current offset is skipped because its cost is already
                                // melhorCusto.
                                if (Math.Abs(du - deslU[q]) < 1e-09 && Math.Abs(dv - deslV[q]) < 1e-09)
                                    continue;
                                (double, double)[] teste = new (double, double)[total];
                                for (int i = 0; i < total; i++)
                                {
                                    int qi = quadrante[i];
                                    double ou = qi == q ? du : deslU[qi];
                                    double ov = qi == q ? dv : deslV[qi];
                                    teste[i] = (posicoes[i].Item1 + ou, posicoes[i].Item2 + ov);
                                }
                                int custo = avaliarCusto(teste.ToList());
                                if (custo < custoQuadrante)
                                {
                                    custoQuadrante = custo;
                                    melhorU = du;
                                    melhorV = dv;
                                }
                            }
                        }
                        // Because custoQuadrante starts at melhorCusto, this holds only if some
                        // grid offset strictly lowered the cost. Later quadrants in the same round
                        // are then compared against the new cost.
                        if (custoQuadrante < melhorCusto)
                        {
                            melhorCusto = custoQuadrante;
                            deslU[q] = melhorU;
                            deslV[q] = melhorV;
                            melhorou = true;
                        }
                    }
                    if (!melhorou)
                        break;
                }

                // If every offset stayed zero, the input array itself is returned.
                if (deslU.Any(d => d != 0.0) || deslV.Any(d => d != 0.0))
                {
                    (double, double)[] deslocadas = new (double, double)[total];
                    for (int i = 0; i < total; i++)
                    {
                        int qi = quadrante[i];
                        deslocadas[i] = (posicoes[i].Item1 + deslU[qi], posicoes[i].Item2 + deslV[qi]);
                    }
                    return deslocadas;
                }
                return posicoes;
            }

            // Empilha os letreiros em escada a partir do topo, para a esquerda ou para a direita.
            internal List<(double, double)> PosicoesEmEscada(string lado)
            {
                // Any lado other than "esq" uses the right base.
                double uBase = lado == "esq" ? uEsqBase : uDirBase;
                double folga = contextoGrupo.comando.detalhamento.MmP(0.5);
                // Tag i moves i tag widths plus folga sideways, to the left for "esq", and i times
                // (_meiaV + folga) down from vTopo. For i = 2 the offsets are 2*uStep and
                // -2*vStep.
                double uStep = lado == "esq" ? -(contextoGrupo.comando.detalhamento._tagLarg + folga) : contextoGrupo.comando.detalhamento._tagLarg + folga;
                double vStep = contextoGrupo.comando.detalhamento._meiaV + folga;
                return contextoGrupo.grupo.Select((e, i) => (uBase + i * uStep, vTopo - i * vStep)).ToList();
            }
        }

        private sealed class CapturaZigueZague
        {
            public double uBase;
            public double uDesl;
            public ContextoLayoutGrupo contexto;

            internal (double, double) Posicao(TuboEntry e, int i)
            {
                // Tags alternate between two columns. Index 0 is at (uBase, vTopo), 1 at (uBase +
                // uDesl, vTopo - s/2), 2 at (uBase, vTopo - s) and 3 at (uBase + uDesl, vTopo -
                // 1.5s), where s is _vStep.
                int par = i / 2;
                bool impar = i % 2 == 1;
                double u = impar ? uBase + uDesl : uBase;
                double v = contexto.vTopo - par * contexto.contextoGrupo.comando.detalhamento._vStep - (impar ? contexto.contextoGrupo.comando.detalhamento._vStep / 2.0 : 0.0);
                return (u, v);
            }
        }

        private sealed class CapturaEscada
        {
            public double uBase;
            public double uStep;
            public double vStep;
            public ContextoLayoutGrupo contexto;

            internal (double, double) Posicao(TuboEntry e, int i)
            {
                // The same staircase formula as PosicoesEmEscada, but the steps come from fields
                // rather than being derived from the tag size.
                return (uBase + i * uStep, contexto.vTopo - i * vStep);
            }
        }

        private sealed class CapturaEscadaSecundaria
        {
            public double uBase;
            public double uStep;
            public double vStep;
            public ContextoLayoutGrupo contexto;

            internal (double, double) Posicao(TuboEntry e, int i)
            {
                return (uBase + i * uStep, contexto.vTopo - i * vStep);
            }
        }

        private sealed class CapturaTubo
        {
            public TuboEntry tubo;
            public Detalhamento detalhamento;

            internal double DistanciaAoTubo((double, double) c)
            {
                // The distance from point c to this pipe's centre, as computed by DistMmFolha.
                return detalhamento.DistMmFolha(c.Item1, c.Item2, tubo.uPipe, tubo.vPipe);
            }
        }

        private sealed class CapturaVizinho
        {
            public TuboEntry vizinho;
            public CapturaTubo captura;

            internal bool EhOutroTubo((double, double, TuboEntry) t)
            {
                // True only when the entry's element id differs from both the captured pipe's and
                // the neighbour's, compared through ElementIdCompat.ValorId.
                return ElementIdCompat.ValorId(t.Item3.el.Id) != ElementIdCompat.ValorId(captura.tubo.el.Id)
                    && ElementIdCompat.ValorId(t.Item3.el.Id) != ElementIdCompat.ValorId(vizinho.el.Id);
            }

            internal double DistanciaAoVizinho((double, double) c)
            {
                return captura.detalhamento.DistMmFolha(c.Item1, c.Item2, vizinho.uPipe, vizinho.vPipe);
            }
        }

        private sealed class CapturaVista
        {
            public ViewPlan vp;

            internal bool PertenceAVista(Element e)
            {
                // Compares the element's owner view with vp. In the Revit API, model elements have
                // an invalid OwnerViewId, so only view-owned elements such as annotations match.
                return e.OwnerViewId == vp.Id;
            }
        }

        private sealed class CapturaLog
        {
            public string dbgPath;

            internal void Registrar(string s)
            {
                // Any exception from the append is swallowed, so a failing write leaves the caller
                // running and the text unlogged.
                try
                {
                    File.AppendAllText(dbgPath, s);
                }
                catch
                {
                }
            }
        }

        private struct ContagemLocal
        {
            public int n;
        }

        private struct ExtensaoBusca
        {
            public double uMin;
            public double uMax;
            public double vMin;
            public double vMax;
            public bool achou;
        }

        private struct Extensao
        {
            public double uMin;
            public double uMax;
            public double vMin;
            public double vMax;
        }

        /// <summary>
        /// PosicoesEmGrade sets all seven fields before passing the struct by ref, as C# requires a
        /// local struct to be definitely assigned before a ref pass.
        /// </summary>
        private struct LimitesColunas
        {
            public double xCol1Esq;
            public double yBaseSup;
            public double passoY;
            public double xCol2Esq;
            public double xCol1Dir;
            public double xCol2Dir;
            public double yBaseInf;
        }

        /// <summary>
        /// As with LimitesColunas, all seven fields are assigned in PosicoesEmGrade before the ref
        /// call to PosicionarBlocoLateral.
        /// </summary>
        private struct LimitesLinhas
        {
            public double xBaseEsq;
            public double passoX;
            public double yLin1Sup;
            public double yLin2Sup;
            public double yLin1Inf;
            public double yLin2Inf;
            public double xBaseDir;
        }

        private enum ResultadoPercurso
        {
            Gaveta = 0,
            Fixture = 1,
            Termina = 2,
            Continua = 3,
            Indefinido = 4,
        }

        private enum TipoObstaculo
        {
            ElementoFisico = 0,
            HeadTag = 1,
            LinhaChamada = 2,
            TextoAnotacao = 3,
        }
    }
}
