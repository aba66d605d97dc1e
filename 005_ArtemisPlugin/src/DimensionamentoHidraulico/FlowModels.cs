/*
 * Enumerations for the hydraulic calculation: the head-loss formula to use, the pipe material
 * (with an Unknown member), and how an endpoint's connectors are connected.
 */
namespace DimensionamentoHidraulico
{
    public enum HydraulicMethod
    {
        HazenWilliams,
        FairWhippleHsiao,
        DarcyWeisbach
    }

    public enum PipeMaterial
    {
        PVC_Soldavel,
        PVC_Normal,
        PVC_Reforcado,
        CPVC,
        PPR,
        Cobre,
        AcoGalvanizado,
        Inox,
        PEAD,
        Unknown
    }

    public enum EndpointType
    {
        SingleConnectorConnected,
        SingleConnectorSymbolic,
        SingleConnectorFree,
        MultipleConnectorsOneFree,
        FixtureAllConnected
    }
}
