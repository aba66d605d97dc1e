using Autodesk.Revit.DB;

namespace ProdutividadeArtemis.VarreduraFinal
{
    /// <summary>Etapas escolhidas para a Varredura Final. Por padrão só as verificações
    /// (que não mexem no modelo) ficam ligadas.</summary>
    public class ConfigVarredura
    {
        public bool RodarConflitosInternos = true;
        public bool RodarTracejarTubos;
        public bool RodarTransicoes = true;
        public bool RodarInexistentes = true;
        public bool RodarCorrigirInclinacoes;
        public double NovaInclinacaoPercent = 1.0;
        public bool RodarLuvas;
        public ElementId TipoLuvaId = ElementId.InvalidElementId;
        public double ComprimentoMaxLuvasMm = 6000.0; // barra comercial de 6 m
        public bool RodarBucha;
        public ElementId TipoBuchaId = ElementId.InvalidElementId;
    }
}
