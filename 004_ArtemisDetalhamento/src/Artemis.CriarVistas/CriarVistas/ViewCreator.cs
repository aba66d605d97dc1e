/*
 * Creates Revit detail views cropped to a box: floor plans, dependent plans, sections and locked
 * 3D views. Each view gets a name, a scale, an optional view template and a page-title parameter.
 * BboxDePickBox turns a picked rectangle into such a box around a level elevation. ContarPorLado
 * scores the box's sides by the plumbing elements nearest to each, and Criar3D uses that score to
 * choose its viewing direction. Every Criar* method modifies the document, so it must run inside
 * an open transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CriarVistas
{
    public static class ViewCreator
    {
        /// <summary>
        /// Template view names; BuscarTemplate compares names exactly, so case and spacing must
        /// match.
        /// </summary>
        public const string MODELO_PLANTA_ESG = "NORVOVIO - ESG - Prancha";
        public const string MODELO_PLANTA_HID = "NORVOVIO - HID - Prancha";
        public const string MODELO_CORTE_ESG = "NORVOVIO - ESG - Corte";
        public const string MODELO_CORTE_HID = "NORVOVIO - HID - Corte";
        public const string MODELO_3D_ESG = "NORVOVIO - ESG - 3D - Prancha";
        public const string MODELO_3D_HID = "NORVOVIO - HID - 3D - Prancha";

        /// <summary>
        /// Converts metres to Revit internal feet; for example, 0.5 m gives about 1.64 ft.
        /// </summary>
        public static double M2Ft(double m)
            => UnitUtils.ConvertToInternalUnits(m, UnitTypeId.Meters);

        /// <summary>
        /// Returns the first template view whose name equals nome, or InvalidElementId when none
        /// matches; a view whose IsTemplate or Name throws is skipped instead of ending the search.
        /// </summary>
        public static ElementId BuscarTemplate(Document doc, string nome)
            => new FilteredElementCollector(doc)
               .OfClass(typeof(View)).Cast<View>()
               .Where(v => { try { return v.IsTemplate && v.Name == nome; } catch { return false; } })
               .Select(v => v.Id)
               .FirstOrDefault() ?? ElementId.InvalidElementId;

        /// <summary>
        /// Returns the first view family type of the requested family, or null when the document
        /// has none.
        /// </summary>
        public static ViewFamilyType GetVft(Document doc, ViewFamily familia)
            => new FilteredElementCollector(doc)
               .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
               .FirstOrDefault(t => t.ViewFamily == familia);

        /// <summary>
        /// Min and Max are re-sorted per axis because a rectangle dragged in any direction can give
        /// Min greater than Max. Z runs from offset metres below elevacao to altura metres above
        /// it; with elevacao 10 ft and the defaults, Z spans about 8.36 to 23.12 ft.
        /// </summary>
        public static BoundingBoxXYZ BboxDePickBox(PickedBox picked, double elevacao,
            double offset = 0.5, double altura = 4.0)
            => new BoundingBoxXYZ
            {
                Min = new XYZ(
                    Math.Min(picked.Min.X, picked.Max.X),
                    Math.Min(picked.Min.Y, picked.Max.Y),
                    elevacao - M2Ft(offset)),
                Max = new XYZ(
                    Math.Max(picked.Min.X, picked.Max.X),
                    Math.Max(picked.Min.Y, picked.Max.Y),
                    elevacao + M2Ft(altura))
            };

        /// <summary>
        /// Strips a leading numeric code from a view name. If the name contains " - " and its first
        /// part holds only digits, dots, commas, hyphens or spaces, that part is dropped, so "01.2
        /// - Sala" gives "Sala". Otherwise a leading run of digits or hyphens followed by a dot is
        /// removed, so "3. Sala" gives "Sala". Names without such a prefix come back trimmed.
        /// </summary>
        public static string TituloSemPrefixo(string nome)
        {
            var t = nome.Trim();
            if (t.Contains(" - "))
            {
                var partes = t.Split(new[] { " - " }, StringSplitOptions.None);
                if (Regex.IsMatch(partes[0].Trim(), @"^[\-\d\.,\s]+$"))
                    return string.Join(" - ", partes.Skip(1)).Trim();
            }
            return Regex.Replace(t, @"^[\-\d]+\.\s*", "").Trim();
        }

        /// <summary>Nome de vista pelo padrão das preferências (ArtemisConfig.Nome*):
        /// troca {area}, {subarea} e {detalhe} pelos nomes dados.</summary>
        public static string NomeVista(string padrao, string area, string subarea = null, string detalhe = null)
            => padrao.Replace("{area}", area ?? "").Replace("{subarea}", subarea ?? "").Replace("{detalhe}", detalhe ?? "").Trim();

        // Conta, para cada lado da caixa em planta (N = Y máx., S = Y mín., L = X máx., O = X mín.),
        // as peças hidrossanitárias da vista cujo centro cai dentro da caixa: cada uma conta para o
        // lado mais próximo. O lado com mais peças é a parede equipada: a direção sugerida do corte e
        // o lado para onde a vista 3D olha (Criar3D). Sem peças, todos ficam em 0 e vale "N".
        public static Dictionary<string, int> ContarPorLado(Document doc, View view, BoundingBoxXYZ bb)
        {
            var contagem = new Dictionary<string, int> { { "N", 0 }, { "S", 0 }, { "L", 0 }, { "O", 0 } };
            var categorias = new List<BuiltInCategory> { BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory };
            var coletor = view != null ? new FilteredElementCollector(doc, view.Id) : new FilteredElementCollector(doc);
            foreach (var e in coletor.WherePasses(new ElementMulticategoryFilter(categorias)).WhereElementIsNotElementType())
            {
                var caixa = e.get_BoundingBox(null);
                // Uses the world bounding-box centre, or the location point when there is no box;
                // elements with neither are skipped. Only X and Y are tested, so an element above
                // or below the box still counts.
                var c = caixa != null ? (caixa.Min + caixa.Max) * 0.5 : (e.Location as LocationPoint)?.Point;
                if (c == null || c.X < bb.Min.X || c.X > bb.Max.X || c.Y < bb.Min.Y || c.Y > bb.Max.Y) continue;
                var distancias = new Dictionary<string, double>
                    { { "N", bb.Max.Y - c.Y }, { "S", c.Y - bb.Min.Y }, { "L", bb.Max.X - c.X }, { "O", c.X - bb.Min.X } };
                // The nearest side wins. For example, in a box 4 ft wide and 6 ft deep, a centre 1
                // ft from the east edge and 3 ft from both N and S counts for L.
                contagem[distancias.OrderBy(kv => kv.Value).First().Key]++;
            }
            return contagem;
        }

        /// <summary>
        /// Sets the first writable string parameter whose definition name equals nome. Exceptions
        /// from a parameter are swallowed and the search continues. It returns false when nothing
        /// was set, so a view lacking the parameter keeps no title and the caller is not stopped.
        /// </summary>
        public static bool SetarParamTexto(View v, string nome, string valor)
        {
            foreach (Parameter p in v.Parameters)
            {
                try
                {
                    if (p.Definition.Name == nome && !p.IsReadOnly && p.StorageType == StorageType.String)
                    { p.Set(valor); return true; }
                }
                catch { }
            }
            return false;
        }

        public static ViewPlan CriarPlanta(Document doc, string nome, BoundingBoxXYZ bb,
            int escala, ElementId templateId, ElementId nivelId)
        {
            var vft = GetVft(doc, ViewFamily.FloorPlan);
            var pv = ViewPlan.Create(doc, vft.Id, nivelId);
            // Revit rejects a view name already in use, so a duplicate nome throws here before the
            // crop or template is applied.
            pv.Name = nome;
            pv.CropBoxActive = true;
            pv.CropBoxVisible = true;
            pv.CropBox = bb;
            pv.Scale = escala;
            // A template that cannot be applied is ignored, and the plan keeps the crop and scale
            // set above.
            if (templateId != ElementId.InvalidElementId)
            {
                try { pv.ViewTemplateId = templateId; } catch { }
            }
            pv.Scale = escala; // re-seta após template
            pv.CropBoxVisible = false;
            SetarParamTexto(pv, "Título da página", "Det. - " + TituloSemPrefixo(nome));
            return pv;
        }

        public static View CriarDependente(Document doc, ViewPlan mae, string nome,
            BoundingBoxXYZ bb, int escala)
        {
            // Duplicates mae as a dependent view and narrows its crop to bb. A rejected scale
            // change is ignored, and the view keeps whatever scale it already has.
            var view = doc.GetElement(mae.Duplicate(ViewDuplicateOption.AsDependent)) as View;
            view.Name = nome;
            view.CropBox = bb;
            view.CropBoxActive = true;
            view.CropBoxVisible = false;
            try { view.Scale = escala; } catch { }
            SetarParamTexto(view, "Título da página", "Det. - " + TituloSemPrefixo(nome));
            return view;
        }

        public static ViewSection CriarCorte(Document doc, string nome, BoundingBoxXYZ bb,
            int escala, ElementId templateId, string direcao)
        {
            var vft = GetVft(doc, ViewFamily.Section);
            // The centre of bb anchors the section line and its vertical middle.
            double cx = (bb.Min.X + bb.Max.X) / 2, cy = (bb.Min.Y + bb.Max.Y) / 2;
            double cz = (bb.Min.Z + bb.Max.Z) / 2;

            XYZ viewRight, viewUp, viewDir; double hW, hD; XYZ origin;

            // For N or S the section line lies on the Y max or Y min edge. For example, with
            // direction N and a box from Y 0 to 10 ft, the origin is at Y 10, hD is 5, and the
            // view covers Y from 5 to about 11.64 ft.
            if (direcao == "N" || direcao == "S")
            {
                // viewRight is chosen so the transform stays right-handed: for N, (1,0,0) ×
                // (0,0,1) = (0,-1,0), which equals the BasisZ set below.
                viewRight = direcao == "N" ? new XYZ(1, 0, 0) : new XYZ(-1, 0, 0); viewUp = new XYZ(0, 0, 1);
                viewDir = direcao == "N" ? new XYZ(0, 1, 0) : new XYZ(0, -1, 0);
                double lineY = direcao == "N" ? bb.Max.Y : bb.Min.Y;
                origin = new XYZ(cx, lineY, cz);
                hW = (bb.Max.X - bb.Min.X) / 2; hD = (bb.Max.Y - bb.Min.Y) / 2;
            }
            else
            {
                viewRight = direcao == "L" ? new XYZ(0, -1, 0) : new XYZ(0, 1, 0); viewUp = new XYZ(0, 0, 1);
                viewDir = direcao == "L" ? new XYZ(1, 0, 0) : new XYZ(-1, 0, 0);
                origin = new XYZ(direcao == "L" ? bb.Max.X : bb.Min.X, cy, cz);
                // Width and depth swap because an L or O section looks along X, so the box's Y
                // extent becomes the view width.
                hW = (bb.Max.Y - bb.Min.Y) / 2; hD = (bb.Max.X - bb.Min.X) / 2;
            }
            // The local box is centred on cz, so the section covers the full height of bb.
            double hH = (bb.Max.Z - bb.Min.Z) / 2;

            // O Revit olha para -BasisZ: a vista olha para viewDir, da metade da caixa até 0,5 m além da borda.
            var t = Transform.Identity;
            t.BasisX = viewRight; t.BasisY = viewUp; t.BasisZ = viewDir.Negate(); t.Origin = origin;

            var box = new BoundingBoxXYZ
            {
                Transform = t,
                Min = new XYZ(-hW, -hH, -M2Ft(0.5)),
                Max = new XYZ(hW, hH, hD)
            };

            var view = ViewSection.CreateSection(doc, vft.Id, box);
            view.Name = nome; view.Scale = escala;
            view.CropBoxActive = true; view.CropBoxVisible = false;
            if (templateId != ElementId.InvalidElementId)
                try { view.ViewTemplateId = templateId; } catch { }
            view.Scale = escala; // re-seta após template
            view.CropBoxVisible = false;
            SetarParamTexto(view, "Título da página", "Det. Corte - " + TituloSemPrefixo(nome));
            return view;
        }

        // Retorna (view3D, ids dos Section Boxes criados)
        public static (View3D view, List<ElementId> sectionBoxIds) Criar3D(
            Document doc, string nome, BoundingBoxXYZ bb, int escala, ElementId templateId,
            Dictionary<string, int> contagem)
        {
            var vft = GetVft(doc, ViewFamily.ThreeDimensional);

            // Picks the side with the most counted elements; the 3D view is aimed at that wall
            // from the opposite side.
            string lado = contagem.OrderByDescending(kv => kv.Value).First().Key;
            var opostoOf = new Dictionary<string, string>
                { {"N","S"}, {"S","N"}, {"L","O"}, {"O","L"} };
            var perpOf = new Dictionary<string, string>
                { {"N","L"}, {"S","O"}, {"L","N"}, {"O","S"} };
            var dirMap = new Dictionary<string, XYZ>
                { {"N",new XYZ(0,-1,0)}, {"S",new XYZ(0,1,0)},
                  {"L",new XYZ(-1,0,0)}, {"O",new XYZ(1,0,0)} };

            string oposto = opostoOf[lado];
            string perpOpp = perpOf[oposto];
            // For lado N, oposto is S and perpOpp is O, so parede = (1,1,-1)/√3. The view
            // therefore looks north-east and downward, with the eye at -parede.
            var parede = new XYZ(dirMap[oposto].X + dirMap[perpOpp].X,
                                 dirMap[oposto].Y + dirMap[perpOpp].Y, -1).Normalize();
            var up = new XYZ(0, 0, 1);
            // Removes from world Z its component along parede, leaving an up vector perpendicular
            // to the forward direction. For N this gives (1,1,2) normalized.
            var viewDir = (up - parede.Multiply(up.DotProduct(parede))).Normalize();
            var orient = new ViewOrientation3D(parede.Negate(), viewDir, parede);

            // IDs de Section Boxes que já existem
            var idAntes = new HashSet<long>(
                new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_SectionBox)
                .ToElements().Select(e => ElementIdCompat.ValorId(e.Id)));

            var v3d = View3D.CreateIsometric(doc, vft.Id);
            v3d.Name = nome; v3d.Scale = escala;
            v3d.IsSectionBoxActive = true;
            v3d.SetSectionBox(bb);

            // Orientação primeiro (ANTES do template)
            try
            {
                // If orientation or locking throws, the failure is ignored and the view keeps the
                // default isometric orientation, unlocked.
                v3d.SetOrientation(orient);
                v3d.SaveOrientationAndLock();
            }
            catch { }

            if (templateId != ElementId.InvalidElementId)
                try { v3d.ViewTemplateId = templateId; } catch { }

            // IMPORTANTE: Section Box DEVE ser aplicada DEPOIS do template
            v3d.IsSectionBoxActive = true;
            v3d.SetSectionBox(bb);

            v3d.Scale = escala; // re-seta após template
            SetarParamTexto(v3d, "Título da página", "Det. 3D - " + TituloSemPrefixo(nome));

            // Section Boxes criados = não existiam antes
            var novos = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_SectionBox)
                .ToElements().Select(e => e.Id)
                .Where(id => !idAntes.Contains(ElementIdCompat.ValorId(id)))
                .ToList();

            // The new section-box ids are returned alongside the view, so the caller can act on
            // exactly the boxes this call created.
            return (v3d, novos);
        }
    }
}
