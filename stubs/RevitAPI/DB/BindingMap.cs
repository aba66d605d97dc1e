// Stand-in do RevitAPI (Autodesk.Revit.DB.BindingMap): parâmetros vinculados do documento. Vincular um
// parâmetro compartilhado o põe (vazio) nos elementos das categorias do vínculo que o documento já tem:
// instâncias num vínculo por instância, tipos num vínculo por tipo.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class BindingMap
    {
        private readonly Document _doc;
        private readonly List<(Definition def, Binding vinculo)> _itens = new List<(Definition, Binding)>();
        internal BindingMap(Document doc) { _doc = doc; }

        public Binding get_Item(Definition def) => _itens.FirstOrDefault(x => x.def == def).vinculo;
        [System.Runtime.CompilerServices.IndexerName("Indice")]
        public Binding this[Definition def] => get_Item(def);

        public bool Insert(Definition def, Binding vinculo) => Insert(def, vinculo, GroupTypeId.Data);
        /// <summary>
        /// This stub ignores the group argument, also in ReInsert; Revit places the bound parameter
        /// under that group in element properties.
        /// </summary>
        public bool Insert(Definition def, Binding vinculo, ForgeTypeId grupo)
        {
            if (def == null || vinculo == null || get_Item(def) != null) return false;
            _itens.Add((def, vinculo));
            _PorNosElementos(def, vinculo);
            return true;
        }

        public bool ReInsert(Definition def, Binding vinculo) => ReInsert(def, vinculo, GroupTypeId.Data);
        public bool ReInsert(Definition def, Binding vinculo, ForgeTypeId grupo)
        {
            if (def == null || vinculo == null) return false;
            _itens.RemoveAll(x => x.def == def);
            _itens.Add((def, vinculo));
            _PorNosElementos(def, vinculo);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_itens.ToList());

        private void _PorNosElementos(Definition def, Binding vinculo)
        {
            if (!(vinculo is ElementBinding eb)) return;
            var tipo = def.GetDataType() == SpecTypeId.String.Text ? StorageType.String
                     : def.GetDataType() == SpecTypeId.Boolean.YesNo ? StorageType.Integer : StorageType.Double;
            foreach (var el in _doc.Elementos.ToList())
            {
                if (el.Category == null || !eb.Categories.Contains(el.Category)) continue;
                if ((el is ElementType) != (vinculo is TypeBinding)) continue;
                if (el._parametros.Any(p => p.Definition == def || (p.Definition is ExternalDefinition x && def is ExternalDefinition y && x.GUID == y.GUID))) continue;
                el._parametros.Add(new Parameter(el, def, tipo));
            }
        }
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<(Definition def, Binding vinculo)> _itens;
        private int _i = -1;
        internal DefinitionBindingMapIterator(List<(Definition, Binding)> itens) { _itens = itens; }
        public bool MoveNext() => ++_i < _itens.Count;
        public Definition Key => _itens[_i].def;
        public object Current => _itens[_i].vinculo;
    }
}
