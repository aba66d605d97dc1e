/*
 * Wraps a MainWindowCP in embedded mode, exposing its content and forwarding section navigation
 * and active-section queries to it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.CriarPranchasFE;

using System.Windows;

namespace Artemis.FrontEnd.CriarVistas.Pranchas;

public class PranchasPage
{
    private readonly MainWindowCP _cp;
    private readonly UIElement _root;

    public PranchasPage(Document doc, UIDocument uidoc)
    {
        _cp = new MainWindowCP(doc, uidoc, true);
        // The content is fetched once here, so every GetContent call returns this same element.
        _root = _cp.GetEmbeddedContent();
    }

    public UIElement GetContent()
    {
        return _root;
    }

    public void IrParaSecao(string secao)
    {
        _cp?.IrParaSecaoEmbedded(secao);
    }

    public string GetSecaoAtiva()
    {
        return _cp?.GetSecaoAtiva();
    }

}
