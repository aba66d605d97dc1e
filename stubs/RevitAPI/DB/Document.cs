// Stand-in do RevitAPI: Document guarda seus elementos em memória; ids dados em ordem.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly Dictionary<long, Element> _elementos = new Dictionary<long, Element>();
        private long _proximoId = 100000;

        public Document(string titulo = "Projeto") { Title = titulo; }

        public string Title { get; set; }
        public string PathName { get; set; } = "";
        public bool IsReadOnly { get; set; }
        public bool IsFamilyDocument { get; set; }
        public View ActiveView { get; set; }
        private Autodesk.Revit.Creation.Document _criacao;
        public Autodesk.Revit.Creation.Document Create => _criacao ??= new Autodesk.Revit.Creation.Document(this);

        /// <summary>Põe um elemento no documento e lhe dá o próximo id (o que toda criação faz).</summary>
        public T Adicionar<T>(T elemento) where T : Element
        {
            elemento.Document = this;
            elemento.Id = new ElementId(_proximoId++);
            _elementos[elemento.Id.Value] = elemento;
            return elemento;
        }

        internal IEnumerable<Element> Elementos => _elementos.Values;

        public Element GetElement(ElementId id) =>
            id != null && _elementos.TryGetValue(id.Value, out var e) ? e : null;

        public ICollection<ElementId> Delete(ElementId id)
        {
            var apagados = new List<ElementId>();
            if (id != null && _elementos.Remove(id.Value)) apagados.Add(id);
            return apagados;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var apagados = new List<ElementId>();
            foreach (var id in ids.ToList()) apagados.AddRange(Delete(id));
            return apagados;
        }

        public void Regenerate() { }

        /// <summary>Estado que uma transação desfaz: o conjunto de elementos e o estado de cada um.</summary>
        internal System.Action Fotografar()
        {
            var elementos = new Dictionary<long, Element>(_elementos);
            var estados = _elementos.Values.Select(e => e.Fotografar()).ToList();
            return () =>
            {
                _elementos.Clear();
                foreach (var kv in elementos) _elementos[kv.Key] = kv.Value;
                estados.ForEach(desfazer => desfazer());
            };
        }

        /// <summary>Exportações pedidas (pasta, nome, vistas, opções): não há exportador aqui, só o registro.</summary>
        public List<(string Pasta, string Nome, IList<ElementId> Vistas, object Opcoes)> Exportacoes { get; } = new List<(string, string, IList<ElementId>, object)>();

        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options) =>
            _Exportar(folder, options.FileName, viewIds, options);

        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options) =>
            _Exportar(folder, name, views.ToList(), options);

        // IFC: a vista exportada vem nas opções (FilterViewId).
        public bool Export(string folder, string name, IFCExportOptions options)
        {
            Exportacoes.Add((folder, name, new List<ElementId> { options.FilterViewId }, options));
            return true;
        }

        // Como o Revit, recusa vistas que não estão no documento.
        private bool _Exportar(string pasta, string nome, IList<ElementId> vistas, object opcoes)
        {
            if (vistas.Count == 0 || vistas.Any(id => !(GetElement(id) is View))) return false;
            Exportacoes.Add((pasta, nome, vistas, opcoes));
            return true;
        }
    }
}
