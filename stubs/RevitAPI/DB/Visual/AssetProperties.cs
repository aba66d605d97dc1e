// Stand-in do RevitAPI (Autodesk.Revit.DB.Visual.AssetProperties): propriedades por índice e por nome.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperties : AssetProperty
    {
        private readonly List<AssetProperty> _propriedades = new List<AssetProperty>();
        public int Size => _propriedades.Count;
        public AssetProperty this[int indice] => _propriedades[indice];
        public AssetProperty FindByName(string nome) => _propriedades.FirstOrDefault(p => p.Name == nome);
        public void Adicionar(AssetProperty p) { _propriedades.Add(p); }
    }
}
