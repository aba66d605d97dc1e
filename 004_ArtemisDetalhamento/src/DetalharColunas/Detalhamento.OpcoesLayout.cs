using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;

namespace DetalharColunas
{
    // As disposições candidatas do ET.07 (OrganizarGrupos), o contexto do
    // grupo (a outra metade de ContextoLayoutGrupo), a medida da cabeça de chamada da vista e o OBB dos tubos.
    public partial class Detalhamento
    {
        // ── Contexto de um grupo (ContextoLayoutGrupo): o grupo, o comando, os limites e o custo ──

        private sealed partial class ContextoLayoutGrupo
        {
            internal ContextoGrupo contextoGrupo;
            internal double vTopo, uEsqBase, uDirBase;
            internal Func<List<(double, double)>, int> avaliarCusto;
        }

        private sealed class ContextoGrupo
        {
            internal List<TuboEntry> grupo;
            internal ContextoComando comando;
        }

        private sealed class ContextoComando
        {
            internal Detalhamento detalhamento;
        }

        /// <summary>Limites do grupo como em OrganizarGrupos: vTopo = tubo mais alto; uEsq/uDir =
        /// centros de tag encostados no tubo externo. O custo avalia a disposição dentro do grupo.</summary>
        private ContextoLayoutGrupo ContextoDoGrupo(List<TuboEntry> grupo)
        {
            // An empty group throws here or at the Max/Min below, so every option needs at least
            // one tube.
            var ids = new HashSet<long>(grupo.Select(e => e.el.Id.ValorId()));
            return new ContextoLayoutGrupo
            {
                contextoGrupo = new ContextoGrupo { grupo = grupo, comando = new ContextoComando { detalhamento = this } },
                vTopo = grupo.Max(e => e.vPipe),
                uEsqBase = grupo.Min(e => e.uPipe - e.raioFt) - _offset - _meiaU,
                uDirBase = grupo.Max(e => e.uPipe + e.raioFt) + _offset + _meiaU,
                avaliarCusto = posicoes => ScorePosicoes(posicoes, ids, new List<(double u, double v, TuboEntry tb)>(), grupo),
            };
        }

        private double UBaseLado(ContextoLayoutGrupo ctx, string lado) => lado == "esq" ? ctx.uEsqBase : ctx.uDirBase;

        // ── Disposições (vistas de corte, elevação e 3D) ─────────────────────

        /// <summary>Split posicional: tubos à esquerda do centro do grupo numa coluna à esquerda,
        /// os da direita numa coluna à direita, cada coluna descendo do topo.</summary>
        private List<(double u, double v)> OpcaoSplitPos(List<TuboEntry> grupo)
        {
            var ctx = ContextoDoGrupo(grupo);
            int n = grupo.Count;
            double centro = grupo.Average(e => e.uPipe);
            var esq = Enumerable.Range(0, n).Where(i => grupo[i].uPipe < centro).ToList();
            var dir = Enumerable.Range(0, n).Where(i => grupo[i].uPipe >= centro).ToList();
            // When every tube sits on one side of the mean, for example all at the same u, split
            // by U order instead. The left side gets the extra tube: n=5 gives 3 left and 2 right.
            // With n=1 the right column stays empty.
            if (esq.Count == 0 || dir.Count == 0)
            {
                var porU = Enumerable.Range(0, n).OrderBy(i => grupo[i].uPipe).ToList();
                esq = porU.Take((n + 1) / 2).ToList();
                dir = porU.Skip((n + 1) / 2).ToList();
            }
            var pos = new (double u, double v)[n];
            for (int k = 0; k < esq.Count; k++) pos[esq[k]] = (ctx.uEsqBase, ctx.vTopo - k * _vStep);
            for (int k = 0; k < dir.Count; k++) pos[dir[k]] = (ctx.uDirBase, ctx.vTopo - k * _vStep);
            return pos.ToList();
        }

        /// <summary>Cascata: zigue-zague entre a coluna encostada no grupo e a seguinte, meio passo abaixo.</summary>
        private List<(double u, double v)> OpcaoCascata(List<TuboEntry> grupo, string lado)
        {
            var ctx = ContextoDoGrupo(grupo);
            // The second column is offset by one full tag width plus four MmP(0.5) gaps.
            double desl = 2 * _meiaU + 4 * MmP(0.5);
            var cap = new CapturaZigueZague { uBase = UBaseLado(ctx, lado), uDesl = lado == "esq" ? -desl : desl, contexto = ctx };
            return grupo.Select((e, i) => cap.Posicao(e, i)).ToList();
        }

        /// <summary>Coluna: todas as tags numa coluna ao lado do grupo, um passo abaixo da outra.</summary>
        private List<(double u, double v)> OpcaoColuna(List<TuboEntry> grupo, string lado)
        {
            var ctx = ContextoDoGrupo(grupo);
            var cap = new CapturaEscada { uBase = UBaseLado(ctx, lado), uStep = 0, vStep = _vStep, contexto = ctx };
            return grupo.Select((e, i) => cap.Posicao(e, i)).ToList();
        }

        /// <summary>Linha: tags acima do grupo, na ordem dos tubos em U, sem encostar uma na outra.</summary>
        private List<(double u, double v)> OpcaoLinha(List<TuboEntry> grupo)
        {
            var ctx = ContextoDoGrupo(grupo);
            // The row sits above the top tube by the largest radius, the offset and half a tag
            // height, whichever tube is highest.
            double v = ctx.vTopo + grupo.Max(e => e.raioFt) + _offset + _meiaV;
            var porId = new Dictionary<long, (double u, double v)>();
            double ultimo = double.MinValue;
            foreach (var e in grupo.OrderBy(e => e.uPipe))
            {
                // Each tag is pushed right just enough to clear the previous one. Example: tubes
                // at u=0 and 0.1 with 2*_meiaU+_espaco=0.3 give tags at 0 and 0.3.
                double u = ultimo == double.MinValue ? e.uPipe : Math.Max(e.uPipe, ultimo + 2 * _meiaU + _espaco);
                ultimo = u;
                porId[e.el.Id.ValorId()] = (u, v);
            }
            // Positions are keyed by element id, so the list comes back in the group's own order.
            // Two entries with the same id would share one position.
            return grupo.Select(e => porId[e.el.Id.ValorId()]).ToList();
        }

        /// <summary>Escalonado: escada a partir do topo, uma tag por degrau para fora do grupo.</summary>
        private List<(double u, double v)> OpcaoEscalonado(List<TuboEntry> grupo, string lado) =>
            ContextoDoGrupo(grupo).PosicoesEmEscada(lado).ToList();

        // ── Formas de planta ────────────────────────────────────────────────

        /// <summary>Cascata de planta: blocos em colunas (esq/dir) ou em linhas (acima/abaixo),
        /// a divisão de menor custo (ContextoLayoutGrupo.PosicoesEmGrade).</summary>
        private List<(double u, double v)> OpcaoCascataPlanta(List<TuboEntry> grupo, string lado) =>
            ContextoDoGrupo(grupo).PosicoesEmGrade(lado).ToList();

        /// <summary>
        /// The plan forms reuse the section/elevation layouts unchanged.
        /// </summary>
        private List<(double u, double v)> OpcaoSplitPlanta(List<TuboEntry> grupo) => OpcaoSplitPos(grupo);
        private List<(double u, double v)> OpcaoColunaPlanta(List<TuboEntry> grupo, string lado) => OpcaoColuna(grupo, lado);
        private List<(double u, double v)> OpcaoEscalonadoPlanta(List<TuboEntry> grupo, string lado) => OpcaoEscalonado(grupo, lado);

        // ── Cabeça de chamada e OBB de tubo ─────────────────────────────────

        /// <summary>Meias dimensões (U, V) da cabeça de chamada desenhada nesta vista; null quando
        /// não há nenhuma para medir (o chamador usa o tamanho padrão).</summary>
        private (double w, double h)? ObterDimsCalloutHeadDoView()
        {
            // The flag is set before the scan, so a view with no callout head, or a scan that
            // throws, caches null and is never measured again on this instance. Only the first
            // head with a usable box is measured.
            if (_cacheDimsCalloutHeadComputado) return _cacheDimsCalloutHead;
            _cacheDimsCalloutHeadComputado = true;
            try
            {
                foreach (Element el in new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory(BuiltInCategory.OST_CalloutHeads).WhereElementIsNotElementType())
                {
                    var uv = BbParaUv(el.get_BoundingBox(_view));
                    if (uv == null) continue;
                    var (uMin, vMin, uMax, vMax) = uv.Value;
                    _cacheDimsCalloutHead = ((uMax - uMin) / 2, (vMax - vMin) / 2);
                    break;
                }
            }
            catch { }
            return _cacheDimsCalloutHead;
        }

        private ObstaculoRect? ExtrairObbTubo(Element el)
        {
            var o = ObbTubo.EmUv(el, _right, _up);
            return o.HasValue ? ObstaculoRect.FromOBB(o.Value.cU, o.Value.cV, o.Value.hLen, o.Value.hWid, o.Value.ang, el.Id.ValorId()) : null;
        }
    }
}
