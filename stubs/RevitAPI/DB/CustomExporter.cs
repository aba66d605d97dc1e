// Stand-in do RevitAPI (Autodesk.Revit.DB.CustomExporter). O exportador não é refeito: sem núcleo
// geométrico, Export só abre e fecha o contexto (nenhum elemento, nenhuma malha).
namespace Autodesk.Revit.DB
{
    public class CustomExporter
    {
        private readonly IExportContext _contexto;
        public CustomExporter(Document document, IExportContext contexto) { _contexto = contexto; }
        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; }
        public void Export(View vista)
        {
            if (_contexto.Start()) _contexto.Finish();
        }
    }
}
