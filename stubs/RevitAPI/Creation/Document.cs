// Stand-in do RevitAPI: Autodesk.Revit.Creation.Document (doc.Create), criação de instâncias e conexões.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;

        internal Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            if (symbol == null) throw new ArgumentNullException(nameof(symbol));
            if (!symbol.IsActive) throw new InvalidOperationException("The symbol is not active.");
            var fi = _doc.Adicionar(new FamilyInstance(_doc));
            fi.Category = symbol.Category;
            fi.ChangeTypeId(symbol.Id);
            fi.Location = new LocationPoint(location);
            return fi;
        }

        /// <summary>Põe uma curva (peça de conexão) ligando os dois conectores, no ponto médio entre eles.</summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            var fi = _doc.Adicionar(new FamilyInstance(_doc));
            fi.Category = new Category(BuiltInCategory.OST_PipeFitting, "Conexões de tubo");
            fi.Location = new LocationPoint((connector1.Origin + connector2.Origin) * 0.5);
            fi.MEPModel.ConnectorManager.AdicionarConector(connector1.Origin, connector1.Radius).ConnectTo(connector1);
            fi.MEPModel.ConnectorManager.AdicionarConector(connector2.Origin, connector2.Radius).ConnectTo(connector2);
            return fi;
        }
    }
}
