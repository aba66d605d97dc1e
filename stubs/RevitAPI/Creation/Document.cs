// Stand-in do RevitAPI (Autodesk.Revit.Creation.Document): criações de anotação, instâncias e conexões no documento.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        internal Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }

        public Dimension NewDimension(View vista, Line linha, ReferenceArray referencias) =>
            _doc.Adicionar(new Dimension(_doc) { OwnerViewId = vista.Id, Curve = linha, References = referencias });

        public DetailCurve NewDetailCurve(View vista, Curve curva) =>
            _doc.Adicionar(new DetailCurve(_doc) { OwnerViewId = vista.Id, Location = new LocationCurve(curva), Category = new Category(BuiltInCategory.OST_Lines, "Linhas") });

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            if (symbol == null) throw new ArgumentNullException(nameof(symbol));
            if (!symbol.IsActive) throw new InvalidOperationException("The symbol is not active.");
            var fi = _doc.Adicionar(new FamilyInstance(_doc) { Category = symbol.Category, Location = new LocationPoint(location) });
            fi.ChangeTypeId(symbol.Id);
            return fi;
        }

        /// <summary>Põe uma curva (peça de conexão) ligando os dois conectores, no ponto médio entre eles;
        /// como o Revit, recusa conectores de direções paralelas (não há curva entre eles).</summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            if (connector1.CoordinateSystem.BasisZ.CrossProduct(connector2.CoordinateSystem.BasisZ).GetLength() < 1e-9)
                throw new InvalidOperationException("The elbow fitting cannot be created between parallel connectors.");
            // This stub gives the fitting no family type; Revit takes the elbow family from the
            // routing preferences of the pipe type and fails when none is set.
            var fi = _doc.Adicionar(new FamilyInstance(_doc));
            fi.Category = new Category(BuiltInCategory.OST_PipeFitting, "Conexões de tubo");
            fi.Location = new LocationPoint((connector1.Origin + connector2.Origin) * 0.5);
            fi.MEPModel.ConnectorManager.Adicionar(connector1.Origin, -connector1.CoordinateSystem.BasisZ, connector1.Radius).ConnectTo(connector1);
            fi.MEPModel.ConnectorManager.Adicionar(connector2.Origin, -connector2.CoordinateSystem.BasisZ, connector2.Radius).ConnectTo(connector2);
            return fi;
        }

        /// <summary>Põe uma luva (união) ligando os dois conectores, no ponto médio entre eles;
        /// como o Revit, recusa conectores que não estão na mesma linha.</summary>
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2)
        {
            if (connector1.CoordinateSystem.BasisZ.CrossProduct(connector2.CoordinateSystem.BasisZ).GetLength() > 1e-9)
                throw new InvalidOperationException("The union fitting cannot be created between non-aligned connectors.");
            // As with the elbow, no family type is assigned here, unlike Revit, which uses the
            // union from the routing preferences.
            var fi = _doc.Adicionar(new FamilyInstance(_doc));
            fi.Category = new Category(BuiltInCategory.OST_PipeFitting, "Conexões de tubo");
            fi.Location = new LocationPoint((connector1.Origin + connector2.Origin) * 0.5);
            fi.MEPModel.ConnectorManager.Adicionar(connector1.Origin, -connector1.CoordinateSystem.BasisZ, connector1.Radius).ConnectTo(connector1);
            fi.MEPModel.ConnectorManager.Adicionar(connector2.Origin, -connector2.CoordinateSystem.BasisZ, connector2.Radius).ConnectTo(connector2);
            return fi;
        }
    }
}
