// Stand-in do RevitAPI (Autodesk.Revit.DB.Plumbing.PipeType): tipo de tubo.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : ElementType
    {
        public PipeType(Document document) : base(document) { }
        public RoutingPreferenceManager RoutingPreferenceManager { get; set; } = new RoutingPreferenceManager();

        /// <summary>Como no Revit, a cópia tem as suas regras de roteamento (as mesmas peças do original).</summary>
        public override ElementType Duplicate(string nome)
        {
            var copia = (PipeType)base.Duplicate(nome);
            copia.RoutingPreferenceManager = RoutingPreferenceManager.Copiar();
            return copia;
        }
    }
}
