// Stand-in do RevitAPI: PlumbingUtils.BreakCurve, que parte um tubo num ponto: o original fica do
// início ao ponto, um tubo novo (mesmo tipo, nível e parâmetros) vai do ponto ao fim e herda as ligações do fim.
using System;

namespace Autodesk.Revit.DB.Plumbing
{
    public static class PlumbingUtils
    {
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak)
        {
            var original = document.GetElement(pipeId) as Pipe;
            var curva = (original?.Location as LocationCurve)?.Curve;
            if (curva == null) throw new ArgumentException("The element is not a pipe.");
            XYZ p0 = curva.GetEndPoint(0), p1 = curva.GetEndPoint(1);
            var proj = curva.Project(ptBreak);
            if (proj.Distance > 1e-6 || proj.Parameter < 1e-6 || proj.Parameter > curva.Length - 1e-6)
                throw new ArgumentException("The point is not on the interior of the pipe.");

            var novo = document.Adicionar(new Pipe(document));
            novo.Category = original.Category;
            novo.ChangeTypeId(original.GetTypeId());
            novo.LevelId = original.LevelId;
            novo.MEPSystem = original.MEPSystem;
            foreach (Parameter par in original.Parameters)
            {
                var copia = novo.AdicionarParametro(par.Definition.Name, par.StorageType, par.Definition.BuiltInParameter);
                switch (par.StorageType)
                {
                    case StorageType.String: copia.Set(par.AsString()); break;
                    case StorageType.Double: copia.Set(par.AsDouble()); break;
                    case StorageType.Integer: copia.Set(par.AsInteger()); break;
                    case StorageType.ElementId: copia.Set(par.AsElementId()); break;
                }
            }
            original.Location = new LocationCurve(Line.CreateBound(p0, proj.XYZPoint));
            novo.Location = new LocationCurve(Line.CreateBound(proj.XYZPoint, p1));
            novo.AdicionarConectoresDosExtremos(p1 - p0);

            Connector fimOriginal = null, fimNovo = null;
            foreach (Connector c in original.ConnectorManager.Connectors) if (c.Id == 1) fimOriginal = c;
            foreach (Connector c in novo.ConnectorManager.Connectors) if (c.Id == 1) fimNovo = c;
            foreach (Connector outro in fimOriginal.AllRefs)
            {
                fimOriginal.DisconnectFrom(outro);
                fimNovo.ConnectTo(outro);
            }
            return novo.Id;
        }
    }
}
