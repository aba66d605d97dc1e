using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;

namespace DetalharPecasHidrossanitarias
{
    // O OBB de tubos e dutos usado no mapeamento de obstáculos.
    public partial class Detalhamento
    {
        private ObstaculoRect? ExtrairObbTubo(Element el)
        {
            var o = ObbTubo.EmUv(el, _right, _up);
            return o.HasValue ? ObstaculoRect.FromOBB(o.Value.cU, o.Value.cV, o.Value.hLen, o.Value.hWid, o.Value.ang, el.Id.ValorId()) : null;
        }
    }
}
