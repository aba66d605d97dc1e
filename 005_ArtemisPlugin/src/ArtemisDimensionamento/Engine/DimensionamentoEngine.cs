using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DimensionamentoHidraulico
{
    #region ExternalEvent Handler

    /// <summary>
    /// IExternalEventHandler que despacha ações de UI para o thread principal do Revit.
    /// </summary>
    public class ArtemisRequestHandler : Autodesk.Revit.UI.IExternalEventHandler
    {
        public Action<Autodesk.Revit.UI.UIApplication> ActionToExecute { get; set; }

        public void Execute(Autodesk.Revit.UI.UIApplication app)
        {
            // Runs on Revit's main thread when the external event is raised. A null action does
            // nothing, and exceptions go to a dialog instead of reaching Revit.
            try { ActionToExecute?.Invoke(app); }
            catch (Exception ex) { Autodesk.Revit.UI.TaskDialog.Show("ArtemisX", ex.Message); }
        }

        public string GetName() => "ArtemisX Dimensionamento Handler";
    }

    #endregion

    #region Material Hierarchy

    public static class PipeMaterialExtensions
    {
        /// <summary>Rugosidade em milímetros.</summary>
        public static double GetRoughness(this PipeMaterial m)
        {
            switch (m)
            {
                case PipeMaterial.PVC_Soldavel:  return 0.0015;
                case PipeMaterial.PVC_Normal:    return 0.0015;
                case PipeMaterial.PVC_Reforcado: return 0.0015;
                case PipeMaterial.CPVC:          return 0.0015;
                case PipeMaterial.PPR:           return 0.007;   // 7 micrômetros
                case PipeMaterial.Cobre:         return 0.0015;
                case PipeMaterial.AcoGalvanizado:return 0.15;
                case PipeMaterial.Inox:          return 0.002;
                case PipeMaterial.PEAD:          return 0.007;
                // Unknown gets a generic roughness, although the engine replaces Unknown before
                // asking.
                default:                         return 0.01;    // valor genérico
            }
        }

        /// <summary>Coeficiente C de Hazen-Williams.</summary>
        public static double GetHazenWilliamsC(this PipeMaterial m)
        {
            switch (m)
            {
                case PipeMaterial.PVC_Soldavel:  return 140;
                case PipeMaterial.PVC_Normal:    return 140;
                case PipeMaterial.PVC_Reforcado: return 140;
                case PipeMaterial.CPVC:          return 140;
                case PipeMaterial.PPR:           return 140;
                case PipeMaterial.Cobre:         return 130;
                case PipeMaterial.AcoGalvanizado:return 125;
                case PipeMaterial.Inox:          return 130;
                case PipeMaterial.PEAD:          return 140;
                default:                         return 130;
            }
        }
    }

    #endregion

    #region Material Detector

    /// <summary>
    /// Detecta o material da tubulação a partir dos parâmetros dos elementos Revit.
    /// </summary>
    public static class MaterialDetector
    {
        /// <summary>Detecta o material a partir do material type do elemento.</summary>
        public static PipeMaterial Detect(Element elem)
        {
            if (elem == null) return PipeMaterial.Unknown;

            // Element name, type name and the material parameter are upper-cased invariantly and
            // joined, so a keyword in any of them counts.
            string name = (elem.Name ?? "").ToUpperInvariant();
            string typeName = "";

            // Tentar obter o material do tipo de tubo
            ElementId typeId = elem.GetTypeId();
            if (typeId != null && typeId != ElementId.InvalidElementId)
            {
                Element typeElem = elem.Document.GetElement(typeId);
                typeName = (typeElem?.Name ?? "").ToUpperInvariant();
            }

            // Parâmetro MATERIAL
            Parameter matParam = elem.get_Parameter(BuiltInParameter.RBS_PIPE_MATERIAL_PARAM);
            // AsString yields null for non-text parameters, so the displayed value is tried next.
            string material = (matParam?.AsString() ?? matParam?.AsValueString() ?? "").ToUpperInvariant();

            // Combinar para buscar palavras-chave
            string combined = name + " " + typeName + " " + material;

            // Order matters because the first match wins. CPVC must come before the plain PVC
            // tests, since "CPVC" contains "PVC". The "SÉRIE COMUM"/multicamada test runs before
            // the reforçada test, so a name with both yields Soldável.
            if (combined.Contains("PPR") || combined.Contains("AQUATHERM"))
                return PipeMaterial.PPR;
            if (combined.Contains("CPVC"))
                return PipeMaterial.CPVC;
            // PVC com identificação de série de pressão:
            // "SÉRIE COMUM" ou multicamada = Soldável (PN16/240 psi), "SÉRIE REFORÇADA" = Reforçado (PN25)
            if (combined.Contains("PVC") && (combined.Contains("SÉRIE COMUM") || combined.Contains("SERIE COMUM")
                || combined.Contains("MULTICAMADA")) )
                return PipeMaterial.PVC_Soldavel;
            if (combined.Contains("PVC") && (combined.Contains("SÉRIE REFORÇADA") || combined.Contains("SERIE REFORCADA")
                || combined.Contains("REFOR") || combined.Contains("RIGIDO")) )
                return PipeMaterial.PVC_Reforcado;
            // Fallback genérico (menos específico)
            if (combined.Contains("PVC") && (combined.Contains("SÓLDÁVEL") || combined.Contains("SOLD") || combined.Contains("MARROM")))
                return PipeMaterial.PVC_Soldavel;
            if (combined.Contains("PVC") && combined.Contains("REFOR"))
                return PipeMaterial.PVC_Reforcado;
            if (combined.Contains("PVC"))
                return PipeMaterial.PVC_Normal;
            if (combined.Contains("COBRE") || combined.Contains("COPPER"))
                return PipeMaterial.Cobre;
            if (combined.Contains("GALVANIZADO") || combined.Contains("GALV"))
                return PipeMaterial.AcoGalvanizado;
            if (combined.Contains("INOX") || combined.Contains("STAINLESS"))
                return PipeMaterial.Inox;
            if (combined.Contains("PEAD") || combined.Contains("HDPE"))
                return PipeMaterial.PEAD;

            // No keyword found; the engine substitutes PVC_Soldavel for Unknown.
            return PipeMaterial.Unknown;
        }
    }

    #endregion

    #region Fitting Loss Coefficients

    /// <summary>
    /// Coeficientes de perda de carga localizada expressos em comprimento equivalente (metros).
    /// Baseado em NBR 5626 e valores comerciais, por faixa de DN.
    /// </summary>
    public static class FittingLossCoefficients
    {
        /// <summary>
        /// Obtém comprimento equivalente (m) para um fitting pelo tipo e diâmetro (mm).
        /// </summary>
        public static double GetEquivalentLength(string fittingType, double diameterMm)
        {
            // No fitting type means no local loss; an uncatalogued type still costs 0.5 m.
            if (string.IsNullOrEmpty(fittingType)) return 0;

            string ft = fittingType.ToLowerInvariant();

            // Cotovelo 90° (joelho 90°)
            if (ft.Contains("90") || ft.Contains("cotovelo") || ft.Contains("joelho"))
            {
                if (diameterMm <= 25) return 1.1;
                if (diameterMm <= 32) return 1.2;
                if (diameterMm <= 40) return 1.5;
                if (diameterMm <= 50) return 2.0;
                if (diameterMm <= 75) return 3.2;
                return 3.4;
            }

            // Cotovelo 45°
            if (ft.Contains("45"))
            {
                if (diameterMm <= 25) return 0.4;
                if (diameterMm <= 32) return 0.5;
                if (diameterMm <= 40) return 0.7;
                if (diameterMm <= 50) return 0.9;
                return 1.2;
            }

            // Tê / Tee
            if (ft.Contains("te") || ft.Contains("tee"))
            {
                if (diameterMm <= 25) return 0.7;
                if (diameterMm <= 32) return 0.8;
                if (diameterMm <= 40) return 1.0;
                if (diameterMm <= 50) return 1.5;
                return 2.2;
            }

            // Derivação (TT / Wye / Joelho medição)
            if (ft.Contains("derivacao") || ft.Contains("branch"))
            {
                if (diameterMm <= 25) return 2.3;
                if (diameterMm <= 32) return 2.4;
                if (diameterMm <= 40) return 3.1;
                if (diameterMm <= 50) return 4.6;
                return 7.5;
            }

            // Registro de gaveta (totalmente aberto)
            if (ft.Contains("registro") || ft.Contains("valv"))
            {
                if (diameterMm <= 25) return 0.3;
                if (diameterMm <= 32) return 0.5;
                if (diameterMm <= 40) return 0.6;
                if (diameterMm <= 50) return 0.8;
                return 1.0;
            }

            // Redução
            if (ft.Contains("reducao") || ft.Contains("reducer"))
            {
                if (diameterMm <= 32) return 0.4;
                if (diameterMm <= 50) return 0.7;
                return 1.0;
            }

            // Curva de 90°/45° (se disponível separadamente)
            if (ft.Contains("curva"))
            {
                if (diameterMm <= 25) return 0.4;
                if (diameterMm <= 32) return 0.5;
                if (diameterMm <= 40) return 0.6;
                if (diameterMm <= 50) return 0.7;
                return 1.0;
            }

            // Valor genérico para fittings não catalogados
            return 0.5;
        }
    }

    #endregion

    #region Hydraulic Segment

    /// <summary>
    /// Representa o resultado hidráulico calculado para um trecho da rede.
    /// </summary>
    public class HydraulicSegment
    {
        /// <summary>Nó associado a este segmento.</summary>
        public NetworkNode Node { get; set; }

        /// <summary>Vazão calculada (L/s).</summary>
        public double FlowRate { get; set; }

        /// <summary>Velocidade calculada (m/s).</summary>
        public double Velocity { get; set; }

        /// <summary>Perda de carga no trecho (m.c.a.) – apenas distribuída por atrito.</summary>
        public double HeadLoss { get; set; }

        /// <summary>Pressão no nó (m.c.a.).</summary>
        public double Pressure { get; set; }

        /// <summary>Diâmetro interno usado (mm).</summary>
        public double Diameter { get; set; }

        /// <summary>Comprimento do trecho (m).</summary>
        public double Length { get; set; }

        /// <summary>Material detectado da tubulação.</summary>
        public string Material { get; set; }

        /// <summary>Rugosidade utilizada no cálculo (mm).</summary>
        public double Roughness { get; set; }

        /// <summary>Perda de carga localizada no trecho (m.c.a.) – fittings.</summary>
        public double LocalLosses { get; set; }

        /// <summary>Perda de carga total = distribuída + localizada (m.c.a.).</summary>
        public double TotalLoss { get; set; }
    }

    /// <summary>
    /// Resultado completo do dimensionamento.
    /// </summary>
    public class DimensionamentoResult
    {
        public HydraulicMethod Method { get; set; }
        public List<HydraulicSegment> Segments { get; set; } = new List<HydraulicSegment>();

        /// <summary>Ponto crítico: nó com menor pressão residual.</summary>
        public HydraulicSegment CriticalPoint { get; set; }

        /// <summary>Perda de carga total na rede (m.c.a.) – distribuída + localizada.</summary>
        public double TotalHeadLoss { get; set; }

        /// <summary>Pressão mínima encontrada na rede (m.c.a.).</summary>
        public double MinPressure { get; set; }

        /// <summary>Velocidade máxima encontrada (m/s).</summary>
        public double MaxVelocity { get; set; }

        /// <summary>Pressão de entrada usada nos cálculos (m.c.a.).</summary>
        public double InitialPressure { get; set; }
    }

    /// <summary>Resultado resumido de comparação entre métodos.</summary>
    public class MethodComparisonResult
    {
        public HydraulicMethod Method { get; set; }
        public double CriticalPointPressure { get; set; }
        public double TotalHeadLoss { get; set; }
        public double MaxVelocity { get; set; }
    }

    #endregion

    /// <summary>
    /// Motor de cálculo hidráulico para o dimensionamento de sistemas hidrossanitários.
    /// Implementa Hazen-Williams, Fair-Whipple-Hsiao e Darcy-Weisbach.
    /// </summary>
    public class HydraulicEngine
    {
        #region Constants
        private const double Gravity = 9.80665;             // m/s²
        /// <summary>
        /// Viscosity is fixed for water at 20 °C; hot-water runs use the same value.
        /// </summary>
        private const double WaterKinematicViscosity = 1.01e-6; // m²/s @ 20°C
        private const double FeetToMeters = 0.3048;
        private const double Pi = Math.PI;
        #endregion

        private readonly Document _doc;
        private readonly NetworkNode _rootNode;
        private readonly List<NetworkNode> _allNodes;

        public HydraulicEngine(Document doc, NetworkNode rootNode, List<NetworkNode> allNodes)
        {
            _doc = doc;
            _rootNode = rootNode;
            _allNodes = allNodes;
        }

        #region Public API

        /// <summary>
        /// Calcula o dimensionamento hidráulico para todos os nós da rede.
        /// Inclui perda de carga localizada (fittings) quando disponível.
        /// </summary>
        public DimensionamentoResult Calculate(HydraulicMethod method, double initialPressureMca,
            PipeMaterial materialOverride = PipeMaterial.Unknown,
            double roughnessOverride = -1)
        {
            // Flows must be summed before the walk because velocities and losses below use the
            // accumulated values. It writes into the nodes, but repeated calls give the same
            // result, since a parent only takes the larger of its own flow and its children's sum.
            _AccumulateFlowRates(_rootNode);

            var result = new DimensionamentoResult
            {
                Method = method,
                InitialPressure = initialPressureMca
            };

            double currentPressure = initialPressureMca;
            // Breadth-first from the root: each child starts from its parent's output pressure. A
            // node listed under two parents would be evaluated twice.
            var queue = new Queue<NodePressurePair>();
            queue.Enqueue(new NodePressurePair(_rootNode, currentPressure));

            double maxVelocity = 0;
            double minPressure = double.MaxValue;
            double totalLoss = 0;
            HydraulicSegment criticalSegment = null;

            while (queue.Count > 0)
            {
                var pair = queue.Dequeue();
                NetworkNode node = pair.Node;
                double inputPressure = pair.Pressure;

                // Determinar material para este nó
                PipeMaterial mat = materialOverride;
                // A material override skips detection for every node; detection only runs for
                // nodes with a valid element id.
                if (mat == PipeMaterial.Unknown && node.ElementId != null && node.ElementId != ElementId.InvalidElementId)
                {
                    Element elem = _doc.GetElement(node.ElementId);
                    if (elem != null)
                        mat = MaterialDetector.Detect(elem);
                }
                if (mat == PipeMaterial.Unknown)
                    mat = PipeMaterial.PVC_Soldavel; // default

                // Rugosidade
                double rough = roughnessOverride > 0 ? roughnessOverride : mat.GetRoughness();

                // Converter mm → m
                double dMm = node.DiameterMm;
                double lenM = node.LengthM;
                double qLs = node.FlowRateLs;

                // A missing diameter falls back to 25 mm, and negative lengths are clamped. A zero
                // length gives no friction loss but still allows fitting losses.
                if (dMm <= 0) dMm = 25;
                if (lenM < 0) lenM = 0;

                // Calcular velocidade
                double dM = dMm / 1000.0;
                double qM3s = qLs / 1000.0;
                double areaM2 = Pi * (dM / 2) * (dM / 2);
                // Example: 0.5 L/s in 25 mm gives an area of π·0.0125² ≈ 4.91e-4 m² and V ≈ 1.02
                // m/s.
                double velocity = (areaM2 > 0 && qM3s > 0) ? qM3s / areaM2 : 0;

                // Perda de carga distribuída (atrito)
                double headLossPerM = 0;
                double headLoss = 0;
                if (qM3s > 0 && lenM > 0)
                {
                    // Roughness is kept in mm and converted to metres here. Any positive override
                    // replaces the material value, while 0 or -1 keeps the material table.
                    headLossPerM = CalculateHeadLossPerMeter(method, qM3s, dM, rough / 1000.0, velocity, mat);
                    headLoss = headLossPerM * lenM;
                }

                // Perda de carga localizada (fittings)
                double localLossPerM = 0;
                if (!string.IsNullOrEmpty(node.FittingType) && qM3s > 0)
                {
                    // Fittings use the same unit-loss formula and material as the pipe, so the
                    // method choice also changes local losses.
                    double localEqLen = FittingLossCoefficients.GetEquivalentLength(node.FittingType, dMm);
                    if (localEqLen > 0)
                        localLossPerM = CalculateHeadLossPerMeter(method, qM3s, dM, rough / 1000.0, velocity, mat);
                    // Unit loss (m/m) times the fitting's equivalent length (m) gives metres of
                    // head, so this value is a loss, not a loss per metre.
                    localLossPerM *= localEqLen;
                }

                double totalNodeLoss = headLoss + localLossPerM;

                // Desnível geométrico no trecho
                double deltaZTrecho = 0;
                if (node.Parent != null)
                {
                    deltaZTrecho = node.ElevationM - node.Parent.ElevationM;
                }

                // Pressão no nó atual
                double outputPressure = inputPressure - totalNodeLoss - deltaZTrecho;

                var segment = new HydraulicSegment
                {
                    Node = node,
                    FlowRate = qLs,
                    Velocity = velocity,
                    HeadLoss = headLoss,
                    Pressure = outputPressure,
                    Diameter = dMm,
                    Length = lenM,
                    Material = mat.ToString(),
                    Roughness = rough,
                    LocalLosses = localLossPerM,
                    TotalLoss = totalNodeLoss,
                };

                result.Segments.Add(segment);
                // Sums every segment, including parallel branches, so it is the network total
                // rather than the loss along one path.
                totalLoss += totalNodeLoss;

                if (velocity > maxVelocity) maxVelocity = velocity;
                // Strict comparison: on equal pressures the segment visited first stays the
                // critical point.
                if (outputPressure < minPressure)
                {
                    minPressure = outputPressure;
                    criticalSegment = segment;
                }

                // Processar filhos
                foreach (var child in node.Children)
                    queue.Enqueue(new NodePressurePair(child, outputPressure));
            }

            result.CriticalPoint = criticalSegment;
            result.TotalHeadLoss = totalLoss;
            // If no segment ever dropped below the sentinel, the minimum is reported as 0.
            result.MinPressure = minPressure == double.MaxValue ? 0 : minPressure;
            result.MaxVelocity = maxVelocity;
            return result;
        }

        /// <summary>
        /// Compara pressões residuais entre todos os métodos hidráulicos.
        /// </summary>
        public List<MethodComparisonResult> CompareAllMethods(double initialPressureMca)
        {
            var results = new List<MethodComparisonResult>();

            foreach (HydraulicMethod m in Enum.GetValues(typeof(HydraulicMethod)))
            {
                // Every enum value runs a full calculation with material detection and no
                // roughness override.
                var res = Calculate(m, initialPressureMca, PipeMaterial.Unknown, -1);
                results.Add(new MethodComparisonResult
                {
                    Method = m,
                    CriticalPointPressure = res.MinPressure,
                    TotalHeadLoss = res.TotalHeadLoss,
                    MaxVelocity = res.MaxVelocity,
                });
            }

            return results;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Percorre a árvore em pós-ordem e acumula vazões dos filhos nos nós intermediários.
        /// </summary>
        private void _AccumulateFlowRates(NetworkNode node)
        {
            // Post-order: children are finished before a parent reads their flows. Example:
            // children 0.2 and 0.3 L/s give a parent 0.5 L/s, unless it already had more.
            // Recursion depth equals tree depth.
            if (node == null) return;

            // Primeiro processar todos os filhos (pós-ordem)
            foreach (var child in node.Children)
                _AccumulateFlowRates(child);

            if (node.IsLeaf) return;

            // Somar vazões dos filhos diretos para este nó intermediário
            double childrenSum = 0;
            foreach (var child in node.Children)
                childrenSum += child.FlowRateLs;

            // A vazão do nó interno passa a ser a soma dos filhos, se maior
            if (childrenSum > node.FlowRateLs)
                node.FlowRateLs = childrenSum;
        }

        /// <summary>
        /// Calcula a perda de carga unitária (m/m) pelo método escolhido.
        /// </summary>
        private double CalculateHeadLossPerMeter(HydraulicMethod method, double Q, double D,
            double roughnessM, double V, PipeMaterial material)
        {
            if (Q <= 0 || D <= 0) return 0;

            switch (method)
            {
                case HydraulicMethod.HazenWilliams:
                    return _HazenWilliams(Q, D, material);

                case HydraulicMethod.FairWhippleHsiao:
                    return _FairWhippleHsiao(Q, D, material);

                case HydraulicMethod.DarcyWeisbach:
                    return _DarcyWeisbach(V, D, roughnessM);

                // Any method value without its own case is computed as Hazen-Williams.
                default:
                    return _HazenWilliams(Q, D, material);
            }
        }

        /// <summary>
        /// Hazen-Williams: y = 10,643 · Q^1,85 · (1/C^1,85) · D^-4,87
        /// Q em m³/s, D em metros, resultado em m/m (m.c.a./m).
        /// </summary>
        private double _HazenWilliams(double Q, double D, PipeMaterial material)
        {
            double C = material.GetHazenWilliamsC();
            // Guards the division below; the material table already falls back to 130.
            if (C <= 0) C = 130;

            // Fórmula compacta: (10,643 / C^1,85) · Q^1,85 · D^-4,87
            // Q: m³/s, D: m
            double num = 10.643 * Math.Pow(Q, 1.85);
            double C185 = Math.Pow(C, 1.85);
            double D487 = Math.Pow(D, 4.87);

            if (D487 <= 0) return 0;
            return num / (C185 * D487);
        }

        /// <summary>
        /// Fair-Whipple-Hsiao: y = coef · Q^expQ · D^-expD, com coeficiente e expoentes por material.
        /// Q em m³/s, D em metros, resultado em m/m.
        /// </summary>
        private double _FairWhippleHsiao(double Q, double D, PipeMaterial material)
        {
            double coef, expQ, expD;

            // Copper uses 0.000876 and galvanised steel and stainless share the 1.88/4.88 form.
            // Every other material falls to the 0.000862 plastic form. Same example flow: ≈ 0.059
            // m/m.
            switch (material)
            {
                case PipeMaterial.Cobre:
                    coef = 0.000876; expQ = 1.75; expD = 4.75;
                    break;
                case PipeMaterial.AcoGalvanizado:
                case PipeMaterial.Inox:
                    coef = 0.002021; expQ = 1.88; expD = 4.88;
                    break;
                default:
                    coef = 0.000862; expQ = 1.75; expD = 4.75;
                    break;
            }

            double num = coef * Math.Pow(Q, expQ);
            double D_exp = Math.Pow(D, expD);
            if (D_exp <= 0) return 0;
            return num / D_exp;
        }

        /// <summary>
        /// Darcy-Weisbach: y = f · (V²/2g) / D, com f via Colebrook-White (Newton-Raphson).
        /// V em m/s, D em metros, roughness em metros.
        /// </summary>
        private double _DarcyWeisbach(double V, double D, double roughnessM)
        {
            if (V <= 0 || D <= 0) return 0;

            double Re = (V * D) / WaterKinematicViscosity;
            double f;

            // Below Re 2000 the flow is laminar and f = 64/Re; above it Colebrook–White is solved.
            // Example: 1.02 m/s in 25 mm gives Re ≈ 25 250.
            if (Re < 2000)
            {
                // Regime laminar
                f = 64.0 / Re;
            }
            else
            {
                double relativeRoughness = roughnessM / D;
                f = _SolveColebrookWhite(relativeRoughness, Re);
            }

            // f·V²/(2gD): f ≈ 0.0245 and V = 1.02 m/s in 25 mm give about 0.05 m/m.
            return f * (V * V) / (D * 2.0 * Gravity);
        }

        /// <summary>
        /// Resolve fator de atrito pela equação de Colebrook-White via método de Newton-Raphson,
        /// com o fator limitado ao intervalo [0,001; 0,1].
        /// </summary>
        private double _SolveColebrookWhite(double relativeRoughness, double reynolds)
        {
            if (reynolds <= 0)
                return 0.02;

            // Aproximação de Swamee–Jain como chute inicial
            double x = relativeRoughness;
            // Swamee–Jain seed for PVC in 25 mm at Re ≈ 25 250: ε/D = 6e-5, the sum is about
            // 6.4e-4, log10 gives -3.19 and f ≈ 0.0245. Newton then only refines this.
            double swameeDenom = x / 3.7 + 5.74 / Math.Pow(reynolds, 0.9);

            // With Re > 0 and non-negative roughness the sum is positive; the floor only keeps
            // Log10 defined.
            if (swameeDenom <= 0)
                swameeDenom = 1e-10;

            double swameeLog = Math.Log10(swameeDenom);

            double factor = 0.25 / (swameeLog * swameeLog);
            if (factor < 1e-3) factor = 1e-3;
            if (factor > 0.1) factor = 0.1;

            double lnBase = Math.Log(10);

            // Iteração de Newton
            for (int iter = 0; iter < 8; iter++)
            {
                double sqrtFactor = Math.Sqrt(factor);
                double invSqrtF = 1.0 / sqrtFactor;

                // Colebrook-White (forma linearizada)
                double arg = x / 3.7 + 2.51 / (reynolds * sqrtFactor);

                if (arg <= 0)
                    arg = 1e-15;

                double logArg = Math.Log10(arg);

                double Rhs = invSqrtF + 2.0 * logArg;

                // Derivada com proteção numérica
                double factorPow = factor * sqrtFactor;
                double df_sqrtf = -1.255 / (reynolds * factorPow);
                double df_dx = -0.5 / factorPow + (2.0 / (lnBase * arg)) * df_sqrtf;

                // A near-zero slope would make the Newton step blow up, so the current factor is
                // kept.
                if (Math.Abs(df_dx) < 1e-20)
                    break;

                // Newton-Raphson
                double newFactor = factor - Rhs / df_dx;

                // Limitar o fator
                if (newFactor < 1e-3)
                    newFactor = 1e-3;

                if (newFactor > 0.1)
                    newFactor = 0.1;

                // Convergência
                if (Math.Abs(newFactor - factor) < 1e-10)
                {
                    factor = newFactor;
                    break;
                }

                factor = newFactor;
            }

            return factor;
        }

        #endregion

        #region Utility

        /// <summary>Converte pés para metros.</summary>
        public static double FeetToMeter(double feet) => feet * FeetToMeters;

        /// <summary>Converte metros para pés.</summary>
        public static double MeterToFeet(double meters) => meters / FeetToMeters;

        /// <summary>Converte diâmetro de pés para mm internos.</summary>
        public static double FeetToMm(double feet) => feet * FeetToMeters * 1000.0;

        /// <summary>
        /// Calcula a velocidade média em m/s dado a vazão em L/s e o diâmetro em mm.
        /// </summary>
        public static double CalculateVelocity(double flowRateLs, double diameterMm)
        {
            if (diameterMm <= 0 || flowRateLs <= 0) return 0;
            double dM = diameterMm / 1000.0;
            double qM3s = flowRateLs / 1000.0;
            double area = Pi * (dM / 2) * (dM / 2);
            return qM3s / area;
        }

        /// <summary>
        /// Calcula Reynolds para diâmetro em mm e velocidade em m/s.
        /// </summary>
        public static double CalculateReynolds(double velocityMs, double diameterMm)
        {
            if (diameterMm <= 0 || velocityMs <= 0) return 0;
            double dM = diameterMm / 1000.0;
            return velocityMs * dM / WaterKinematicViscosity;
        }

        /// <summary>Verifica se a velocidade está dentro do limite normativo (até 3.0 m/s; 2.5 m/s para água quente).</summary>
        public static bool CheckVelocityLimit(double velocityMs, bool isHotWater = false)
        {
            double maxVel = isHotWater ? 2.5 : 3.0;
            return velocityMs <= maxVel;
        }

        /// <summary>Verifica se a pressão está dentro dos limites normativos (0.50 a 40.00 m.c.a.).</summary>
        public static bool CheckPressureLimits(double pressureMca)
        {
            // Both limits are inclusive.
            return pressureMca >= 0.50 && pressureMca <= 40.0;
        }

        /// <summary>
        /// Sugere diâmetro mínimo próximo para a vazão dada (lista catálogo).
        /// </summary>
        public static double SuggestMinDiameter(double flowRateLs, double maxVelocityMs = 3.0)
        {
            if (flowRateLs <= 0) return 20;
            double qM3s = flowRateLs / 1000.0;
            // This is D² (4Q/πV), not an area. Example: 1 L/s at 3 m/s gives √4.24e-4 ≈ 20.6 mm,
            // so 25 is chosen.
            double minAreaM2 = 4 * qM3s / (Pi * maxVelocityMs);
            double minDm = Math.Sqrt(minAreaM2) * 1000.0;

            double[] stdDiameters = { 20, 25, 32, 40, 50, 60, 75, 85, 110 };
            foreach (var std in stdDiameters)
            {
                if (std >= minDm) return std;
            }
            // Flows needing more than 110 mm still get 110; zero or negative flow gets 20.
            return 110;
        }
        #endregion

        #region Helper Structs

        private struct NodePressurePair
        {
            public NetworkNode Node;
            public double Pressure;
            public NodePressurePair(NetworkNode node, double pressure)
            {
                Node = node;
                Pressure = pressure;
            }
        }

        #endregion
    }

    #region Fixture Hydraulic Data

    /// <summary>
    /// Dados hidráulicos por tipo de aparelho baseados na NBR 5626.
    /// </summary>
    public class FixtureHydraulicData
    {
        /// <summary>Tipo de aparelho (tipo de elemento BIM ou nome de família).</summary>
        public string FixtureType { get; set; }

        /// <summary>Tipo de aparelho em português (ex: "Torneira lavatório", "Bacia sanitária com caixa acoplada").</summary>
        public string FixtureTypePT { get; set; }

        /// <summary>Vazão de projeto (L/s).</summary>
        public double FlowRate { get; set; }

        /// <summary>Peso hidráulico em unidades (UH conforme NBR 5626/6943).</summary>
        public double HydraulicWeight { get; set; }

        /// <summary>Pressão mínima necessária (kPa).</summary>
        public double MinPressure { get; set; }

        /// <summary>Sistema (AF - água fria, AQ - água quente, Esg - esgoto, PV - pressão variável).</summary>
        public string System { get; set; }

        /// <summary>Descrição resumida do aparelho.</summary>
        public string Description { get; set; }

        public override string ToString()
        {
            // The Portuguese name is preferred; the raw type shows only when it is null.
            return $"{FixtureTypePT ?? FixtureType} | Q={FlowRate:F2} L/s | P={HydraulicWeight:F1} | " +
                   $"Pmin={MinPressure} kPa | {System ?? ""}";
        }
    }

    #endregion
}
