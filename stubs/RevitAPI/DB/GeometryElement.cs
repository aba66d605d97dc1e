// Stand-in do RevitAPI (Autodesk.Revit.DB.GeometryElement): coleção de geometrias de um elemento.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objetos = new List<GeometryObject>();
        public GeometryElement(params GeometryObject[] objetos) { _objetos.AddRange(objetos); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objetos.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
