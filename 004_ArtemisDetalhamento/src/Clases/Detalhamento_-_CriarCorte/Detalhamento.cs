/*
 * Creates a Revit section view inside one manual transaction. It places the view either from an
 * origin and facing vector, or from a reference bounding box and a cardinal letter; the box and
 * letter win when both are set. Callers fill the public properties first, then call Execute or
 * CriarCorte. After ViewSection.CreateSection the view gets a unique name, an optional template
 * looked up by name, a scale, and an active hidden crop box. It also gets a title text parameter
 * built from the name with any leading numbering removed.
 */
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Linq;

namespace CriarCorte
{
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        public string NomeVista { get; set; }
        public string NomeTemplate { get; set; }
        /// <summary>
        /// Zero or negative falls back to ArtemisConfig.EscalaCorte.
        /// </summary>
        public int Escala { get; set; }
        public XYZ Origem { get; set; }
        public XYZ Direcao { get; set; }
        /// <summary>
        /// Largura, Altura and Profundidade are in meters and converted to internal units; zero or
        /// negative values use 3, 3 and 1 m.
        /// </summary>
        public double Largura { get; set; }
        public double Altura { get; set; }
        public double Profundidade { get; set; }
        public string DirecaoCardinal { get; set; }
        /// <summary>
        /// Only Min and Max are read, as coordinates in internal units; this box's own Transform is
        /// not applied.
        /// </summary>
        public BoundingBoxXYZ BBReferencia { get; set; }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Document doc = data.Application.ActiveUIDocument.Document;
            // Any exception rolls the whole transaction back, so no partly built view remains, and
            // its text becomes the command's failure message.
            using (Transaction trans = new Transaction(doc, "ArtemisX - Criar Corte"))
            {
                trans.Start();
                try
                {
                    ViewSection corte = CriarCorte(doc);
                    trans.Commit();
                    TaskDialog.Show("ArtemisX", "Corte criado: " + corte.Name);
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    message = ex.Message;
                    TaskDialog.Show("Erro", ex.Message);
                    return Result.Failed;
                }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Throws InvalidOperationException when no section view type exists or neither placement
        /// input is complete; it creates and edits elements, so a transaction must already be open.
        /// </summary>
        public ViewSection CriarCorte(Document doc)
        {
            // ViewFamilyType para Section
            ViewFamilyType vft = (from x in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                                  where x.ViewFamily == ViewFamily.Section
                                  select x).FirstOrDefault();
            if (vft == null)
            {
                throw new InvalidOperationException("Nao foi encontrado ViewFamilyType para Section.");
            }

            // Calcular BoundingBox
            BoundingBoxXYZ bb;
            if (BBReferencia != null && !string.IsNullOrEmpty(DirecaoCardinal))
            {
                bb = _ConstruirPorBBCardinal(BBReferencia, DirecaoCardinal);
            }
            else if (Origem != null && Direcao != null)
            {
                bb = _ConstruirPorVetor(Origem, Direcao);
            }
            else
            {
                throw new InvalidOperationException("Fornecer (Origem + Direcao) ou (BBReferencia + DirecaoCardinal).");
            }

            ViewSection section = ViewSection.CreateSection(doc, vft.Id, bb);
            section.Name = _GerarNomeUnico(doc, NomeVista);

            // Aplicar template
            if (!string.IsNullOrEmpty(NomeTemplate))
            {
                // A missing or unreadable template is silently ignored and does not abort
                // creation.
                try
                {
                    View template = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                                     .FirstOrDefault(v =>
                                     {
                                         try { return v.IsTemplate && v.Name == NomeTemplate; }
                                         catch { return false; }
                                     });
                    if (template != null)
                    {
                        section.ViewTemplateId = template.Id;
                    }
                }
                catch { }
            }

            section.Scale = Escala > 0 ? Escala : ArtemisConfig.EscalaCorte;
            section.CropBoxActive = true;
            section.CropBoxVisible = false;

            // Built from the final unique name, so a suffix like "(2)" stays; the return value is
            // ignored, so a missing title parameter leaves the title unset without error.
            string titulo = ArtemisConfig.PrefixCorte + _TituloSemPrefixo(section.Name);
            _SetarParamTexto(section, ArtemisConfig.ParamTitulo, titulo);

            return section;
        }

        /// <summary>
        /// Centers the box on origem: local X is horizontal across the cut, local Y is world up and
        /// local Z opposes direcao, so the view looks along direcao. Example: Largura 4 m gives
        /// about 13.12 ft, so X spans about -6.56 to 6.56 ft. Z runs from -depth to 0, so the depth
        /// lies ahead of the origin along direcao.
        /// </summary>
        private BoundingBoxXYZ _ConstruirPorVetor(XYZ origem, XYZ direcao)
        {
            // Direcao = vetor normal ao plano de corte (aponta para onde o corte olha)
            XYZ dirN = direcao.Normalize();

            // Transform: Z = -normal (o Revit olha para -BasisZ), X = perpendicular horizontal, Y = Z
            Transform t = Transform.Identity;
            t.Origin = origem;
            t.BasisX = dirN.CrossProduct(XYZ.BasisZ).Normalize();
            t.BasisY = XYZ.BasisZ;
            t.BasisZ = dirN.Negate();

            double halfW = _M2Ft(Largura > 0 ? Largura : 3.0);
            double halfH = _M2Ft(Altura > 0 ? Altura : 3.0);
            double depth = _M2Ft(Profundidade > 0 ? Profundidade : 1.0);

            return new BoundingBoxXYZ
            {
                Transform = t,
                Min = new XYZ(-halfW / 2, -halfH / 2, -depth),
                Max = new XYZ(halfW / 2, halfH / 2, 0),
            };
        }

        /// <summary>
        /// Puts the cut plane on one face of the reference box and looks inward. Example for "N"
        /// with X 0..10 and Y 0..20 ft: the origin is (5, 20, cz) and the view looks toward -Y. The
        /// width is ±5 ft, and the depth runs from 0.5 m outside the face to 10 ft inside.
        /// </summary>
        private BoundingBoxXYZ _ConstruirPorBBCardinal(BoundingBoxXYZ bb, string dir)
        {
            double cx = (bb.Min.X + bb.Max.X) / 2;
            double cy = (bb.Min.Y + bb.Max.Y) / 2;
            double cz = (bb.Min.Z + bb.Max.Z) / 2;

            XYZ xDir, yDir, zDir, sectionOrigin;
            double sectionWidth, sectionHeight;

            if (dir == "N" || dir == "S")
            {
                xDir = dir == "N" ? new XYZ(1, 0, 0) : new XYZ(-1, 0, 0);
                yDir = new XYZ(0, 0, 1);
                zDir = dir == "N" ? new XYZ(0, 1, 0) : new XYZ(0, -1, 0);
                double edgeY = dir == "N" ? bb.Max.Y : bb.Min.Y;
                sectionOrigin = new XYZ(cx, edgeY, cz);
                sectionWidth = (bb.Max.X - bb.Min.X) / 2;
                // sectionHeight is half the extent along the viewing axis and becomes the far-clip
                // depth, not a vertical size.
                sectionHeight = (bb.Max.Y - bb.Min.Y) / 2;
            }
            else
            {
                // Any value other than N or S lands here: "L" cuts at maximum X looking toward -X,
                // every other value cuts at minimum X looking toward +X.
                xDir = dir == "L" ? new XYZ(0, -1, 0) : new XYZ(0, 1, 0);
                yDir = new XYZ(0, 0, 1);
                zDir = dir == "L" ? new XYZ(1, 0, 0) : new XYZ(-1, 0, 0);
                double edgeX = dir == "L" ? bb.Max.X : bb.Min.X;
                sectionOrigin = new XYZ(edgeX, cy, cz);
                sectionWidth = (bb.Max.Y - bb.Min.Y) / 2;
                sectionHeight = (bb.Max.X - bb.Min.X) / 2;
            }

            double halfZ = (bb.Max.Z - bb.Min.Z) / 2;

            Transform t = Transform.Identity;
            t.BasisX = xDir;
            t.BasisY = yDir;
            t.BasisZ = zDir.Negate();
            t.Origin = sectionOrigin;

            return new BoundingBoxXYZ
            {
                Transform = t,
                Min = new XYZ(-sectionWidth, -halfZ, -_M2Ft(0.5)),
                Max = new XYZ(sectionWidth, halfZ, sectionHeight),
            };
        }

        private double _M2Ft(double metros)
        {
            return UnitUtils.ConvertToInternalUnits(metros, UnitTypeId.Meters);
        }

        /// <summary>
        /// Compares against all view names, templates included, ignoring case. The first clash
        /// yields "Base (2)", then "(3)" and so on, because sufixo is incremented before its first
        /// use.
        /// </summary>
        private string _GerarNomeUnico(Document doc, string nomeBase)
        {
            if (string.IsNullOrEmpty(nomeBase)) nomeBase = "Corte ArtemisX";
            string nome = nomeBase;
            int sufixo = 1;
            var nomes = new FilteredElementCollector(doc).OfClass(typeof(View))
                            .Cast<View>().Select(v => v.Name)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
            while (nomes.Contains(nome)) { sufixo++; nome = $"{nomeBase} ({sufixo})"; }
            return nome;
        }

        /// <summary>
        /// "01 - Corte A" becomes "Corte A" because the text before " - " holds only digits,
        /// dashes, dots, commas or spaces. Otherwise a leading run of digits or dashes ending in a
        /// dot is removed, so "3. Corte" becomes "Corte".
        /// </summary>
        private string _TituloSemPrefixo(string nome)
        {
            string nomeU = (nome ?? "").Trim();
            if (nomeU.Contains(" - "))
            {
                string[] parts = nomeU.Split(new[] { " - " }, StringSplitOptions.None);
                if (System.Text.RegularExpressions.Regex.IsMatch(parts[0].Trim(), @"^[\-\d\.,\s]+$"))
                    return string.Join(" - ", parts.Skip(1)).Trim();
            }
            return System.Text.RegularExpressions.Regex.Replace(nomeU, @"^[\-\d]+\.\s*", "").Trim();
        }

        /// <summary>
        /// Sets the first writable, string-typed parameter with that name and returns true;
        /// exceptions from any parameter are swallowed and the search continues.
        /// </summary>
        private bool _SetarParamTexto(View v, string nomParam, string valor)
        {
            foreach (Parameter p in v.Parameters)
            {
                try { if (p.Definition.Name == nomParam && !p.IsReadOnly && p.StorageType == StorageType.String) { p.Set(valor); return true; } }
                catch { }
            }
            return false;
        }
    }
}
