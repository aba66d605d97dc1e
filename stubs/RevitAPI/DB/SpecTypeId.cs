// Stand-in do RevitAPI (Autodesk.Revit.DB.SpecTypeId): tipos de dado de parâmetro.
// Cada identificador é um objeto só (comparado por referência).
namespace Autodesk.Revit.DB
{
    public static class SpecTypeId
    {
        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        // Tipo como escrito no arquivo de parâmetros compartilhados.
        internal static ForgeTypeId DoArquivo(string tipo) =>
            tipo == "TEXT" ? String.Text : tipo == "YESNO" ? Boolean.YesNo : new ForgeTypeId(tipo);
        internal static string ParaArquivo(ForgeTypeId tipo) =>
            tipo == String.Text ? "TEXT" : tipo == Boolean.YesNo ? "YESNO" : tipo?.TypeId ?? "";
    }
}
