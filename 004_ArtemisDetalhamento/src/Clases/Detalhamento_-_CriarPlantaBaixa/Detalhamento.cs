/*
 * Creates a floor plan view for a level inside one manual transaction. When no level is supplied,
 * it takes the generating level of the active plan view, or cancels. CriarPlanta then creates the
 * plan, gives it a unique name, and applies an optional template by name. It also sets the scale,
 * applies an optional hidden crop box, and writes a title text parameter from the name without its
 * numbering prefix.
 */
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Linq;

namespace CriarPlantaBaixa
{
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        public string NomeVista { get; set; }
        public string NomeTemplate { get; set; }
        /// <summary>
        /// Zero or negative falls back to ArtemisConfig.EscalaAreas.
        /// </summary>
        public int Escala { get; set; }
        public ElementId NivelId { get; set; }
        /// <summary>
        /// When null, the new plan keeps its default crop settings.
        /// </summary>
        public BoundingBoxXYZ CropBox { get; set; }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Document doc = data.Application.ActiveUIDocument.Document;

            // This check runs before any transaction starts, so cancelling leaves the model
            // untouched; a level found here is stored in NivelId and kept for later runs of the
            // same instance.
            if (NivelId == null || NivelId == ElementId.InvalidElementId)
            {
                ViewPlan plan = doc.ActiveView as ViewPlan;
                if (plan != null && plan.GenLevel != null)
                    NivelId = plan.GenLevel.Id;
                else
                {
                    TaskDialog.Show("ArtemisX", "Execute em uma Vista de Planta Baixa para definir o nivel.");
                    return Result.Cancelled;
                }
            }

            // Any exception rolls the whole transaction back and its text becomes the failure
            // message.
            using (Transaction trans = new Transaction(doc, "ArtemisX - Criar Planta Baixa"))
            {
                trans.Start();
                try
                {
                    ViewPlan planta = CriarPlanta(doc);
                    trans.Commit();
                    TaskDialog.Show("ArtemisX", "Planta criada: " + planta.Name);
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
        /// Needs an open transaction and a valid NivelId; it throws InvalidOperationException when
        /// the document has no floor plan view type.
        /// </summary>
        public ViewPlan CriarPlanta(Document doc)
        {
            // Encontrar o tipo de familia de vista FloorPlan
            ViewFamilyType vft = (from x in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                                   where x.ViewFamily == ViewFamily.FloorPlan
                                   select x).FirstOrDefault();
            if (vft == null)
            {
                throw new InvalidOperationException("Nao foi encontrado ViewFamilyType para FloorPlan.");
            }

            ViewPlan planta = ViewPlan.Create(doc, vft.Id, NivelId);
            planta.Name = _GerarNomeUnico(doc, NomeVista);

            // Aplicar template se especificado
            if (!string.IsNullOrEmpty(NomeTemplate))
            {
                // A missing or unreadable template is silently ignored.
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
                        planta.ViewTemplateId = template.Id;
                    }
                }
                catch { }
            }

            planta.Scale = Escala > 0 ? Escala : ArtemisConfig.EscalaAreas;

            // The crop box is only applied, activated and hidden when one was supplied.
            if (CropBox != null)
            {
                planta.CropBoxActive = true;
                planta.CropBox = CropBox;
                planta.CropBoxVisible = false;
            }

            // Uses the detail prefix rather than a section prefix; a missing title parameter is
            // ignored.
            string titulo = ArtemisConfig.PrefixDetalhe + _TituloSemPrefixo(planta.Name);
            _SetarParamTexto(planta, ArtemisConfig.ParamTitulo, titulo);

            return planta;
        }

        /// <summary>
        /// The first clash with any existing view name, ignoring case, yields "Base (2)", then
        /// "(3)"; null or empty falls back to "Vista ArtemisX".
        /// </summary>
        private string _GerarNomeUnico(Document doc, string nomeBase)
        {
            if (string.IsNullOrEmpty(nomeBase)) nomeBase = "Vista ArtemisX";
            string nome = nomeBase;
            int sufixo = 1;
            var nomes = new FilteredElementCollector(doc).OfClass(typeof(View))
                            .Cast<View>().Select(v => v.Name)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
            while (nomes.Contains(nome)) { sufixo++; nome = $"{nomeBase} ({sufixo})"; }
            return nome;
        }

        /// <summary>
        /// Drops a numeric part before " - ", as in "01 - Planta" → "Planta", or else a leading
        /// "3." style number.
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
        /// Returns true after setting the first writable string parameter with that name;
        /// exceptions are swallowed per parameter.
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
