// Stand-in do RevitAPI (Autodesk.Revit.Creation.Document): criações de anotação no documento.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        internal Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }

        public Dimension NewDimension(View vista, Line linha, ReferenceArray referencias) =>
            _doc.Adicionar(new Dimension(_doc) { OwnerViewId = vista.Id });
    }
}
