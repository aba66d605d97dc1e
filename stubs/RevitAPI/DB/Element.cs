// Stand-in do RevitAPI: Element, ElementType, Category e Parameter em memória.
// Um elemento pertence a um Document, tem categoria, tipo, vista dona e parâmetros por nome.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Element
    {
        internal readonly List<Parameter> _parametros = new List<Parameter>();
        internal ElementId _tipoId = ElementId.InvalidElementId;

        public Element(Document document) { Document = document; }

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;
        public bool IsHidden(View vista) => vista != null && vista.OcultosNaVista.Contains(Id);

        /// <summary>Estado que uma transação desfaz: tipo, parâmetros e seus valores.</summary>
        internal System.Action Fotografar()
        {
            var tipo = _tipoId;
            var parametros = _parametros.ToList();
            var valores = parametros.Select(p => p.Valor).ToList();
            return () =>
            {
                _tipoId = tipo;
                _parametros.Clear();
                _parametros.AddRange(parametros);
                for (int i = 0; i < parametros.Count; i++) parametros[i].Valor = valores[i];
            };
        }
        public Location Location { get; set; }
        public bool Pinned { get; set; }

        /// <summary>Não há dependências entre elementos aqui: nenhum dependente.</summary>
        public System.Collections.Generic.IList<ElementId> GetDependentElements(ElementFilter filtro) => new System.Collections.Generic.List<ElementId>();

        /// <summary>Caixa do elemento: a dada ao stand-in ou, para uma curva, a caixa dos seus extremos
        /// alargada pela meia seção (diâmetro, ou a maior entre largura e altura).</summary>
        public BoundingBoxXYZ CaixaEnvolvente { get; set; }
        public virtual BoundingBoxXYZ get_BoundingBox(View vista)
        {
            if (CaixaEnvolvente != null || !(Location is LocationCurve lc)) return CaixaEnvolvente;
            XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
            double r = System.Math.Max(get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? 0,
                System.Math.Max(get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)?.AsDouble() ?? 0,
                                get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)?.AsDouble() ?? 0)) / 2;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(System.Math.Min(a.X, b.X) - r, System.Math.Min(a.Y, b.Y) - r, System.Math.Min(a.Z, b.Z) - r),
                Max = new XYZ(System.Math.Max(a.X, b.X) + r, System.Math.Max(a.Y, b.Y) + r, System.Math.Max(a.Z, b.Z) + r),
            };
        }

        /// <summary>Sem núcleo geométrico: o elemento só tem a geometria dada ao stand-in (null sem ela).</summary>
        public GeometryElement Geometria { get; set; }
        /// <summary>Com ComputeReferences, as curvas da geometria dada ganham a referência do elemento (as dos extremos vêm dela).</summary>
        public GeometryElement get_Geometry(Options opcoes)
        {
            if (opcoes != null && opcoes.ComputeReferences && Geometria != null)
                foreach (var curva in System.Linq.Enumerable.OfType<Curve>(Geometria)) curva.Reference ??= new Reference(this);
            return Geometria;
        }
        /// <summary>
        /// Always null in this stub, whereas Revit returns the geometry object that the reference
        /// points to.
        /// </summary>
        public GeometryObject GetGeometryObjectFromReference(Reference referencia) => null;

        public ParameterSet Parameters { get { var s = new ParameterSet(); foreach (var p in _parametros) s.Insert(p); return s; } }

        public ElementId GetTypeId() => _tipoId;
        public void ChangeTypeId(ElementId tipoId) { _tipoId = tipoId; }

        public Parameter LookupParameter(string nome) => _parametros.FirstOrDefault(p => p.Definition.Name == nome);
        public IList<Parameter> GetParameters(string nome) => _parametros.Where(p => p.Definition.Name == nome).ToList();
        public Parameter get_Parameter(BuiltInParameter parametro) => _parametros.FirstOrDefault(p => p.Definition.BuiltInParameter == parametro);
        /// <summary>Parâmetro compartilhado pelo GUID (os que um vínculo de parâmetro pôs no elemento).</summary>
        public Parameter get_Parameter(System.Guid guid) => _parametros.FirstOrDefault(p => p.Definition is ExternalDefinition ed && ed.GUID == guid);

        /// <summary>Acrescenta (ou devolve) um parâmetro; é assim que o modelo de teste e as criações povoam os elementos.</summary>
        internal Element Clonar() => (Element)MemberwiseClone();

        public Parameter AdicionarParametro(string nome, StorageType tipo, BuiltInParameter bip = BuiltInParameter.INVALID)
        {
            var p = bip != BuiltInParameter.INVALID ? get_Parameter(bip) : LookupParameter(nome);
            if (p != null) return p;
            p = new Parameter(this, new InternalDefinition(nome, bip), tipo);
            _parametros.Add(p);
            return p;
        }
    }

    public class ElementType : Element
    {
        public ElementType(Document document) : base(document) { }
        public string FamilyName { get; set; } = "";

        /// <summary>Cópia do tipo com outro nome, posta no documento (propriedades e parâmetros iguais).</summary>
        public virtual ElementType Duplicate(string nome)
        {
            // Unlike Revit, which throws when the name is already taken by another type, this stub
            // never checks the name and adds the copy anyway.
            var copia = (ElementType)System.Activator.CreateInstance(GetType(), Document);
            foreach (var prop in GetType().GetProperties())
                if (prop.CanRead && prop.CanWrite && prop.Name != nameof(Id) && prop.Name != nameof(Document) && prop.GetIndexParameters().Length == 0)
                    prop.SetValue(copia, prop.GetValue(this));
            foreach (var p in _parametros)
                copia.AdicionarParametro(p.Definition.Name, p.StorageType, p.Definition.BuiltInParameter).CopiarDe(p);
            copia.Name = nome;
            Document.Adicionar(copia);
            copia._tipoId = _tipoId;
            return copia;
        }
    }

    public class Category
    {
        public Category(BuiltInCategory bic, string nome)
        {
            BuiltInCategory = bic;
            Id = new ElementId((long)bic);
            Name = nome;
        }
        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public Color LineColor { get; set; }
        /// <summary>
        /// Always null in this stub, whereas Revit returns the category's graphics style of the
        /// requested type.
        /// </summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType tipo) => null;
        /// <summary>
        /// This stub guesses the type from the enum name (ending in Tags, or generic annotation),
        /// whereas Revit reports the category's own type.
        /// </summary>
        public CategoryType CategoryType => BuiltInCategory.ToString().EndsWith("Tags") || BuiltInCategory == BuiltInCategory.OST_GenericAnnotation ? CategoryType.Annotation : CategoryType.Model;
        /// <summary>Subcategorias: não modeladas aqui (nenhuma).</summary>
        public IList<Category> SubCategories { get; } = new List<Category>();
        public static Category GetCategory(Document doc, BuiltInCategory bic) => doc.Settings.Categories.get_Item(bic);
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        public Definition(string nome, BuiltInParameter bip = BuiltInParameter.INVALID) { Name = nome; BuiltInParameter = bip; }
        public string Name { get; }
        internal BuiltInParameter BuiltInParameter { get; }
        internal ForgeTypeId TipoDeDado { get; set; } = new ForgeTypeId("");
        public ForgeTypeId GetDataType() => TipoDeDado;
    }

    public class Parameter
    {
        private object _valor;
        internal object Valor { get => _valor; set => _valor = value; }

        public Parameter(Element dono, Definition definicao, StorageType tipo)
        {
            Element = dono; Definition = definicao; StorageType = tipo;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool HasValue => _valor != null;
        public bool IsShared => Definition is ExternalDefinition;

        public string AsString() => _valor as string;
        public double AsDouble() => _valor is double d ? d : 0.0;
        public int AsInteger() => _valor is int i ? i : 0;
        public ElementId AsElementId() => _valor as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// This stub gives the raw stored value in invariant culture, with no units or formatting,
        /// whereas Revit gives the display string formatted with the document's units.
        /// </summary>
        public string AsValueString() => _valor == null ? null : System.Convert.ToString(_valor, System.Globalization.CultureInfo.InvariantCulture);

        public bool Set(string valor) { if (IsReadOnly || StorageType != StorageType.String) return false; _valor = valor; return true; }
        public bool Set(double valor) { if (IsReadOnly || StorageType != StorageType.Double) return false; _valor = valor; return true; }
        public bool Set(int valor) { if (IsReadOnly || StorageType != StorageType.Integer) return false; _valor = valor; return true; }
        public bool Set(ElementId valor) { if (IsReadOnly || StorageType != StorageType.ElementId) return false; _valor = valor; return true; }
        internal void CopiarDe(Parameter outro) { _valor = outro._valor; IsReadOnly = outro.IsReadOnly; }
    }

    public class ParameterSet : System.Collections.IEnumerable
    {
        private readonly List<Parameter> _itens = new List<Parameter>();
        public int Size => _itens.Count;
        public bool IsEmpty => _itens.Count == 0;
        public bool Insert(Parameter p) { _itens.Add(p); return true; }
        public System.Collections.IEnumerator GetEnumerator() => _itens.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet : System.Collections.Generic.List<Element>
    {
    }
}
