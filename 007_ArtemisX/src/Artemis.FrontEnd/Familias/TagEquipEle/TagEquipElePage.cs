using System.Windows;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Familias.TagEquipEle
{
    /// <summary>Aba "Tag de Eq. Elétrico": família/tipo da tag (selfam_equipele, seltipo_equipele) e poluicao_equipele.</summary>
    public class TagEquipElePage : PaginaTagSimples
    {
        public TagEquipElePage(Document doc, Window window) : base(doc, window, "equipele", true) { }
    }
}
