// Stand-in do RevitAPI (Autodesk.Revit.DB.InternalDefinition): definição de um parâmetro do documento
// (interno, com o BuiltInParameter, ou de projeto, com INVALID).
namespace Autodesk.Revit.DB
{
    public class InternalDefinition : Definition
    {
        public InternalDefinition(string nome, BuiltInParameter bip = BuiltInParameter.INVALID) : base(nome, bip) { }
        public new BuiltInParameter BuiltInParameter => base.BuiltInParameter;
        /// <summary>Id do elemento do parâmetro (o SharedParameterElement de um compartilhado); InvalidElementId sem elemento.</summary>
        public ElementId Id { get; } = ElementId.InvalidElementId;
    }
}
