// Stand-in do RevitAPI (Autodesk.Revit.DB.SharedParameterElement): parâmetro compartilhado presente num
// documento (GUID e definição).
namespace Autodesk.Revit.DB
{
    public class SharedParameterElement : Element
    {
        public SharedParameterElement(Document document) : base(document) { }
        public System.Guid GuidValue { get; set; }
        internal InternalDefinition Definicao { get; set; }
        public InternalDefinition GetDefinition() => Definicao;
    }
}
