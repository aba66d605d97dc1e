using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Família de anotação listada nas páginas de tags: nome, primeiro símbolo e tipos.</summary>
    public class FamiliaInfo
    {
        public string Nome { get; set; }
        public ElementId PrimeiroSimboloId { get; set; }
        public List<string> Tipos { get; set; } = new List<string>();
    }
}
