using System.Windows;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Familias.TagAcessorio
{
    /// <summary>Aba "Tag de Acessorios": família/tipo da tag (selfam_acessorio, seltipo_acessorio) e poluicao_acessorio.</summary>
    public class TagAcessorioPage : PaginaTagSimples
    {
        public TagAcessorioPage(Document doc, Window window) : base(doc, window, "acessorio", true) { }
    }
}
