// Stand-in do RevitAPI (Autodesk.Revit.DB.ReferenceWithContext): um acerto de raio e sua distância.
namespace Autodesk.Revit.DB
{
    public class ReferenceWithContext
    {
        private readonly Reference _referencia;
        public ReferenceWithContext(Reference referencia, double proximidade) { _referencia = referencia; Proximity = proximidade; }
        public double Proximity { get; }
        public Reference GetReference() => _referencia;
    }
}
