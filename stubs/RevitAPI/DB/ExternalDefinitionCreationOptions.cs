// Stand-in do RevitAPI (Autodesk.Revit.DB.ExternalDefinitionCreationOptions): dados de um parâmetro
// compartilhado novo (sem GUID dado, um novo é gerado).
namespace Autodesk.Revit.DB
{
    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string nome, ForgeTypeId tipo) { Name = nome; Type = tipo; }
        public string Name { get; }
        public ForgeTypeId Type { get; }
        public System.Guid GUID { get; set; } = System.Guid.NewGuid();
        public bool Visible { get; set; } = true;
    }
}
