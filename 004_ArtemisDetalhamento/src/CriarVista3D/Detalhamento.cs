using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;

namespace CriarVista3D
{
    /// <summary>
    /// External command that creates an isometric 3D view, optionally with a section box, a locked
    /// orientation, a template and a title parameter.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        public string NomeVista { get; set; }
        public string NomeTemplate { get; set; }
        public int Escala { get; set; }

        // Se setados, SectionBox e orientação são aplicados na criação da vista.
        public BoundingBoxXYZ SectionBox { get; set; }
        public ViewOrientation3D Orientacao { get; set; }
        // Contagem de lados (chave = cardinal, valor = nº de lados naquele lado)
        // Usada para calcular a orientação quando Orientacao não foi definida.
        public Dictionary<string,int> ContagemLados { get; set; }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Document doc = data.Application.ActiveUIDocument.Document;
            using (Transaction tx = new Transaction(doc, "ArtemisX - Criar Vista 3D"))
            {
                tx.Start();
                try
                {
                    // elemsNovos holds the section box elements that appeared while Criar3D ran.
                    // They are hidden in the new view only.
                    var (vista, elemsNovos) = Criar3D(doc);
                    tx.Commit();

                    // O ocultamento vai em uma transação separada logo após o commit.
                    // Se o ocultar falhar, a vista continua criada.
                    if (elemsNovos.Any())
                    {
                        using (Transaction txIso = new Transaction(doc, "Ocultar Section Box"))
                        {
                            txIso.Start();
                            try {
                                vista.HideElements(new System.Collections.Generic.List<ElementId>(elemsNovos));
                                txIso.Commit();
                            } catch { txIso.RollBack(); }
                        }
                    }

                    TaskDialog.Show("ArtemisX", "Vista 3D criada: " + vista.Name);
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    message = ex.Message;
                    TaskDialog.Show("Erro", ex.Message);
                    return Result.Failed;
                }
            }
            return Result.Succeeded;
        }

        // Cria a vista 3D, títulos e templates.
        // Section Box/Orientação são aplicadas direto aqui se setadas antes de chamar.
        // Retorna (vista, elementos_novos_que_devem_ser_ocultados).
        public (View3D, System.Collections.Generic.List<ElementId>) Criar3D(Document doc)
        {
            var viewFamilyType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);

            if (viewFamilyType == null)
                throw new InvalidOperationException("Nao foi encontrado ViewFamilyType para ThreeDimensional.");

            // IDs ANTES de criar a vista 3D — pra detectar só os novos depois.
            var idAntes = new System.Collections.Generic.HashSet<long>(
                new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_SectionBox)
                    .ToElements()
                    .Select(e => Autodesk.Revit.DB.ElementIdCompat.ValorId(e.Id)));

            // Cria vista isométrica padrão
            View3D view = View3D.CreateIsometric(doc, viewFamilyType.Id);

            view.Name = _GerarNomeUnico(doc, NomeVista);

            // Aplica Section Box ANTES do template
            if (SectionBox != null)
            {
                // The box is set both before and after the template. The second call keeps the
                // caller's box even if applying the template changed it.
                view.IsSectionBoxActive = true;
                view.SetSectionBox(SectionBox);
            }

            // Orientação direto na criação — SetOrientation + SaveOrientationAndLock
            if (Orientacao != null)
            {
                // Orientacao takes precedence over ContagemLados. An invalid orientation is
                // swallowed, and the view keeps its default isometric orientation, unlocked.
                try
                {
                    view.SetOrientation(Orientacao);
                    view.SaveOrientationAndLock();
                }
                catch { /* orientação inválida — segue mesmo assim */ }
            }
            // Se Orientacao não veio pronta, mas ContagemLados veio, calcula a orientação
            else if (ContagemLados != null && ContagemLados.Any())
            {
                try
                {
                    // If the top-count key is not exactly "N", "S", "L" or "O" (case-sensitive),
                    // the calculation throws. The error is swallowed and the orientation stays at
                    // the default.
                    var orientCalc = _CalcularOrientacao(ContagemLados);
                    view.SetOrientation(orientCalc);
                    view.SaveOrientationAndLock();
                }
                catch { /* fallback silencioso — vista continua funcional */ }
            }

            // Aplica template
            var nomeTemplate = string.IsNullOrEmpty(NomeTemplate) ? null : NomeTemplate;
            if (!string.IsNullOrEmpty(nomeTemplate))
            {
                try
                {
                    // Busca robusta: ignora vistas cujo acesso falha
                    var template = new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .FirstOrDefault(v => {
                            try { return v.IsTemplate && v.Name == nomeTemplate; }
                            catch { return false; }
                        });
                    if (template != null)
                        view.ViewTemplateId = template.Id;
                }
                catch { /* erro de acesso — segue sem template */ }
            }

            // Re-aplica Section Box APÓS o template
            if (SectionBox != null)
            {
                view.IsSectionBoxActive = true;
                view.SetSectionBox(SectionBox);
            }

            // Escala (após template para não ser sobrescrita)
            view.Scale = (Escala > 0) ? Escala : ArtemisConfig.Escala3D;

            // Fixa título com prefixo
            string titulo = ArtemisConfig.Prefix3D + _TituloSemPrefixo(view.Name);
            // The result is ignored. Without a writable text parameter of that name, the title is
            // silently not set.
            _SetarParamTexto(view, ArtemisConfig.ParamTitulo, titulo);

            // Retorna elementos de Section Box que apareceram no documento para
            // ocultar na transação separada seguinte.
            var idDps    = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_SectionBox)
                .ToElements().Select(e => e.Id).ToList();
            // Compares by numeric id value, since the snapshot stores longs. Every section box
            // created since the snapshot counts as new.
            var novos    = idDps.Where(id => !idAntes.Contains(Autodesk.Revit.DB.ElementIdCompat.ValorId(id))).ToList();

            return (view, novos);
        }

        /// <summary>
        /// Looks from the corner opposite the side with the highest count, tilted downward.
        /// Example: {N:3, L:1} gives alvo N, canto S and lateral O, so v1=(0,1,0), v2=(1,0,0) and
        /// viewDir is about (0.577, 0.577, -0.577).
        /// </summary>
        private ViewOrientation3D _CalcularOrientacao(Dictionary<string, int> contagem)
        {
            // Cardinal oposto ao lado com mais lados
            var iso = new Dictionary<string, string> {
                { "N", "S" }, { "S", "N" }, { "L", "O" }, { "O", "L" }
            };
            // Cardinal vizinho usado para formar o canto
            var vizinho = new Dictionary<string, string> {
                { "N", "L" }, { "S", "O" }, { "L", "N" }, { "O", "S" }
            };
            // Vetor horizontal de cada cardinal
            var vetores = new Dictionary<string, XYZ> {
                { "N", new XYZ(0, -1, 0) }, { "S", new XYZ(0, 1, 0) },
                { "L", new XYZ(-1, 0, 0) }, { "O", new XYZ(1, 0, 0) }
            };
            // Pega o lado com mais lados
            string cardinalAlvo = contagem.OrderByDescending(kv => kv.Value).First().Key;
            // On tied counts, the first tied key in enumeration order wins, because
            // OrderByDescending is stable. An empty dictionary would throw at First, and the
            // caller checks Any before calling.
            string canto = iso[cardinalAlvo];
            string lateral = vizinho[canto];
            XYZ v1 = vetores[canto];
            XYZ v2 = vetores[lateral];

            // v1 and v2 are always perpendicular unit vectors, so the horizontal part has length
            // √2. The view is never vertical and looks down at about 35 degrees.
            var viewDir = new XYZ(v1.X + v2.X, v1.Y + v2.Y, -1).Normalize();
            // up: ortogonal à viewDir, apontando mais para Z positivo
            var refUp = new XYZ(0, 0, 1);
            // Removes the viewDir component from +Z. In the example, up comes out at about (0.408,
            // 0.408, 0.816).
            var up = (refUp - viewDir.Multiply(refUp.DotProduct(viewDir))).Normalize();

            // The eye sits at -viewDir, one unit from the origin, looking along viewDir.
            return new ViewOrientation3D(viewDir.Negate(), up, viewDir);
        }

        // ==================================================================
        //  H E L P E R S
        // ==================================================================

        private string _GerarNomeUnico(Document doc, string nomeBase)
        {
            if (string.IsNullOrEmpty(nomeBase)) nomeBase = "3D ArtemisX";
            string nome = nomeBase;
            int sufixo = 1;
            var nomesExistentes = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Select(v => v.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Names are compared ignoring case over all views, templates included. The first free
            // suffix is 2, giving "3D ArtemisX (2)".
            while (nomesExistentes.Contains(nome))
            {
                sufixo++;
                nome = nomeBase + " (" + sufixo + ")";
            }
            return nome;
        }

        /// <summary>Remove o prefixo numerico de um nome.
        /// Ex: "01.Planta" → "Planta"; "-001. 3D" → "3D"</summary>
        private string _TituloSemPrefixo(string nome)
        {
            string n = (nome ?? "").Trim();
            // Padrao: "-001 - Sem título" → remove prefixo "-001 - "
            if (n.Contains(" - "))
            {
                var parteAntes = n.Split(new[] { " - " }, StringSplitOptions.None);
                // A leading part of digits, dashes, dots, commas and spaces is dropped and the
                // rest rejoined: "01 - A - B" gives "A - B". Otherwise only a prefix ending in a
                // dot is removed.
                if (System.Text.RegularExpressions.Regex.IsMatch(parteAntes[0].Trim(), @"^[\-\d\.,\s]+$"))
                    return string.Join(" - ", parteAntes.Skip(1)).Trim();
            }
            return System.Text.RegularExpressions.Regex.Replace(n, @"^[\-\d]+\.\s*", "").Trim();
        }


        private bool _SetarParamTexto(View v, string nomParam, string valor)
        {
            foreach (Parameter q in v.Parameters)
            {
                try
                {
                    // The first match wins. The name comparison is case-sensitive, and a parameter
                    // that throws is skipped.
                    if (q.Definition.Name == nomParam && !q.IsReadOnly && q.StorageType == StorageType.String)
                    {
                        q.Set(valor);
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }
    }
}
