/*
 * Builds the documents the detailing tests run on. Preferences go to a fresh temporary folder, and
 * the model gets a plan view on a new level, piping system types, pipe types, pipes, family
 * instances and tag families, each added through the document's Adicionar or Create calls. All
 * lengths are in feet, and MM converts millimetres to feet. Tests write preferences before
 * building the model and call Comando last, which sets the document's active view and wraps the
 * document in an ExternalCommandData.
 */
using System;
using System.IO;
using System.Reflection;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace Artemis.Tests.MotoresDetalhamento
{
    /// <summary>Monta vistas do stand-in para os motores de detalhamento, com as chamadas do próprio projeto.</summary>
    internal static class ModeloDetalhamento
    {
        /// <summary>
        /// Feet per millimetre, so 100 * MM is about 0.328 ft and 20 * MM about 0.066 ft.
        /// </summary>
        public const double MM = 1.0 / 304.8;

        public static XYZ P(double x, double y, double z) => new XYZ(x, y, z);

        /// <summary>HOME e %APPDATA% numa pasta temporária; preferencias.cfg com as linhas dadas.</summary>
        public static void PrepararPreferencias(params string[] linhas)
        {
            // A GUID-named folder per call keeps each test's preference file apart from any other.
            string home = Path.Combine(Path.GetTempPath(), "artemis-det-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("HOME", home);
            // PREF_DIR is a private static field of ArtemisConfig, read by reflection. The file
            // goes in that folder, and XDG_CONFIG_HOME is set to its parent.
            var dir = (string)typeof(ArtemisConfig).GetField("PREF_DIR", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetDirectoryName(dir));
            Directory.CreateDirectory(dir);
            // Called with no lines, this still creates the file, empty.
            File.WriteAllLines(Path.Combine(dir, "preferencias.cfg"), linhas);
            // The reload runs after the file is written, so it sees these lines.
            ArtemisConfig.Recarregar();
        }

        public static ExternalCommandData Comando(Document doc, View vista)
        {
            // The active view is set on the document itself, and the UIDocument wraps that same
            // document.
            doc.ActiveView = vista;
            return new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
        }

        /// <summary>
        /// escala defaults to 50, the 1:50 that the tests' paper-millimetre checks use.
        /// </summary>
        public static ViewPlan Planta(Document doc, int escala = 50)
        {
            // Each call creates a new level at elevation 0.
            var nivel = Level.Create(doc, 0);
            var v = doc.Adicionar(new ViewPlan(doc) { Name = "Térreo", Scale = escala, GenLevel = nivel });
            return v;
        }

        public static PipingSystemType Sistema(Document doc, string nome) =>
            doc.Adicionar(new PipingSystemType(doc) { Name = nome });

        public static PipeType TipoTubo(Document doc, string nome) => doc.Adicionar(new PipeType(doc) { Name = nome, FamilyName = "Tubo" });

        public static Pipe Tubo(Document doc, Element sistema, Element tipo, XYZ a, XYZ b, double diametroMm = 100)
        {
            // The pipe runs from a to b with no level, as InvalidElementId is passed.
            Pipe p = Pipe.Create(doc, sistema.Id, tipo.Id, ElementId.InvalidElementId, a, b);
            // The same diametroMm value is written as the diameter and as an added "Diâmetro
            // externo" parameter. For example, 100 gives about 0.328 ft for both.
            p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diametroMm * MM);
            p.AdicionarParametro("Diâmetro externo", StorageType.Double, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER).Set(diametroMm * MM);
            // Each pipe gets its own new PipingSystem, retyped to the given system type.
            p.MEPSystem = doc.Adicionar(new PipingSystem(doc));
            p.MEPSystem.ChangeTypeId(sistema.Id);
            // The pipe's geometry is just its location curve.
            p.Geometria = new GeometryElement(((LocationCurve)p.Location).Curve);
            return p;
        }

        /// <summary>Instância de família (aparelho, conexão, equipamento) com a caixa dada e um conector no centro.</summary>
        public static FamilyInstance Instancia(Document doc, BuiltInCategory categoria, string familia, string tipo, XYZ centro, double meiaLargura = 0.5)
        {
            // A new Family is created on every call, even for a repeated name, so each instance
            // has its own family and symbol.
            Family f = doc.Adicionar(new Family(doc) { Name = familia });
            var s = f.AdicionarSimbolo(new FamilySymbol(doc) { Name = tipo, FamilyName = familia, Category = new Category(categoria, familia) });
            s.AdicionarParametro("Nome do tipo", StorageType.String, BuiltInParameter.SYMBOL_NAME_PARAM).Set(tipo);
            s.Activate();
            var fi = doc.Create.NewFamilyInstance(centro, s, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            // The box is a cube of half side meiaLargura around centro; the default 0.5 gives a 1
            // ft box.
            fi.CaixaEnvolvente = new BoundingBoxXYZ { Min = centro - new XYZ(meiaLargura, meiaLargura, meiaLargura), Max = centro + new XYZ(meiaLargura, meiaLargura, meiaLargura) };
            // Adds one connector at centro, pointing +Z, with size 20 * MM.
            fi.MEPModel.ConnectorManager.Adicionar(centro, XYZ.BasisZ, 20 * MM);
            return fi;
        }

        /// <summary>Família de etiqueta (categoria de tag) com os tipos dados.</summary>
        public static Family FamiliaTag(Document doc, BuiltInCategory categoria, string nome, params string[] tipos) =>
            FamiliaTag(doc, categoria, nome, 0, 0, tipos);

        /// <summary>Família de etiqueta cujos tipos têm a largura e altura dadas (mm do papel, centradas na cabeça).</summary>
        public static Family FamiliaTag(Document doc, BuiltInCategory categoria, string nome, double larguraMm, double alturaMm, params string[] tipos)
        {
            // The family category comes from the tag category, and every type created below shares
            // it.
            Family f = doc.Adicionar(new Family(doc) { Name = nome, FamilyCategory = new Category(categoria, nome) });
            foreach (var t in tipos)
            {
                var s = f.AdicionarSimbolo(new FamilySymbol(doc) { Name = t, FamilyName = nome, Category = f.FamilyCategory });
                // The type name is stored under both ALL_MODEL_TYPE_NAME and SYMBOL_NAME_PARAM.
                s.AdicionarParametro("Nome do tipo", StorageType.String, BuiltInParameter.ALL_MODEL_TYPE_NAME).Set(t);
                s.AdicionarParametro("Nome do tipo", StorageType.String, BuiltInParameter.SYMBOL_NAME_PARAM).Set(t);
                // Zero width, as the shorter overload passes, leaves the type box unset. Example:
                // 20 x 6 gives min (-10, -3) mm and max (10, 3) mm, centred on the head at the
                // origin.
                if (larguraMm > 0)
                    s.CaixaEnvolvente = new BoundingBoxXYZ { Min = P(-larguraMm / 2 * MM, -alturaMm / 2 * MM, 0), Max = P(larguraMm / 2 * MM, alturaMm / 2 * MM, 0) };
            }
            return f;
        }
    }
}
