// Stand-in do RevitAPI (Autodesk.Revit.DB.ExternalDefinition): parâmetro de um arquivo de parâmetros
// compartilhados (nome, GUID e tipo de dado).
namespace Autodesk.Revit.DB
{
    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string nome, System.Guid guid, ForgeTypeId tipo) : base(nome) { GUID = guid; TipoDeDado = tipo; }
        public System.Guid GUID { get; }
    }
}
