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
        public ProjectInfo ProjectInformation { get; set; }
        public Settings Settings { get; } = new Settings();
        private Autodesk.Revit.Creation.Document _criacao;
        public Autodesk.Revit.Creation.Document Create => _criacao ??= new Autodesk.Revit.Creation.Document(this);
        private BindingMap _vinculos;
        public BindingMap ParameterBindings => _vinculos ??= new BindingMap(this);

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
        public Element GetElement(Reference referencia) => GetElement(referencia?.ElementId);

        /// <summary>
        /// Returns only the given id; Revit also lists the elements deleted along with it.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            var apagados = new List<ElementId>();
            if (id != null && !_elementos.Remove(id.Value)) throw new System.ArgumentException("The element does not exist in the document.");
            if (id != null) apagados.Add(id);
            return apagados;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var apagados = new List<ElementId>();
            foreach (var id in ids.ToList()) apagados.AddRange(Delete(id));
            return apagados;
        }

        /// <summary>
        /// Does nothing here; Revit regenerates the model.
        /// </summary>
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

        public Autodesk.Revit.ApplicationServices.Application Application { get; set; } = new Autodesk.Revit.ApplicationServices.Application();

        /// <summary>Carrega a família de um .rfa existente: uma Family com o nome do arquivo (o editor de famílias não é refeito).</summary>
        public bool LoadFamily(string caminho, IFamilyLoadOptions opcoes, out Family familia)
        {
            familia = null;
            if (!System.IO.File.Exists(caminho)) return false;
            string nome = System.IO.Path.GetFileNameWithoutExtension(caminho);
            var existente = Elementos.OfType<Family>().FirstOrDefault(f => f.Name == nome);
            if (existente != null)
            {
                if (opcoes == null || !opcoes.OnFamilyFound(false, out _)) return false;
                familia = existente;
                return true;
            }
            familia = Adicionar(new Family(this) { Name = nome });
            return true;
        }

        /// <summary>Abre a família para edição: um documento de família vazio (o editor não é refeito).</summary>
        public Document EditFamily(Family familia) => new Document(familia.Name) { IsFamilyDocument = true, Application = Application };

        public FamilyManager FamilyManager { get; } = new FamilyManager();

        /// <summary>Grava: o documento passa a responder por esse caminho em Application.OpenDocumentFile.</summary>
        public void SaveAs(string caminho, SaveAsOptions opcoes)
        {
            if (System.IO.File.Exists(caminho) && (opcoes == null || !opcoes.OverwriteExistingFile))
                throw new System.InvalidOperationException("O arquivo já existe: " + caminho);
            // The file holds only the title; Revit writes the whole model.
            System.IO.File.WriteAllText(caminho, Title);
            PathName = caminho;
            Autodesk.Revit.ApplicationServices.Application.Gravados[System.IO.Path.GetFullPath(caminho)] = this;
        }

        /// <summary>Grava no próprio caminho; como o Revit, recusa documento nunca salvo.</summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(PathName)) throw new System.InvalidOperationException("O documento ainda não foi salvo.");
            // Writes only the title, unlike Revit.
            System.IO.File.WriteAllText(PathName, Title);
        }

        /// <summary>
        /// Ignores salvar; Revit saves the changes when it is true.
        /// </summary>
        public bool Close(bool salvar) { IsValidObject = false; return true; }
        /// <summary>Falso depois de <see cref="Close"/>.</summary>
        public bool IsValidObject { get; private set; } = true;

        /// <summary>Exportação de imagens não é refeita: não gera arquivo.</summary>
        public void ExportImage(ImageExportOptions opcoes) { }
    }
}
