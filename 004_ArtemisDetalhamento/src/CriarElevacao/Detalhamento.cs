using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Text.RegularExpressions;
using Artemis.FrontEnd.Shared;

namespace CriarElevacao
{
    /*
     * Cria uma vista de elevacao do pacote de detalhamento usando a API do Revit.
     *
     * A criacao usa a classe ElevationMarker: o marcador eh posicionado na Origem e a
     * elevacao eh criada no indice do marcador correspondente a direcao desejada.
     */

    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        public string NomeVista { get; set; }
        public string NomeTemplate { get; set; }

        public int Escala { get; set; }

        // Origem do marcador e Direcao usada para escolher o indice da elevacao
        public XYZ Origem   { get; set; }
        public XYZ Direcao  { get; set; }
        // DirecaoCardinal: "N","S","L","O" — especifica o indice do marcador.
        // Se definido, substitui o calculo pela Direcao.
        public string DirecaoCardinal { get; set; }
        public ElementId ViewIdPlanta { get; set; }

        // Indices dos marcadores 0-based: N=0, O=1, S=2, L=3
        private static readonly Dictionary<string, int> INDICE_CARDINAL = new(StringComparer.OrdinalIgnoreCase)
        {
            { "N", 0 }, { "O", 1 }, { "S", 2 }, { "L", 3 }
        };
        public Result Execute( ExternalCommandData data, ref string message, ElementSet elements)
        {
            var doc = data.Application.ActiveUIDocument.Document;

            // If ViewIdPlanta is unset, the active view is used. CreateElevation needs a plan
            // view, so running from another view type fails inside the transaction and is rolled
            // back.
            if (ViewIdPlanta == null || ViewIdPlanta == ElementId.InvalidElementId)
            {
                ViewIdPlanta = doc.ActiveView.Id;
            }

            using (Transaction tx = new Transaction(doc, "ArtemisX - Criar Elevacao"))
            {
                tx.Start();
                try
                {
                    var vista = CriarElevacao(doc);
                    tx.Commit();
                    TaskDialog.Show("ArtemisX", "Elevacao criada: " + vista.Name);
                }
                catch (Exception ex)
                {
                    // The rollback also removes the ElevationMarker already created, so a failed
                    // run leaves no marker behind.
                    tx.RollBack();
                    message = ex.Message;
                    TaskDialog.Show("Erro", ex.Message);
                    return Result.Failed;
                }
            }
            return Result.Succeeded;
        }

        public ViewSection CriarElevacao(Document doc)
        {
            // Takes the first elevation type the collector returns. With several types in the
            // document, the one used depends on collector order.
            var viewFamilyType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.Elevation);

            if (viewFamilyType == null)
                throw new InvalidOperationException("Nao foi encontrado ViewFamilyType para Elevation.");

            if (Origem == null)
                throw new InvalidOperationException("Origem do marcador de elevacao nao definida.");

            // Checked again because CriarElevacao is public and can be called without going
            // through Execute.
            if (ViewIdPlanta == null || ViewIdPlanta == ElementId.InvalidElementId)
                throw new InvalidOperationException("ViewIdPlanta nao definida. Execute em uma Vista de Planta Baixa.");

            // Usa escala passada pelo app, ou fallback para config

            var escalaUsada = (Escala > 0) ? Escala : ArtemisConfig.EscalaElevacao;

            // Cria o ElevationMarker na origem
            ElevationMarker marker = ElevationMarker.CreateElevationMarker(doc, viewFamilyType.Id, Origem, escalaUsada);

            // Determina o indice do marcador (0=N, 1=O, 2=S, 3=L) e cria a elevacao
            int indice = _ObterIndice();
            ViewSection elevacao = marker.CreateElevation(doc, ViewIdPlanta, indice);

            // Nome unico para nao conflitar com nomes existentes
            elevacao.Name = _GerarNomeUnico(doc, NomeVista);

            // Aplica template ANTES de escala/crop
            if (!string.IsNullOrEmpty(NomeTemplate))
            {
                // Any failure in the template lookup is swallowed and the elevation is kept
                // without a template. The match is exact and case-sensitive. A view that throws on
                // access is skipped.
                try
                {
                    var template = new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .FirstOrDefault(v => {
                            try { return v.IsTemplate && v.Name == NomeTemplate; }
                            catch { return false; }
                        });
                    if (template != null)
                    {
                        elevacao.ViewTemplateId = template.Id;
                    }
                }
                catch { }
            }

            // Escala e crop APOS o template
            elevacao.Scale = escalaUsada;
            elevacao.CropBoxActive = true;
            elevacao.CropBoxVisible = false;

            // Fixa titulo a partir do Nome da Vista
            string titulo = ArtemisConfig.PrefixDetalhe + _TituloSemPrefixo(elevacao.Name);
            // The result is ignored. If no writable text parameter with that name exists, the
            // title is silently left as it was.
            _SetarParamTexto(elevacao, ArtemisConfig.ParamTitulo, titulo);

            return elevacao;
        }

        // ==================================================================
        //  H E L P E R S
        // ==================================================================

        /// <summary>
        /// Retorna o indice do marcador de elevacao (0-based).
        /// Usa DirecaoCardinal se definida; senao, o eixo dominante da Direcao:
        ///   Y dominante: Y+ = 0, Y- = 2
        ///   X dominante: X+ = 3, X- = 1
        /// </summary>
        private int _ObterIndice()
        {
            // The lookup ignores case. A value not in the table, such as "E", falls through to
            // Direcao instead of failing.
            if (!string.IsNullOrEmpty(DirecaoCardinal) && INDICE_CARDINAL.TryGetValue(DirecaoCardinal, out int idxCard))
                return idxCard;

            if (Direcao != null)
            {
                // Eixo dominante = maior valor absoluto entre X e Y
                double absX = Math.Abs(Direcao.X);
                double absY = Math.Abs(Direcao.Y);

                // Ties go to the Y axis and Z is ignored. For example, (0.7, -0.7, 0) gives 2 and
                // (1, 0.5, 0) gives 3.
                if (absY >= absX)
                    return Direcao.Y >= 0 ? 0 : 2;
                else
                    return Direcao.X >= 0 ? 3 : 1;
            }
            // With neither DirecaoCardinal nor a usable Direcao, the north index 0 is used.
            return 0;
        }

        private string _GerarNomeUnico(Document doc, string nomeBase)
        {
            if (string.IsNullOrEmpty(nomeBase)) nomeBase = "Elevacao ArtemisX";
            string nome = nomeBase;
            int sufixo = 1;
            var nomesExistentes = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Select(v => v.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Names are compared ignoring case across every view, templates included. The first
            // free suffix is 2: "Nome", then "Nome (2)", then "Nome (3)".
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
                // Only a leading part made of digits, dashes, dots, commas and spaces counts as a
                // prefix. The remaining parts are rejoined, so "01 - A - B" gives "A - B".
                var parteAntes = n.Split(new[] { " - " }, StringSplitOptions.None);
                if (System.Text.RegularExpressions.Regex.IsMatch(parteAntes[0].Trim(), @"^[\-\d\.,\s]+$"))
                    return string.Join(" - ", parteAntes.Skip(1)).Trim();
            }
            // This fallback needs a dot after the digits: "01.Planta" becomes "Planta", while "01
            // Planta" is left unchanged.
            return System.Text.RegularExpressions.Regex.Replace(n, @"^[\-\d]+\.\s*", "").Trim();
        }


        private bool _SetarParamTexto(View v, string nomParam, string valor)
        {
            foreach (Parameter q in v.Parameters)
            {
                try
                {
                    // The first matching parameter wins. The name comparison is case-sensitive,
                    // and a parameter that throws is skipped.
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
