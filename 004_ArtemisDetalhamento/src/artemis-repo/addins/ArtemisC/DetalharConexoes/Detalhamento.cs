/*
 * Places tags on the pipe fittings and pipe accessories of the active Revit view. It reads
 * preferences, picks a tag family, gathers the elements that have no tag yet and thins them by a
 * density rule. Each tag head position is then worked out in a 2D (u, v) frame spanned by the
 * view's right and up directions. Placement runs as successive passes over one shared list of
 * ElementEntry objects and a mirrored tagsPosicionadas list: individual placement around each
 * fitting, group layouts, a column de-overlap, a cascade that pulls far tags closer, and a final
 * overlap resolution. Distances are held in model feet, converted from paper millimetres through
 * the view scale, and every pass has to keep each entry's UTag/VTag and its mirrored tuple in
 * step. Only after layout are the connections renumbered into a text parameter and the tags
 * created, each step in its own transaction.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;


namespace DetalharConexoes
{
    /// <summary>
    /// DetalharConexoes - Comando unico de tag de conexoes MEP.
    /// Posiciona tags "G-XX" (15 x 5 mm) ao redor de cada conexao e acessorio
    /// de tubulacao da vista ativa, com leader ligando a tag ao elemento.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class Detalhamento : IExternalCommand
    {
        // ========================== PARAMETROS ==========================
        //
        // Tag padrao: G-XX, 15 mm x 5 mm de papel.
        // Layout: 4 tentativas em TORNO do fitting (esq, dir, cima, baixo),
        // com offset generoso quando o fitting tem vizinhos proximos.

        const double OFFSET_LATERAL_MM = 10.0;   // offset das 4 tentativas
        /// <summary>
        /// Vertical pitch between stacked tags in the group layouts; with a 5 mm tag it leaves 12 −
        /// 5 = 7 mm of paper between tags, which becomes _espaco.
        /// </summary>
        const double V_STEP_MM = 12.0;    // altura vertical por fitting
        /// <summary>
        /// Slide per attempt in PosicionarIndividual; with MAX_TENTATIVAS = 50 the four options
        /// move up to 49 × 3 = 147 mm of paper away from their nominal spots before the radial
        /// rings are tried.
        /// </summary>
        const double PASSO_DESCIDA_MM = 3.0;     // passo para descer entre tentativas
        /// <summary>
        /// Number of sliding attempts PosicionarIndividual makes before it falls back to the radial
        /// rings.
        /// </summary>
        const int MAX_TENTATIVAS = 50;

        // Margem para contar conflito: tag pode encostar, mas nao encavalar
        const double MARGEM_CONFLITO_MM = 0.5;

        /// <summary>
        /// Primary category collected from the view; pipe accessories are added separately in
        /// ColetarElementos.
        /// </summary>
        static readonly BuiltInCategory CAT_ELEMENTO =BuiltInCategory.OST_PipeFitting;
        /// <summary>
        /// A tag family symbol is accepted only when its family category resolves to this category,
        /// both when loading and when resolving per-key override families.
        /// </summary>
        static readonly BuiltInCategory CAT_TAG = BuiltInCategory.OST_PipeFittingTags;

        // Dimensoes da tag em mm de papel. Usado para calcular meiaU/meiaV.
        const double TAG_LARG_MM = 15.0;
        /// <summary>
        /// Together with TAG_LARG_MM this fixes the rectangle used by every overlap test; at 1:50
        /// the 15 × 5 mm tag covers 750 × 250 mm of model space.
        /// </summary>
        const double TAG_ALTURA_MM = 5.0;

        // Tolerancia para considerar fittings "no mesmo grupo"
        const double TOL_GRUPO_MM = 500.0;

        // Radial: limite de aneis e espacamento entre eles.
        const int MAX_ANEIS_RADIAL = 6;
        /// <summary>
        /// Ring k of the radial search sits at offset + max(meiaU, meiaV) + k × 15 mm, so rings 1
        /// to 6 lie 32.5 to 107.5 mm of paper from the fitting.
        /// </summary>
        const double PASSO_ANEL_MM = 15.0;    // ~= 2 x meiaU, evita sobreposicao

        // TABELA_DISTANCIA: penalidade por distancia (mm de papel) entre o
        // candidato e o fitting.
        // Cada entrada (distancia, penalidade): se a distancia > dist, soma penalidade.
        static readonly (double dist, int score)[] TABELA_DISTANCIA = new (double dist, int score)[]
        {
            ( 5,    1),
            (10,    2),
            (15,    5),
            (20,   15),
            (30,   60),
            (50,  250),
            (70, 1000),
            (100, 5000),
            (150, 20000),
        };

        // Distancia em mm de papel acima da qual um fitting conta como "ruim".
        // Anel nominal do fitting = offset + meiaU = 17.5mm.
        const double DIST_RUIM_MM = 50.0;

        // Limite de iteracoes do deslocamento em cascata = ruins * fator.
        const int FATOR_MAX_ITERACOES = 2;

        // Penalidade de candidato fora da vista.
        const int PESO_FORA_VISTA = 50000;

        // Exibe os relatorios de deslocamento.
        const bool MOSTRAR_RELATORIO_BUMP = false;

        // ========================= VARIAVEIS DINAMICAS =================
        private Document _doc;
        /// <summary>
        /// View whose scale, directions and id drive every unit conversion, collector and tag
        /// creation; it is set once at the start of Execute.
        /// </summary>
        private View _vista;
        private int _escala;
        /// <summary>
        /// RightDirection and UpDirection of the view; the dot product of a model point with them
        /// gives its (u, v) position in the view plane.
        /// </summary>
        private XYZ _right, _up;
        private bool _exibirLog;

        // Tag symbol / preferencias
        private FamilySymbol _tagSymbol;
        /// <summary>
        /// Mode text that decides whether mapping keys are piping system type names ("sistema") or
        /// connected pipe type names ("familia"); _discMappings maps such a key to a tag symbol
        /// name.
        /// </summary>
        private string _cfgFamilia;
        private string _cfgModo;
        private Dictionary<string, string> _discMappings;
        // NomeSistema -> Prefixo Nomenclatura (chave = sistema conectado ao fitting)
        // Sem prefixo configurado, usa NOMENCLATURA_DEFAULT_CONEXAO.
        private Dictionary<string, string> _nomenclaturaPorChave;
        // NomeSistema (chave-modo) -> NomeFamiliaTag forcada por linha do DataGrid.
        private Dictionary<string, string> _familiaOverridePorChave;
        /// <summary>
        /// Names of the group layouts allowed for the current view type; OrganizarGrupos builds a
        /// candidate only for names found in this set, compared case-insensitively.
        /// </summary>
        private HashSet<string> _metodosAtivos;
        /// <summary>
        /// Symbols of the reference tag family keyed by symbol name, case-insensitive;
        /// GetSymParaElemento resolves _discMappings values against it, and InserirTags activates
        /// all of them.
        /// </summary>
        private Dictionary<string, FamilySymbol> _cacheSyms;
        private FamilySymbol _tagSymbolPadrao;

        // Shared params de texto expostos pelas familias de tag (guid, nome).
        private readonly List<(Guid guid, string nome)> _paramsSharedDaTag = new List<(Guid, string)>();

        // Fragmentos de nome de parametro que nunca recebem a nomenclatura.
        static readonly string[] PARAM_NOME_EXCLUIR = new[]
        {
            "diametro", "diâmetro", "diameter", "diam", "sistema", "system", "material",
            "tamanho", "size", "comprimento", "length", "espessura", "thickness",
            "pressao", "pressure", "vazao", "flow", "velocidade", "velocity",
            "temperatura", "temperature", "rugosidade", "roughness", "nivel", "nível",
            "level", "marca", "mark"
        };

        // Valor default quando nao configurado / nao encontrado
        private const string NOMENCLATURA_DEFAULT_CONEXAO = "G";

        // ========================== COMANDO PRINCIPAL ================================
        double _meiaU, _meiaV, _offset, _vStep, _passo, _margem, _espaco, _tagLarg;
        /// <summary>
        /// Density percentage, clamped to 0–100 by CarregarPreferencias; 100 skips filtering and 0
        /// keeps one element per group.
        /// </summary>
        int _densidadeTag = 50; // Percentual de tags que devem aparecer
        /// <summary>
        /// Obstacle rectangles in view (u, v) feet; ContarConflitos tests candidate tags against
        /// them and skips any id passed in its ignore set.
        /// </summary>
        readonly List<ObstaculoRect> _obstaculos = new List<ObstaculoRect>();
        (double uMin, double vMin, double uMax, double vMax)? _viewUv;

        /// <summary>
        /// Returns Cancelled only when there is no active view. Every other early stop (no tag
        /// family, nothing collected, everything already tagged, density leaves nothing, no element
        /// centre) returns Succeeded, and a message appears for those only when logging is on.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            _doc = uidoc.Document;
            _vista = _doc.ActiveView;

            if (_vista == null)
            {
                TaskDialog.Show("Erro", "Sem vista ativa.");
                return Result.Cancelled;
            }

            // --- 1. Inicializacao das variaveis ---
            _escala = _vista.Scale;
            // The view directions must be read before any UvDePt call. CarregarPreferencias,
            // called next, must come before CarregarFamiliaTag, because that method reads
            // _cfgFamilia and _familiaOverridePorChave.
            _right = _vista.RightDirection;
            _up = _vista.UpDirection;

            // --- 2. Carregar preferencias de UI ---
            CarregarPreferencias();

            // Parametros fixos / dinamicos em unidades internas (pes)
            _meiaU = MmP(TAG_LARG_MM) / 2.0;
            // Half sizes are stored because every overlap test compares centre distances with
            // twice a half size; at 1:50, _meiaU = 7.5 mm × 50 = 375 mm ≈ 1.23 ft and _meiaV ≈
            // 0.41 ft.
            _meiaV = MmP(TAG_ALTURA_MM) / 2.0;
            _offset = MmP(OFFSET_LATERAL_MM);
            _vStep = MmP(V_STEP_MM);
            _passo = MmP(PASSO_DESCIDA_MM);
            _margem = MmP(MARGEM_CONFLITO_MM);
            // Free gap between vertically stacked tags, 12 − 5 = 7 mm of paper; Linha uses it as
            // extra spacing and ScorePosicoes as its "near" band.
            _espaco = _vStep - 2 * _meiaV;
            _tagLarg = 2 * _meiaU;

            // --- 3. Carregar tag symbol ---
            if (!CarregarFamiliaTag())
            {
                if (_exibirLog)
                {
                    TaskDialog.Show("ArtemisX — Conexões",
                        "Nenhuma família de tag encontrada para PipeFitting.\n" +
                        "Carregue uma família de tag e tente novamente.");
                }
                return Result.Succeeded;
            }

            // --- 4. Coletar elementos da vista ---
            var todosElementos = ColetarElementos();
            // Counts taken at each filtering stage feed the diagnostic popup shown after the
            // density filter.
            var qtdColetados = todosElementos.Count;

            if (todosElementos.Count == 0)
            {
                if (_exibirLog)
                {
                    TaskDialog.Show("ArtemisX — Conexões",
                        "Nenhuma conexão encontrada na vista ativa.");
                }
                return Result.Succeeded;
            }

            // --- 5. Filtrar elementos ja tagueados ---
            var paraTagear = FiltrarJaTagueados(todosElementos);
            var qtdAposFiltroJa = paraTagear.Count;

            if (paraTagear.Count == 0)
            {
                if (_exibirLog)
                {
                    TaskDialog.Show("ArtemisX — Conexões",
                        "Todas as conexões ja possuem tag nesta vista.");
                }
                return Result.Succeeded;
            }

            // --- 6. Aplicar filtro de densidade ---
            paraTagear = FiltrarPorDensidade(paraTagear);
            var qtdFinal = paraTagear.Count;

            if (paraTagear.Count == 0) return Result.Succeeded;

            // Popup diagnostico com os numeros do pipeline:
            if (_exibirLog || qtdFinal < qtdAposFiltroJa / 2)
            {
                // Without logging, the popup still appears when the density filter kept fewer than
                // half of the untagged elements; with integer division, 5 untagged elements show
                // it only when fewer than 2 remain.
                TaskDialog.Show("ArtemisX — Conexões (Diagnostico)",
                    $"Coletados: {qtdColetados}\n" +
                    $"Apos filtrar ja tagueados: {qtdAposFiltroJa}\n" +
                    $"Apos filtrar por densidade: {qtdFinal}\n" +
                    $"(densidade={_densidadeTag}%)");
            }

            // --- Preparar Entradas ---
            var entries = new List<ElementEntry>();
            // Elements whose centre cannot be found are dropped here, so entries can be shorter
            // than paraTagear; each entry caches the fitting (u, v) and its connected system name
            // for the later passes.
            foreach (var el in paraTagear)
            {
                var center = ObterCentro(el);
                if (center == null) continue;
                UvDePt(center, out double uEl, out double vEl);

                var typeId = el.GetTypeId();
                var tipo = _doc.GetElement(typeId);
                string tName = (tipo != null) ? tipo.Name : "?";

                // Capturar nome do sistema conectado
                string sistemaConectado = ObterSistemaConectado(el);

                entries.Add(new ElementEntry
                {
                    El = el,
                    Center = center,
                    UEl = uEl,
                    VEl = vEl,
                    SistemaConectado = sistemaConectado,
                    TipoNome = tName,
                    Criticidade = 0
                });
            }
            // If no element yielded a centre, nothing is placed, numbered or tagged.
            if (entries.Count == 0) return Result.Succeeded;

            // --- 7. Mapear obstaculos na vista (bounding boxes de todo o conteudo) ---
            MapearObstaculos();

            // Ordena por V decrescente
            entries.Sort((a, b) => b.VEl.CompareTo(a.VEl));

            // --- PASSADA 1: posicionamento individual (4 opcoes em torno do fitting) ---
            var tagsPosicionadas = new List<(double u, double v, ElementEntry entry)>();
            // Entries were just sorted by fitting V, highest first, so higher fittings claim their
            // spots first; each placed tag is appended to tagsPosicionadas, and every later pass
            // updates that list together with the entries' UTag/VTag.
            PosicionarIndividual(entries, tagsPosicionadas);

            // --- PASSADA 2: organizacao em grupos ---
            OrganizarGrupos(entries, tagsPosicionadas);

            // --- PASSADA 3: safety net global ---
            DeOverlapGlobal(entries, tagsPosicionadas);

            // --- PASSADA 4: deslocamento em cascata ---
            DeslocamentoCascata(entries, tagsPosicionadas);

            // --- PASSADA 5: resolver sobreposicoes remanescentes entre tags+tags e tags+vista ---
            ResolverSobreposicaoFinal(entries, tagsPosicionadas);

            // --- PASSADA 6: renumerar tags por prefixo (Sistema/Nomenclatura) ---
            NumerarConexoes(entries);

            // --- 4. Inserir tags em transacao ---
            InserirTags(entries);

            // Per-element failures inside numbering and tag creation are skipped, not reported, so
            // reaching here does not mean every element got a tag.
            return Result.Succeeded;
        }

        // ========================= CARRGARGAR PREFERENCIAS =================
        private void CarregarPreferencias()
        {
            // Reload failures are ignored, so the values below come from whatever the
            // configuration already holds.
            try { Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar(); } catch { }

            _cfgFamilia = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("selfam_conexao", "");
            // The mode defaults to "sistema", which keys mappings by the connected piping system
            // type name.
            _cfgModo = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("seldisc_conexao_modo", "sistema");

            _discMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _nomenclaturaPorChave = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _familiaOverridePorChave = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Prefixo agora: seldisc_conexao_{chave} (DataGrid de Sistema->Família)
            foreach (var entry in Artemis.FrontEnd.Shared.ArtemisConfig.GetPrefixEntries("seldisc_conexao_"))
            {
                // Entry keys are matched as "modo", "nom_…" and "famov_…": "modo" is the mode
                // setting itself and is skipped, "nom_X" sets the numbering prefix for key X,
                // "famov_X" forces a tag family for X, and any other non-empty key maps a system
                // or pipe type name to a tag symbol name.
                if (entry.Key.Equals("modo", StringComparison.OrdinalIgnoreCase)) continue;
                if (entry.Key.StartsWith("nom_", StringComparison.OrdinalIgnoreCase))
                {
                    var chave = entry.Key.Substring("nom_".Length);
                    if (!string.IsNullOrWhiteSpace(entry.Value))
                        _nomenclaturaPorChave[chave] = entry.Value.Trim();
                }
                else if (entry.Key.StartsWith("famov_", StringComparison.OrdinalIgnoreCase))
                {
                    var chaveFam = entry.Key.Substring("famov_".Length);
                    if (!string.IsNullOrWhiteSpace(entry.Value))
                        _familiaOverridePorChave[chaveFam] = entry.Value.Trim();
                }
                else if (!string.IsNullOrEmpty(entry.Value))
                {
                    _discMappings[entry.Key] = entry.Value;
                }
            }

           
            // Allowed group layouts are stored per view type as a comma-separated list, e.g. under
            // "metodo_conexao_Planta" for a plan view; spaces around names are trimmed.
            string tipoVista = DetectarTipoVista();
            var metodos = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("metodo_conexao_" + tipoVista, "");

           
            if (!string.IsNullOrEmpty(metodos))
            {
                _metodosAtivos = new HashSet<string>(
                    metodos.Split(',').Select(s => s.Trim()),
                    StringComparer.OrdinalIgnoreCase
                );
            }
            else
            {
               
                // With no stored list, all five group layouts are tried.
                _metodosAtivos = new HashSet<string>(
                    new[] { "Coluna", "Linha", "Split", "Cascata", "Escalonado" },
                    StringComparer.OrdinalIgnoreCase
                );
            }

            // Densidade de tags (poluicao visual)
            var densStr = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("poluicao_conexao", "50");
            // Example: "130" becomes 100 and "-5" becomes 0; text that is not an integer falls
            // back to 50.
            if (int.TryParse(densStr, out int densV))
            {
                _densidadeTag = Math.Max(0, Math.Min(100, densV));
            }
            else
            {
                _densidadeTag = 50;
            }

            _exibirLog = Artemis.FrontEnd.Shared.ArtemisConfig.ExibirLog;
        }

        /// <summary>
        /// Maps the class of the active view to the suffix of the method configuration key; any
        /// view that is not 3D, section or plan is treated as "Elevacao".
        /// </summary>
        private string DetectarTipoVista()
        {
            if (_vista is View3D) return "Vista3D";
            if (_vista is ViewSection) return "Corte";
            if (_vista is ViewPlan) return "Planta";
            return "Elevacao";
        }

        // ========================= COLETOR DE ELEMENTOS =================
        private List<Element> ColetarElementos()
        {
            // A collector scoped to the view id returns only elements visible in that view, so
            // hidden fittings are neither tagged nor counted as neighbours.
            var lst = new FilteredElementCollector(_doc, _vista.Id)
                .OfCategory(CAT_ELEMENTO)
                .WhereElementIsNotElementType()
                .ToElements().ToList();

            // Acessorios de tubulacao
            try
            {
                // Accessories are gathered in their own try block, so a failure here still returns
                // the fittings already collected.
                var flexLst = new FilteredElementCollector(_doc, _vista.Id)
                    .OfCategory(BuiltInCategory.OST_PipeAccessory)
                    .WhereElementIsNotElementType()
                    .ToElements();
                lst.AddRange(flexLst);
            }
            catch { }

            return lst;
        }

        /// <summary>
        /// Removes every element already referenced by any IndependentTag in the view, whatever
        /// that tag's family, so running the command again only tags new connections.
        /// </summary>
        private List<Element> FiltrarJaTagueados(List<Element> todos)
        {
            // Coletar ElementIds cujo elemento-alvo ja tem IndependentTag na vista.
            // Nota: IndependentTag.GetTaggedLocalElementIds() retorna os locais.
            var jaTagueados = new HashSet<long>();
            foreach (var tag in new FilteredElementCollector(_doc, _vista.Id)
                .OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
            {
                try
                {
                    foreach (var eid in tag.GetTaggedLocalElementIds())
                        jaTagueados.Add(eid.ValorId());
                }
                catch { }
            }

            // The comparison uses the ValorId value of each id, the same value the set was filled
            // with.
            return todos.Where(el => !jaTagueados.Contains(el.Id.ValorId())).ToList();
        }

        // ========================= CARREGAMENTO DE FAMILIA =================
        private bool CarregarFamiliaTag()
        {
            // Caches are rebuilt on every run; only symbols of the chosen reference family are
            // cached, keyed by symbol name.
            _cacheSyms = new Dictionary<string, FamilySymbol>(System.StringComparer.OrdinalIgnoreCase);
            _tagSymbolPadrao = null;
            _tagSymbol = null;

            // Coletar TODAS as famílias originais de Pipe Fitting Tags
            var syms = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(fs => fs.Family != null && fs.Family.FamilyCategory != null && fs.Family.FamilyCategory.BicOf() == CAT_TAG)
                .ToList();

            // Fallback when the family-category test finds nothing: the symbols are selected by
            // their own category instead.
            if (syms.Count == 0)
            {
                syms = new FilteredElementCollector(_doc).OfCategory(CAT_TAG).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            }

            if (syms.Count == 0) return false;

            // Agrupar por nome da Família (Ex: "ArtemisEx - Tag Conexão")
            var porFamilia = syms.GroupBy(fs => fs.Family.Name, System.StringComparer.OrdinalIgnoreCase)
                                 .ToDictionary(g => g.Key, g => g.ToList(), System.StringComparer.OrdinalIgnoreCase);

            // Seleciona a família de referência (a escolhida nas preferências, ou a primeira)
            List<FamilySymbol> famRef = null;
            // The preferred family is used only when its name is among the collected tag families;
            // otherwise the first group in collector order becomes the reference, and its first
            // symbol is the default.
            if (!string.IsNullOrEmpty(_cfgFamilia) && porFamilia.ContainsKey(_cfgFamilia))
            {
                famRef = porFamilia[_cfgFamilia];
            }
            else
            {
                famRef = porFamilia.Values.First();
            }

            // Preenche o cache de símbolos com todos os símbolos da família de referência
            foreach (var s in famRef)
            {
                // When two symbols share a name, the first one seen is kept.
                if (!_cacheSyms.ContainsKey(s.Name))
                    _cacheSyms[s.Name] = s;
            }

            // Definir símbolo padrão
            _tagSymbolPadrao = famRef.First();
            _tagSymbol = _tagSymbolPadrao;

            // Coleta os shared params que essas tags expõem (e que admitem String)
            ColetarSharedParamsTag(porFamilia);

            // Adiciona os shared params como binding nas categorias de conexoes
            // e acessorios de tubulacao, caso ainda nao estejam presentes no projeto.
            GarantirBindingsNoFitting();

            // Returns true even when collecting parameters or adding bindings fails, because those
            // steps swallow their own errors.
            return true;
        }

        /// <summary>
        /// Opens each eligible tag family as a family document and lists its shared parameters.
        /// Text ones whose names avoid PARAM_NOME_EXCLUIR are kept, deduplicated by GUID in
        /// discovery order. That order later decides which parameter EscolherParametroNomenclatura
        /// tries first.
        /// </summary>
        private void ColetarSharedParamsTag(Dictionary<string, List<FamilySymbol>> porFamilia)
        {
            _paramsSharedDaTag.Clear();
            var vistos = new HashSet<Guid>();
            // Filtra famílias selecionadas explicitamente pelo usuário via DataGrid.
            var familiasSelecionadas = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(_cfgFamilia)) familiasSelecionadas.Add(_cfgFamilia);
            if (_familiaOverridePorChave != null)
                foreach (var v in _familiaOverridePorChave.Values)
                    if (!string.IsNullOrEmpty(v)) familiasSelecionadas.Add(v);

            foreach (var fam in new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>())
            {
                // When neither a preferred family nor any override is configured, the set is empty
                // and every tag family of the category is scanned.
                if (familiasSelecionadas.Count > 0 && !familiasSelecionadas.Contains(fam.Name))
                    continue;
                if (fam.FamilyCategory == null) continue;
                if (fam.FamilyCategory.BicOf() != CAT_TAG) continue;

                Document famDoc = null;
                // Families that cannot be opened for editing are skipped.
                try { famDoc = _doc.EditFamily(fam); } catch { continue; }
                if (famDoc == null) continue;
                try
                {
                    foreach (var sp in new FilteredElementCollector(famDoc).OfClass(typeof(SharedParameterElement))
                                                                            .Cast<SharedParameterElement>())
                    {
                        try
                        {
                            if (vistos.Contains(sp.GuidValue)) continue;
                            var def = sp.GetDefinition();
                            if (def == null) continue;
                            string nome = def.Name ?? "";
                            if (string.IsNullOrWhiteSpace(nome)) continue;
                            if (_NomeContemExcluido(nome.ToLowerInvariant())) continue;

                            // Apenas parametros do tipo String com dados textuais p/ renumeração
                            bool isText = false;
                            try
                            {
                                var dt = def.GetDataType();
                                // Only the plain text spec qualifies; other string-valued specs
                                // such as multiline text or URL are left out.
                                isText = dt != null && dt == SpecTypeId.String.Text;
                            }
                            catch { }
                            if (!isText) continue;

                            vistos.Add(sp.GuidValue);
                            _paramsSharedDaTag.Add((sp.GuidValue, nome));
                        }
                        catch { }
                    }
                }
                finally
                {
                    // The family document is closed without saving, so this scan leaves the loaded
                    // family unchanged.
                    try { famDoc.Close(false); } catch { }
                }
            }
        }

        /// <summary>
        /// Substring test on a lower-cased name: "Diametro Nominal" becomes "diametro nominal",
        /// which contains "diametro", so it is rejected. Callers must lower-case first, because the
        /// fragments are lower case.
        /// </summary>
        private static bool _NomeContemExcluido(string nomeLower)
        {
            foreach (var frag in PARAM_NOME_EXCLUIR)
                if (nomeLower.Contains(frag)) return true;
            return false;
        }

        /// <summary>
        /// Garante que cada Shared Parameter coletado de uma Tag de Conexão
        /// possua ParameterBinding no projeto nas categorias de conexoes e
        /// acessorios de tubulacao. Para parametros ja associados a outras
        /// categorias, reinsere o binding com as categorias faltantes
        /// adicionadas ao CategorySet.
        /// </summary>
        private void GarantirBindingsNoFitting()
        {
            // There is nothing to bind when no text shared parameter was found in the tag
            // families.
            if (_paramsSharedDaTag.Count == 0) return;
            var app = _doc.Application;
            var doc = _doc;

            // Snapshot do BindingMap atual: guid -> (definition, binding)
            var existentes = new Dictionary<Guid, (Definition def, Binding binding)>();
            try
            {
                // Only entries whose definition is an InternalDefinition backed by a
                // SharedParameterElement are indexed, so plain project parameters never match a
                // GUID.
                var it = doc.ParameterBindings.ForwardIterator();
                while (it.MoveNext())
                {
                    if (it.Key is InternalDefinition idef && doc.GetElement(idef.Id) is SharedParameterElement spe)
                        existentes[spe.GuidValue] = (idef, it.Current as Binding);
                }
            }
            catch { return; }

            var catIF = doc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeFitting);
            var catDF = doc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeAccessory);
            // When neither category exists in the document there is nothing to bind.
            if (catIF == null && catDF == null) return;

            // IDs (long) das categorias-alvo
            var alvos = new HashSet<long>();
            if (catIF != null) alvos.Add(catIF.Id.ValorId());
            if (catDF != null) alvos.Add(catDF.Id.ValorId());

            // Classifica guids: existentes (precisam de Insert de categoria) vs novos (primeiro Insert)
            var existentesGuids = new List<(Guid guid, string nome)>();
            var novosGuids = new List<(Guid guid, string nome)>();
            foreach (var sp in _paramsSharedDaTag)
            {
                // A GUID already bound in the project only has missing categories added to it; an
                // unknown GUID first needs a definition created.
                if (existentes.ContainsKey(sp.guid)) existentesGuids.Add(sp);
                else novosGuids.Add(sp);
            }

            // Snapshot do SharedParametersFilename atual (para restauracao ao fim)
            string origSPFilename = null;
            string tempSPPath = null;
            DefinitionGroup groupNovo = null;

            // A new binding needs an ExternalDefinition, which comes only from a shared parameter
            // file. A temporary empty file is therefore swapped in and a group "Artemis" is
            // created in it; the user's file name is saved so it can be restored below.
            if (novosGuids.Count > 0)
            {
                try
                {
                    origSPFilename = app.SharedParametersFilename;
                    tempSPPath = Path.Combine(Path.GetTempPath(), "artemis_sp_" + Guid.NewGuid().ToString("N") + ".txt");
                    File.WriteAllText(tempSPPath, "");
                    app.SharedParametersFilename = tempSPPath;
                    groupNovo = app.OpenSharedParameterFile()?.Groups.Create("Artemis");
                }
                catch { groupNovo = null; }
            }

            // Transacao unica: Reinsert para existentes; Insert para novos.
            using (var t = new Transaction(_doc, "ArtemisX — Ajustar parametros das Conexoes"))
            {
                t.Start();
                try
                {
                    // 1) Reinsert dos parametros ja no projeto: adiciona categorias faltantes
                    foreach (var (guid, _) in existentesGuids)
                    {
                        try
                        {
                            var (def, bindingOriginal) = existentes[guid];
                            CategorySet cs = null;
                            bool isType = false;
                            // The kind of the original binding is kept: a type binding is
                            // re-created as a type binding and an instance binding as an instance
                            // binding; bindings of any other kind are left as they are.
                            if (bindingOriginal is InstanceBinding ib) { cs = ib.Categories; }
                            else if (bindingOriginal is TypeBinding tb) { cs = tb.Categories; isType = true; }
                            if (cs == null) continue;

                            var existVistas = new HashSet<long>();
                            foreach (Category c in cs) existVistas.Add(c.Id.ValorId());

                            bool faltaIF = catIF != null && !existVistas.Contains(catIF.Id.ValorId());
                            bool faltaDF = catDF != null && !existVistas.Contains(catDF.Id.ValorId());
                            if (!faltaIF && !faltaDF) continue;

                            // A new CategorySet is built from the old categories plus the missing
                            // ones and swapped in with ReInsert under the same definition.
                            var novaCs = app.Create.NewCategorySet();
                            foreach (Category c in cs) novaCs.Insert(c);
                            if (catIF != null && !existVistas.Contains(catIF.Id.ValorId())) novaCs.Insert(catIF);
                            if (catDF != null && !existVistas.Contains(catDF.Id.ValorId())) novaCs.Insert(catDF);

                            Binding novo = isType ? (Binding)app.Create.NewTypeBinding(novaCs)
                                                  : app.Create.NewInstanceBinding(novaCs);

                            doc.ParameterBindings.ReInsert(def, novo);
                        }
                        catch { }
                    }

                    // 2) Insert dos parametros novos (so quando conseguimos criar DefinitionGroup).
                    if (groupNovo != null)
                    {
                        foreach (var (guid, nome) in novosGuids)
                        {
                            try
                            {
                                if (string.IsNullOrWhiteSpace(nome)) continue;
                                var options = new ExternalDefinitionCreationOptions(nome, SpecTypeId.String.Text);
                                // Reusing the GUID read from the tag family makes the project
                                // parameter and the tag's label parameter the same shared
                                // parameter.
                                options.GUID = guid;
                                options.Visible = true;

                                var externalDef = groupNovo.Definitions.Create(options) as ExternalDefinition;
                                if (externalDef == null) continue;

                                var cs = app.Create.NewCategorySet();
                                if (catIF != null) cs.Insert(catIF);
                                if (catDF != null) cs.Insert(catDF);
                                // New parameters are bound as instance parameters to whichever of
                                // the two categories exist.
                                var ib = app.Create.NewInstanceBinding(cs);
                                doc.ParameterBindings.Insert(externalDef, ib);
                            }
                            catch { }
                        }
                    }

                    // Per-parameter failures are swallowed inside the loops, so the transaction
                    // commits whatever succeeded; only a failure outside them rolls everything
                    // back.
                    t.Commit();
                }
                catch { try { t.RollBack(); } catch { } }
            }

            // Restaurar SharedParametersFilename e limpar temp
            try
            {
                // Runs after the transaction, whether it committed or not, restoring the user's
                // shared parameter file name and deleting the temporary file.
                if (origSPFilename != null) app.SharedParametersFilename = origSPFilename;
                if (tempSPPath != null && File.Exists(tempSPPath)) File.Delete(tempSPPath);
            }
            catch { }
        }

        /// <summary>
        /// Escolhe o parametro que vai receber o prefixo+sequencial durante a numeracao.
        /// Prioriza os shared params coletados em ColetarSharedParamsTag; depois
        /// um parametro "Conexao", os comentarios e qualquer texto editavel.
        /// </summary>
        private Parameter EscolherParametroNomenclatura(Element fitting)
        {
            // 1) Preferencia: parametros allowlistados da Tag de Conexão, na
            //    ordem de descoberta, que nao sejam ReadOnly.
            foreach (var (guid, _) in _paramsSharedDaTag)
            {
                try
                {
                    // Pula parametros cujo nome indique dimensao/sistema.
                    if (_NomeContemExcluido((_paramsSharedDaTag
                        .Where(x => x.guid == guid).Select(x => x.nome).FirstOrDefault() ?? "").ToLowerInvariant()))
                        continue;
                    // A parameter counts only if the fitting exposes it under that GUID, is
                    // writable and stores a string; GarantirBindingsNoFitting makes this possible
                    // by binding the GUID to fittings and accessories.
                    var p = fitting.get_Parameter(guid);
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) return p;
                }
                catch { }
            }

            // 2) Fallback: procura parametros editaveis cujo nome sugira Conexao.
            foreach (Parameter p in fitting.Parameters)
            {
                try
                {
                    if (p.StorageType != StorageType.String) continue;
                    if (p.IsReadOnly) continue;
                    if (p.Definition == null) continue;
                    var nm = p.Definition.Name ?? "";
                    // Exact name match, case-insensitive, with or without the accent; the first
                    // writable string parameter with that name wins.
                    if (string.Equals(nm, "Conexao", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(nm, "Conexão", StringComparison.OrdinalIgnoreCase))
                        return p;
                }
                catch { }
            }

            // 3) Fallback final: builtin ALL_MODEL_INSTANCE_COMMENTS ou qualquer editavel.
            try
            {
                // Instance comments are tried before any other text parameter. The last scan
                // accepts any writable string parameter whose name passes the exclusion list, and
                // a null result leaves the element unnumbered.
                var bi = fitting.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (bi != null && !bi.IsReadOnly && bi.StorageType == StorageType.String) return bi;
            }
            catch { }

            foreach (Parameter p in fitting.Parameters)
            {
                try
                {
                    if (p.StorageType != StorageType.String) continue;
                    if (p.IsReadOnly) continue;
                    if (p.Definition == null) continue;
                    // Rejeita nomes de dimensao/sistema (evita sobrescrever diametro)
                    if (_NomeContemExcluido((p.Definition.Name ?? "").ToLowerInvariant())) continue;
                    return p;
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Resolve o prefixo de nomenclatura (lido de seldisc_conexao_nom_*)
        /// baseado na chave ativa (sistema ou familia do fitting conectado).
        /// Retorna o valor padrao "G" quando nao ha config ou nao ha match.
        /// </summary>
        private string ResolverPrefixoNomenclatura(ElementEntry entry)
        {
            // The primary key follows the mode and the other key serves as fallback: in mode
            // "familia" the connected pipe type name is tried first and the system name second; in
            // any other mode the order is reversed. Example: system "AF" mapped to "AF-" with no
            // pipe type mapping gives "AF-" in either mode.
            var sis = entry.SistemaConectado ?? "";
            var tubo = ObterTipoTuboConectado(entry.El) ?? "";
            string keySys = string.Equals(_cfgModo, "familia", StringComparison.OrdinalIgnoreCase) ? tubo : sis;
            string keyAlt = string.Equals(_cfgModo, "familia", StringComparison.OrdinalIgnoreCase) ? sis : tubo;

            if (_nomenclaturaPorChave != null)
            {
                if (!string.IsNullOrEmpty(keySys) && _nomenclaturaPorChave.TryGetValue(keySys, out var v1) && !string.IsNullOrWhiteSpace(v1))
                    return v1.Trim();
                if (!string.IsNullOrEmpty(keyAlt) && _nomenclaturaPorChave.TryGetValue(keyAlt, out var v2) && !string.IsNullOrWhiteSpace(v2))
                    return v2.Trim();
            }
            // Ausencia de nomenclatura configurada -> usa padrao "G"
            return NOMENCLATURA_DEFAULT_CONEXAO;
        }

        /// <summary>
        /// Escreve Prefixo + NN no parametro de nomenclatura de cada conexao.
        /// Numeracao vai de 01 até (total do grupo).
        /// Ordem: V crescente e, no empate, U crescente, para cada prefixo.
        /// </summary>
        private void NumerarConexoes(List<ElementEntry> entries)
        {
            // Empty input writes nothing and opens no transaction.
            if (entries == null || entries.Count == 0) return;

            // Passo 1: agrupa por prefixo
            var grupoPorPrefixo = new Dictionary<string, List<ElementEntry>>(StringComparer.Ordinal);
            // Grouping uses an ordinal dictionary, so prefixes that differ only in case ("g" and
            // "G") are numbered separately, even though the configuration lookup ignores case.
            foreach (var e in entries)
            {
                string prefixo = ResolverPrefixoNomenclatura(e);
                if (!grupoPorPrefixo.TryGetValue(prefixo, out var lst))
                    grupoPorPrefixo[prefixo] = lst = new List<ElementEntry>();
                lst.Add(e);
            }

            using (var t = new Transaction(_doc, "ArtemisX — Renumerar Conexoes"))
            {
                t.Start();
                try
                {
                    foreach (var kv in grupoPorPrefixo)
                    {
                        string prefixo = kv.Key;
                        var lst = kv.Value;

                        // Ordena por V crescente; no empate, por U crescente
                        lst.Sort((a, b) =>
                        {
                            // Lowest V first: the bottom-most fitting of each prefix gets 01, and
                            // ties in V go from left to right by U.
                            int cmp = a.VEl.CompareTo(b.VEl);
                            if (cmp == 0) cmp = a.UEl.CompareTo(b.UEl);
                            return cmp;
                        });

                        int seq = 1;
                        foreach (var entry in lst)
                        {
                            // Two-digit padding: 1 gives "01", 12 gives "12" and 100 gives "100".
                            string novoNome = prefixo + seq.ToString("00");

                            try
                            {
                                Parameter p = EscolherParametroNomenclatura(entry.El);
                                if (p != null) p.Set(novoNome);
                            }
                            catch { }

                            // The counter advances even when writing fails or no parameter was
                            // found, so a skipped element leaves a gap in the sequence.
                            seq++;
                        }
                    }
                    // One transaction covers all prefixes; a failure on a single element is
                    // swallowed and does not undo the others.
                    t.Commit();
                }
                catch { try { t.RollBack(); } catch { } }
            }
        }

        // ========================= MAPA / PREFERENCIAS ==================
        private FamilySymbol GetSymParaElemento(ElementEntry entry)
        {
            // The mode is compared with ==, so only exactly "sistema" or "familia" yields a key;
            // any other mode leaves the key empty and returns the default symbol. An override
            // family for the key takes precedence, using the symbol named in _discMappings if that
            // family has it. Otherwise the mapped symbol name is looked up in the reference family
            // cache.
            string key = "";
            if (_cfgModo == "sistema")
                key = entry.SistemaConectado;
            else if (_cfgModo == "familia")
                key = ObterTipoTuboConectado(entry.El);

            if (!string.IsNullOrEmpty(key) && _familiaOverridePorChave != null
                && _familiaOverridePorChave.TryGetValue(key, out var famOv))
            {
                string nomeSym = null;
                if (_discMappings != null) _discMappings.TryGetValue(key, out nomeSym);
                var fsOv = ObterSymDaFamilia(famOv, nomeSym);
                if (fsOv != null) return fsOv;
            }

            if (_discMappings == null || _discMappings.Count == 0)
                return _tagSymbolPadrao;

            if (!string.IsNullOrEmpty(key) && _discMappings.TryGetValue(key, out var symName))
            {
                if (_cacheSyms.TryGetValue(symName, out var fs))
                    return fs;
            }
            return _tagSymbolPadrao;
        }

        /// <summary>
        /// Searches the whole document on each call; with no symbol name, or no match for it, the
        /// family's first symbol is used. It runs inside the open tag transaction of InserirTags,
        /// where the symbol can be activated and the document regenerated.
        /// </summary>
        private FamilySymbol ObterSymDaFamilia(string familia, string nomeSym)
        {
            var syms = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(fs => fs.Family != null && fs.Family.FamilyCategory != null
                    && fs.Family.FamilyCategory.BicOf() == CAT_TAG
                    && string.Equals(fs.Family.Name, familia, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (syms.Count == 0) return null;
            var esc = syms.FirstOrDefault(fs => !string.IsNullOrEmpty(nomeSym)
                && string.Equals(fs.Name, nomeSym, StringComparison.OrdinalIgnoreCase)) ?? syms.First();
            if (!esc.IsActive) { esc.Activate(); _doc.Regenerate(); }
            return esc;
        }

        /// <summary>
        /// Walks the fitting's connectors and everything connected to them and returns the piping
        /// system type name of the first connected MEP curve that has one; failing that, that
        /// curve's instance parameter "Nome do sistema" is read. Elements that are not
        /// FamilyInstances, and unconnected ones, yield an empty string.
        /// </summary>
        private string ObterSistemaConectado(Element fitting)
        {
            var fi = fitting as FamilyInstance;
            if (fi == null) return "";

            var mep = fi.MEPModel;
            var mcm = mep != null ? mep.ConnectorManager : null;
            if (mcm == null) return "";

            foreach (Connector conn in mcm.Connectors)
            {
                var allRefs = conn.AllRefs;
                if (allRefs == null) continue;

                foreach (Connector conectado in allRefs)
                {
                    if (conectado.Owner is MEPCurve mep2)
                    {
                        // 1) PipingSystem (classe concreta): pega o Name do PipingSystemType
                        if (mep2.MEPSystem is PipingSystem ps)
                        {
                            var psTypeId = ps.GetTypeId();
                            var psType = _doc.GetElement(psTypeId);
                            if (psType != null && !string.IsNullOrEmpty(psType.Name))
                                return psType.Name;
                        }

                        // 2) Fallback: parametro de instancia 'Nome do sistema'
                        try
                        {
                            var p = mep2.LookupParameter("Nome do sistema");
                            if (p != null)
                            {
                                string v = null;
                                try { v = p.AsString(); } catch { }
                                if (!string.IsNullOrEmpty(v)) return v;
                            }
                        }
                        catch { }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Same walk as ObterSistemaConectado, but only Pipe owners count, and the first connected
        /// pipe's type name is returned; an element joined only to other fittings or flexible pipe
        /// gives an empty string.
        /// </summary>
        private string ObterTipoTuboConectado(Element fitting)
        {
            var fi = fitting as FamilyInstance;
            if (fi == null) return "";

            var mep = fi.MEPModel;
            var mcm = mep != null ? mep.ConnectorManager : null;
            if (mcm == null) return "";

            foreach (Connector conn in mcm.Connectors)
            {
                var allRefs = conn.AllRefs;
                if (allRefs == null) continue;

                foreach (Connector conectado in allRefs)
                {
                    if (conectado.Owner is Pipe p)
                    {
                        var tipoTubo = _doc.GetElement(p.GetTypeId());
                        if (tipoTubo != null && !string.IsNullOrEmpty(tipoTubo.Name))
                            return tipoTubo.Name;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Aplica o DensidadeTag a todos os elementos ja filtrados (sem tag).
        /// Agrupa por familia/tipo/diametros e, em cada grupo, mantem os
        /// elementos de menor score de criticidade (mais criticos).
        /// 
        /// Densidade=0: mostra so UMA tag (a mais critica) por grupo
        /// Densidade=50, default: mostra ~50% de cada grupo
        /// Densidade=100: mostra TODAS sem filtro
        /// </summary>
        private List<Element> FiltrarPorDensidade(List<Element> paraTagear)
        {
            // At 100 the input list is returned unchanged.
            if (_densidadeTag >= 100) return paraTagear; // mostra todos

            // Agrupar por familia + tipo + diametros dos conectores
            var grupos = paraTagear
                .GroupBy(_ChaveAgrupamento)
                .ToList();

            var resultado = new List<Element>();

            foreach (var grupo in grupos)
            {
                // Capturar todos os elementos do grupo
                var grupoList = grupo.ToList();
                var totalGrupo = grupoList.Count;
                // Worked count: a group of 4 at 50% gives round(1 + 3 × 0.5) = round(2.5) = 2,
                // since Math.Round rounds halves to even; a group of 5 at 50% gives 3. Any
                // non-empty group keeps at least one element.
                int minParaGrupo = 1; // PONTO DE partida: ao menos 1 tag por grupo

                // Com densidade = 0%, mostra SO uma tag critica per grupo
                if (_densidadeTag <= 0)
                {
                    // Mostra apenas a tag mais critica (menor score)
                    var melhorCriticidade = grupoList
                        .Select(el => new { El = el, Score = CalcularCriticidade(el, paraTagear) })
                        .OrderBy(x => x.Score)
                        .First();
                    // At density 0 exactly one element per group survives: the one with the lowest
                    // criticality score, and the first in group order on ties.
                    resultado.Add(melhorCriticidade.El);
                    continue;
                }

                // Com densidade > 0: calcular quantos mostrar
                // DensidadeTag = 50 + mostra 50% do grupo (aproximado 50% lista)
                // DensidadeTag = 25 + mostra ~25% do grupo

                int quantidadeMostrar = (int)Math.Round(
                    minParaGrupo + (totalGrupo - minParaGrupo) * (_densidadeTag / 100.0));

                // LIMIT entre 1 e total do grupo
                quantidadeMostrar = Math.Max(minParaGrupo, Math.Min(totalGrupo, quantidadeMostrar));

                // Se quantidade >= total, mostra todos do grupo
                if (quantidadeMostrar >= totalGrupo)
                {
                    resultado.AddRange(grupoList);
                    continue;
                }

                // Ordenar por score crescente (mais critico primeiro)
                var ordenado = grupoList
                    .Select(el => new { El = el, Score = CalcularCriticidade(el, paraTagear) })
                    .OrderBy(x => x.Score)
                    .Take(quantidadeMostrar)
                    .Select(x => x.El)
                    .ToList();

                // Scores are computed against the whole untagged list, not just the group, so
                // crowding by other kinds of fittings also raises an element's score.
                resultado.AddRange(ordenado);
            }

            return resultado;
        }

        /// <summary>
        /// Key = family name / type name / sorted connector diameters in whole model millimetres;
        /// connectors of 50, 25 and 50 mm produce ".../25x50x50". Connectors that fail to give a
        /// radius are skipped by their catch, and a missing type gives "?".
        /// </summary>
        private string _ChaveAgrupamento(Element el)
        {
            string familyName = "?";
            string typeName = "?";

            // Nome da familia e do tipo do elemento
            try
            {
                var typeEl = _doc.GetElement(el.GetTypeId()) as ElementType;
                familyName = (typeEl as FamilySymbol)?.FamilyName ?? "?";
                typeName = typeEl?.Name ?? "?";
            }
            catch { }

            // Pegar diâmetros dos conectores (padrao de nosso agrupamento focado)
            string diamStr = "";
            try
            {
                var fi = el as FamilyInstance;
                var mcm = fi?.MEPModel?.ConnectorManager;
                if (mcm != null)
                {
                    var diams = new List<int>();
                    foreach (Connector conn in mcm.Connectors)
                    {
                        try
                        {
                            var diam = (int)Math.Round(UnitUtils.ConvertFromInternalUnits(
                                conn.Radius * 2.0,
                                UnitTypeId.Millimeters));
                            diams.Add(diam);
                        }
                        catch { }
                    }
                    diams.Sort();
                    diamStr = string.Join("x", diams);
                }
            }
            catch { }

            return $"{familyName}/{typeName}/{diamStr}";
        }

        /// <summary>
        /// Calcula criticidade de um elemento baseado em proximidade a outros.
        /// Score BAIXO = eh critico (deve aparecer).
        /// Score ALTO = pode esconder.
        /// </summary>
        private double CalcularCriticidade(Element el, List<Element> todosNaVista)
        {
            // An element without a centre scores 0 and so ranks as the most critical.
            var center = ObterCentro(el);
            if (center == null) return 0;

            double score = 0;
            UvDePt(center, out double u, out double v);

            // Contar fittings na vizinhanca
            double vizinhoMm = MmP(30.0);
            // Neighbours within 30 mm of paper add a weight that falls linearly with distance: one
            // at 10 mm adds (30 − 10) / 30 × 10 ≈ 6.7, and one at 29 mm adds about 0.3. Lone
            // fittings therefore score lowest and are kept first.
            foreach (var other in todosNaVista)
            {
                if (other.Id == el.Id) continue;

                var oc = ObterCentro(other);
                if (oc == null) continue;
                UvDePt(oc, out double ou, out double ov);

                double dist = Math.Sqrt((u - ou) * (u - ou) + (v - ov) * (v - ov));
                if (dist < vizinhoMm)
                {
                    score += (vizinhoMm - dist) / vizinhoMm * OFFSET_LATERAL_MM;
                }
            }

            // Contar outros fittings na area ruim
            double areaRuimMm = MmP(DIST_RUIM_MM);
            int obstaculosNaArea = 0;
            foreach (var other in todosNaVista)
            {
                if (other.Id == el.Id) continue;

                var oc = ObterCentro(other);
                if (oc == null) continue;
                UvDePt(oc, out double ou, out double ov);

                double dist = Math.Sqrt((u - ou) * (u - ou) + (v - ov) * (v - ov));
                if (dist < areaRuimMm)
                    obstaculosNaArea++;
            }

            // Every other element within DIST_RUIM_MM (50 mm of paper) adds a flat 3, including
            // the neighbours already weighted above.
            score += obstaculosNaArea * 3.0;

            // Conflitos diretos com obstaculos em torno do ponto
            score += ContarConflitos(u, v, null) * 5.0;

            return score;
        }

        /// <summary>
        /// Uses the instance transform origin when there is one, otherwise the centre of the
        /// element's bounding box in this view; null when neither exists, which callers treat as
        /// skip or score 0.
        /// </summary>
        private XYZ ObterCentro(Element el)
        {
            var fi = el as FamilyInstance;
            if (fi != null)
            {
                try
                {
                    return fi.GetTotalTransform().Origin;
                }
                catch { }
            }
            
            var bb = el.get_BoundingBox(_vista);
            if (bb != null)
            {
                return (bb.Min + bb.Max) / 2.0;
            }
            return null;
        }

        // ========================= DIMENSOES ===============================
        static double MmParaPes(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
        /// <summary>
        /// Converts paper millimetres to model feet through the view scale: 15 mm at 1:100 is 1500
        /// mm of model, about 4.92 ft. MmParaPes alone converts model millimetres with no scaling,
        /// as OrganizarGrupos uses it for TOL_GRUPO_MM.
        /// </summary>
        private double MmP(double mmPapel) => MmParaPes(mmPapel * _escala);

        /// <summary>
        /// Projects a model point onto the view's right and up directions by dot products; the part
        /// along the view depth is dropped, so points at different depths can share the same (u,
        /// v).
        /// </summary>
        private void UvDePt(XYZ pt, out double u, out double v)
        {
            u = pt.X * _right.X + pt.Y * _right.Y + pt.Z * _right.Z;
            v = pt.X * _up.X + pt.Y * _up.Y + pt.Z * _up.Z;
        }

        /// <summary>
        /// Inverse of UvDePt relative to refPt: moves refPt along right and up by the (u, v)
        /// difference, so the result keeps refPt's depth. Example: refPt at u = 10, v = 4 with
        /// target (12, 3) gives refPt + 2 × right − 1 × up.
        /// </summary>
        private XYZ PtDeUv(double uAlvo, double vAlvo, XYZ refPt)
        {
            UvDePt(refPt, out double uR, out double vR);
            double du = uAlvo - uR;
            double dv = vAlvo - vR;
            return new XYZ(
                refPt.X + _right.X * du + _up.X * dv,
                refPt.Y + _right.Y * du + _up.Y * dv,
                refPt.Z + _right.Z * du + _up.Z * dv);
        }

        // ========================= OBSTACULOS ==============================
        private ObstaculoRect BbParaUv(BoundingBoxXYZ bb, long elementId)
        {
            // The bits of i pick each of the eight box corners (bit 0 chooses X, bit 1 Y and bit 2
            // Z between Min and Max), and each corner is projected. The result is the smallest (u,
            // v) rectangle enclosing them, tagged with the element id so that element can be
            // ignored later. A null box yields null.
            if (bb == null) return null;
            double uMin = double.MaxValue, vMin = double.MaxValue,
                   uMax = double.MinValue, vMax = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                double x = ((i & 1) == 0) ? bb.Min.X : bb.Max.X;
                double y = ((i & 2) == 0) ? bb.Min.Y : bb.Max.Y;
                double z = ((i & 4) == 0) ? bb.Min.Z : bb.Max.Z;
                UvDePt(new XYZ(x, y, z), out double u, out double v);
                if (u < uMin) uMin = u; if (u > uMax) uMax = u;
                if (v < vMin) vMin = v; if (v > vMax) vMax = v;
            }
            return new ObstaculoRect { UMin = uMin, VMin = vMin, UMax = uMax, VMax = vMax, Id = elementId };
        }

        /// <summary>
        /// Same eight-corner projection, with each corner first mapped through xform when one is
        /// given, so boxes expressed in another coordinate system land in view (u, v).
        /// </summary>
        private (double uMin, double vMin, double uMax, double vMax) UvBoundsOfBb(BoundingBoxXYZ bbx, Transform xform)
        {
            double uMin = double.MaxValue, vMin = double.MaxValue,
                   uMax = double.MinValue, vMax = double.MinValue;
            foreach (var xx in new[] { bbx.Min.X, bbx.Max.X })
                foreach (var yy in new[] { bbx.Min.Y, bbx.Max.Y })
                    foreach (var zz in new[] { bbx.Min.Z, bbx.Max.Z })
                    {
                        var p = xform != null ? xform.OfPoint(new XYZ(xx, yy, zz)) : new XYZ(xx, yy, zz);
                        UvDePt(p, out double u, out double v);
                        if (u < uMin) uMin = u; if (u > uMax) uMax = u;
                        if (v < vMin) vMin = v; if (v > vMax) vMax = v;
                    }
            return (uMin, vMin, uMax, vMax);
        }

        /// <summary>
        /// Shifts a tag centre so the whole tag stays inside _viewUv; with no view rectangle the
        /// point is unchanged. If the view is narrower than the tag, Math.Max wins and the tag's
        /// left or bottom edge sits on the view edge.
        /// </summary>
        private void ClampUv(double u, double v, out double cu, out double cv)
        {
            if (_viewUv == null)
            {
                cu = u; cv = v; return;
            }
            var vu = _viewUv.Value;
            cu = Math.Max(vu.uMin + _meiaU, Math.Min(u, vu.uMax - _meiaU));
            cv = Math.Max(vu.vMin + _meiaV, Math.Min(v, vu.vMax - _meiaV));
        }

        private (double u, double v) ClampUvTuple(double u, double v)
        {
            ClampUv(u, v, out double cu, out double cv);
            return (cu, cv);
        }

        // ========================= CONFLITO =================================
        private int ContarConflitos(double uC, double vC,
                                    HashSet<long> ignorarIds = null)
        {
            // The tag rectangle is grown by _margem (0.5 mm of paper) on every side before the
            // strict overlap test, so an obstacle within that band counts, while one exactly on
            // the grown edge does not. The result is a count of obstacles, not an overlap area.
            double esq = uC - _meiaU - _margem;
            double baixo = vC - _meiaV - _margem;
            double dir = uC + _meiaU + _margem;
            double topo = vC + _meiaV + _margem;
            int conf = 0;
            foreach (var ob in _obstaculos)
            {
                if (ignorarIds != null && ignorarIds.Contains(ob.Id)) continue;
                if (esq < ob.UMax && dir > ob.UMin && baixo < ob.VMax && topo > ob.VMin) conf++;
            }
            return conf;
        }

        private int ContarConflitosComTags(double uC, double vC,
            List<(double u, double v, ElementEntry entry)> tagsPosicionadas,
            HashSet<long> ignorarIds = null)
        {
            // Placed tags are tested with their bare rectangles against the grown candidate, so
            // two tags must be at least _margem apart to score zero; the ignore set applies only
            // to obstacles, never to tags.
            int conf = ContarConflitos(uC, vC, ignorarIds);
            double esq = uC - _meiaU - _margem;
            double baixo = vC - _meiaV - _margem;
            double dir = uC + _meiaU + _margem;
            double topo = vC + _meiaV + _margem;

            foreach (var t in tagsPosicionadas)
            {
                double tu = t.u, tv = t.v;
                double tesq = tu - _meiaU, tbaixo = tv - _meiaV;
                double tdir = tu + _meiaU, ttopo = tv + _meiaV;

                if (esq < tdir && dir > tesq && baixo < ttopo && topo > tbaixo)
                    conf++;
            }
            return conf;
        }

        /// <summary>
        /// True when any edge of the tag rectangle, without margin, crosses the view rectangle;
        /// always false when no view rectangle is known.
        /// </summary>
        private bool ForaDaVista(double uC, double vC)
        {
            if (_viewUv == null) return false;
            var vu = _viewUv.Value;
            return (uC - _meiaU < vu.uMin) || (uC + _meiaU > vu.uMax) ||
                   (vC - _meiaV < vu.vMin) || (vC + _meiaV > vu.vMax);
        }

        // ========================= POSICIONAMENTO ==========================
        private void PosicionarIndividual(List<ElementEntry> entries,
                                          List<(double u, double v, ElementEntry entry)> tagsPosicionadas)
        {
            // Each tag is placed once, in entry order, and then counts as occupied space for the
            // entries after it; the fitting's own obstacle box is ignored, so it never counts
            // against its own tag.
            foreach (var entry in entries)
            {
                double uEl = entry.UEl;
                double vEl = entry.VEl;
                var ignorarIds = new HashSet<long> { entry.El.Id.ValorId() };

                // Nominal spots lie one offset plus half a tag from the fitting: left and right
                // are centred on its V, above and below on its U.
                double uEsq = uEl - _offset - _meiaU;
                double uDir = uEl + _offset + _meiaU;
                double vCim = vEl + _offset + _meiaV;
                double vBai = vEl - _offset - _meiaV;

                double uEscolhido = uEsq;
                double vEscolhido = vEl;
                int menorConflito = int.MaxValue;
                bool encontrouZero = false;

                for (int tent = 0; tent < MAX_TENTATIVAS && !encontrouZero; tent++)
                {
                    // Attempt t slides the left and right options down by t × 3 mm and the above
                    // and below options rightwards by the same amount, checked in the order left,
                    // right, above, below. The first zero-conflict spot ends the search; otherwise
                    // the lowest count seen first is kept.
                    double descida = tent * _passo;

                    double vAtualEsq = vEl - descida;
                    int cEsq = ContarConflitosComTags(uEsq, vAtualEsq, tagsPosicionadas, ignorarIds);
                    if (cEsq == 0) { uEscolhido = uEsq; vEscolhido = vAtualEsq; menorConflito = 0; encontrouZero = true; break; }
                    if (cEsq < menorConflito) { menorConflito = cEsq; uEscolhido = uEsq; vEscolhido = vAtualEsq; }

                    double vAtualDir = vEl - descida;
                    int cDir = ContarConflitosComTags(uDir, vAtualDir, tagsPosicionadas, ignorarIds);
                    if (cDir == 0) { uEscolhido = uDir; vEscolhido = vAtualDir; menorConflito = 0; encontrouZero = true; break; }
                    if (cDir < menorConflito) { menorConflito = cDir; uEscolhido = uDir; vEscolhido = vAtualDir; }

                    double uAtualCim = uEl + descida;
                    int cCim = ContarConflitosComTags(uAtualCim, vCim, tagsPosicionadas, ignorarIds);
                    if (cCim == 0) { uEscolhido = uAtualCim; vEscolhido = vCim; menorConflito = 0; encontrouZero = true; break; }
                    if (cCim < menorConflito) { menorConflito = cCim; uEscolhido = uAtualCim; vEscolhido = vCim; }

                    double uAtualBai = uEl + descida;
                    int cBai = ContarConflitosComTags(uAtualBai, vBai, tagsPosicionadas, ignorarIds);
                    if (cBai == 0) { uEscolhido = uAtualBai; vEscolhido = vBai; menorConflito = 0; encontrouZero = true; break; }
                    if (cBai < menorConflito) { menorConflito = cBai; uEscolhido = uAtualBai; vEscolhido = vBai; }
                }

                if (!encontrouZero)
                {
                    // When no sliding spot was free, eight positions at 45° steps are tried on up
                    // to six rings, starting at 0° (right) and going counter-clockwise in (u, v);
                    // ring 1 lies 32.5 mm of paper from the fitting.
                    double offsetBase = _offset + Math.Max(_meiaU, _meiaV);
                    double passoAnel = MmP(PASSO_ANEL_MM);

                    for (int anel = 1; anel <= MAX_ANEIS_RADIAL && !encontrouZero; anel++)
                    {
                        double raio = offsetBase + anel * passoAnel;
                        for (int i = 0; i < 8; i++)
                        {
                            double angulo = i * (Math.PI / 4.0);
                            double uAtual = uEl + raio * Math.Cos(angulo);
                            double vAtual = vEl + raio * Math.Sin(angulo);

                            int c = ContarConflitosComTags(uAtual, vAtual, tagsPosicionadas, ignorarIds);
                            if (c == 0)
                            {
                                uEscolhido = uAtual; vEscolhido = vAtual; menorConflito = 0;
                                encontrouZero = true;
                                break;
                            }
                            if (c < menorConflito)
                            {
                                menorConflito = c; uEscolhido = uAtual; vEscolhido = vAtual;
                            }
                        }
                    }
                }

                // Clamp aos limites da vista (nao pode ir fora)
                ClampUv(uEscolhido, vEscolhido, out double cu, out double cv);
                uEscolhido = cu;
                vEscolhido = cv;

                // Calcula qual lado o elemento acabou em
                double distEsq = Math.Abs(uEscolhido - uEsq) + Math.Abs(vEscolhido - vEl);
                double distDir = Math.Abs(uEscolhido - uDir) + Math.Abs(vEscolhido - vEl);
                double distCim = Math.Abs(uEscolhido - uEl) + Math.Abs(vEscolhido - vCim);
                double distBai = Math.Abs(uEscolhido - uEl) + Math.Abs(vEscolhido - vBai);
                double minDist = Math.Min(Math.Min(distEsq, distDir), Math.Min(distCim, distBai));
                string lado;
                if (Math.Abs(minDist - distEsq) < 1e-9) lado = "ESQ";
                else if (Math.Abs(minDist - distDir) < 1e-9) lado = "DIR";
                else if (Math.Abs(minDist - distCim) < 1e-9) lado = "ACIMA";
                else lado = "ABAIXO";

                entry.UTag = uEscolhido;
                entry.VTag = vEscolhido;
                entry.Conflitos = menorConflito;
                entry.Lado = lado;

                // Appending here is what lets later entries in this loop treat this tag as
                // occupied space.
                tagsPosicionadas.Add((uEscolhido, vEscolhido, entry));
            }
        }

        /// <summary>
        /// Clusters nearby fittings and, for each cluster of two or more, scores several stacked
        /// layouts against the current individual positions, adopting the best layout only when it
        /// clearly wins.
        /// </summary>
        private void OrganizarGrupos(List<ElementEntry> entries,
                                     List<(double u, double v, ElementEntry entry)> tagsPosicionadas)
        {
            // The tolerance is 500 mm of model space, not paper, so groups keep the same model
            // size at any view scale.
            double tol = MmParaPes(TOL_GRUPO_MM);

            var grupos = new List<List<ElementEntry>>();
            // An entry joins the first existing group that holds any member within the tolerance
            // on both U and V. Groups are never merged, so a chain A–B–C can split depending on
            // entry order.
            foreach (var entry in entries)
            {
                bool encontrou = false;
                foreach (var grupo in grupos)
                {
                    foreach (var it in grupo)
                    {
                        if (Math.Abs(entry.UEl - it.UEl) < tol && Math.Abs(entry.VEl - it.VEl) < tol)
                        {
                            grupo.Add(entry);
                            encontrou = true;
                            break;
                        }
                    }
                    if (encontrou) break;
                }
                if (!encontrou)
                    grupos.Add(new List<ElementEntry> { entry });
            }

            foreach (var grupo in grupos)
            {
                if (grupo.Count <= 1) continue;

                // Groups are ordered by V descending, and every candidate list is indexed the same
                // way, so position i always belongs to grupo[i]; ScorePosicoes relies on this to
                // compare each position with its own fitting's V and U.
                grupo.Sort((a, b) => b.VEl.CompareTo(a.VEl));

                var idsGrupo = new HashSet<long>(grupo.Select(e => e.El.Id.ValorId()));
                var vTopo = grupo.Max(e => e.VEl);
                // Side columns sit one offset plus half a tag beyond the group's leftmost or
                // rightmost fitting, and every stack starts at the highest fitting's V.
                var uEsqBase = grupo.Min(e => e.UEl) - _offset - _meiaU;
                var uDirBase = grupo.Max(e => e.UEl) + _offset + _meiaU;

                int ScoreGrupo(List<(double u, double v)> posicoes)
                {
                    return ScorePosicoes(posicoes, idsGrupo, tagsPosicionadas, grupo);
                }

                // Cascata: pares em bandas; o segundo de cada par vai deslocado ao lado e meio passo abaixo
                List<(double u, double v)> GerarCandidatoCascata(string lado)
                {
                    double uBase = (lado == "esq") ? uEsqBase : uDirBase;
                    // Worked layout in paper mm: index 0 at (uBase, vTopo); 1 shifted one tag
                    // width plus 2 mm outward and 6 mm lower; 2 at (uBase, vTopo − 12); 3 shifted
                    // and 18 mm lower.
                    double rig = MmP(0.5);
                    double uDesl = (lado == "esq") ? -(_meiaU * 2.0 + rig * 4.0) : (_meiaU * 2.0 + rig * 4.0);
                    return grupo.Select((e, i) =>
                    {
                        int banda = i / 2;
                        bool inAltDir = (i % 2 == 1);
                        double uCas = inAltDir ? (uBase + uDesl) : uBase;
                        double vCas = vTopo - banda * _vStep - (inAltDir ? _vStep / 2 : 0);
                        return (uCas, vCas);
                    }).ToList();
                }

                // Coluna: todas as tags empilhadas de um lado do grupo
                List<(double u, double v)> GerarCandidatoColunaLado(string lado)
                {
                    double uAlvo = (lado == "esq") ? uEsqBase : uDirBase;
                    // Tag i goes i × 12 mm of paper below the top fitting, all on the same side.
                    return grupo.Select((e, i) => (uAlvo, vTopo - i * _vStep)).ToList();
                }

                // Linha: tags lado a lado acima do grupo, na ordem de U
                List<(double u, double v)> GerarCandidatoLinha()
                {
                    // Tags are placed in U order above the group, at the top fitting's V plus one
                    // offset and half a tag. Each starts at its own fitting's U and is pushed
                    // right if needed, so centres stay at least one tag width plus _espaco apart
                    // (15 + 7 = 22 mm).
                    var idxOrd = Enumerable.Range(0, grupo.Count).OrderBy(i => grupo[i].UEl).ToList();
                    var pos = new (double u, double v)[grupo.Count];
                    double uAnt = double.MinValue;
                    foreach (int i in idxOrd)
                    {
                        double u = grupo[i].UEl;
                        if (uAnt != double.MinValue)
                            u = Math.Max(u, uAnt + 2 * _meiaU + _espaco);
                        uAnt = u;
                        pos[i] = (u, vTopo + _offset + _meiaV);
                    }
                    return pos.ToList();
                }

                List<(double u, double v)> GerarCandidatoEscalonado(string lado)
                {
                    double uBase = (lado == "esq") ? uEsqBase : uDirBase;
                    double rig = MmP(0.5);
                    // Each next tag moves one tag width plus 0.5 mm outward and half a tag height
                    // plus 0.5 mm (3 mm) down, forming a diagonal.
                    double uStep = (lado == "esq") ? -(_tagLarg + rig) : (_tagLarg + rig);
                    double vStepEsc = _meiaV + rig;
                    return grupo.Select((e, i) => (uBase + i * uStep, vTopo - i * vStepEsc)).ToList();
                }

                // The integer only breaks ties: on equal score the lower value wins, so Split (0)
                // beats Cascata (1), then Coluna, Linha, Escalonado and finally Individual (99).
                var candidatos = new List<(string nome, Func<List<(double u, double v)>> gerar, int prioridadeForaIter)>();

                if (_metodosAtivos.Contains("Split"))
                {
                    candidatos.Add(("Split Posicional",
                        () =>
                        {
                            // Fittings left of the mean U go to the left column and those right of
                            // it to the right column; one exactly on the mean joins the smaller
                            // side. If a side ends up empty, the U-sorted list is halved with the
                            // left taking the extra one (n = 5 gives 3 left and 2 right). Each
                            // column is then stacked from the top in V order.
                            int n = grupo.Count;
                            double centroXidx = grupo.Average(e => e.UEl);

                            var esqIdx = new List<int>();
                            var dirIdx = new List<int>();
                            for (int i = 0; i < n; i++)
                            {
                                if (grupo[i].UEl < centroXidx) esqIdx.Add(i);
                                else if (grupo[i].UEl > centroXidx) dirIdx.Add(i);
                                else (esqIdx.Count <= dirIdx.Count ? esqIdx : dirIdx).Add(i);
                            }
                            if (esqIdx.Count == 0 || dirIdx.Count == 0)
                            {
                                var idxOrd = Enumerable.Range(0, n).OrderBy(i => grupo[i].UEl).ToList();
                                int metade = (n + 1) / 2;
                                esqIdx = idxOrd.Take(metade).ToList();
                                dirIdx = idxOrd.Skip(metade).ToList();
                            }

                            esqIdx.Sort((a, b) => grupo[b].VEl.CompareTo(grupo[a].VEl));
                            dirIdx.Sort((a, b) => grupo[b].VEl.CompareTo(grupo[a].VEl));

                            var posicoes = new (double u, double v)[n];
                            for (int i = 0; i < esqIdx.Count; i++)
                                posicoes[esqIdx[i]] = (uEsqBase, vTopo - i * _vStep);
                            for (int i = 0; i < dirIdx.Count; i++)
                                posicoes[dirIdx[i]] = (uDirBase, vTopo - i * _vStep);
                            return posicoes.ToList();
                        },
                        0));
                }

                if (_metodosAtivos.Contains("Cascata"))
                {
                    candidatos.Add(("Cascata ESQ", () => GerarCandidatoCascata("esq"), 1));
                    candidatos.Add(("Cascata DIR", () => GerarCandidatoCascata("dir"), 1));
                }

                if (_metodosAtivos.Contains("Coluna"))
                {
                    candidatos.Add(("Coluna ESQ", () => GerarCandidatoColunaLado("esq"), 2));
                    candidatos.Add(("Coluna DIR", () => GerarCandidatoColunaLado("dir"), 2));
                }

                if (_metodosAtivos.Contains("Linha"))
                {
                    candidatos.Add(("Linha", () => GerarCandidatoLinha(), 3));
                }

                if (_metodosAtivos.Contains("Escalonado"))
                {
                    candidatos.Add(("Escalonado ESQ", () => GerarCandidatoEscalonado("esq"), 4));
                    candidatos.Add(("Escalonado DIR", () => GerarCandidatoEscalonado("dir"), 4));
                }

                // Sempre com o Individual como ultima opcao se nada atender
                candidatos.Add(("Individual", () => grupo.Select(e => (e.UTag, e.VTag)).ToList(), 99));

                int melhorScore = int.MaxValue;
                List<(double u, double v)> melhorPos = null;
                int melhorPrioridade = 99;
                string melhorNome = "Individual";

                foreach (var c in candidatos)
                {
                    var pos = c.gerar();
                    // Every candidate is clamped into the view before scoring, so its score
                    // reflects where the tags would actually land.
                    pos = pos.Select(p => ClampUvTuple(p.u, p.v)).ToList();
                    int sc = ScoreGrupo(pos);
                    if (sc < melhorScore || (sc == melhorScore && c.prioridadeForaIter < melhorPrioridade))
                    {
                        melhorScore = sc;
                        melhorPos = pos;
                        melhorPrioridade = c.prioridadeForaIter;
                        melhorNome = c.nome;
                    }
                }

                if (melhorPos != null && melhorNome != "Individual")
                {
                    var indivPos = grupo.Select(e => ClampUvTuple(e.UTag, e.VTag)).ToList();
                    int scoreIndiv = ScoreGrupo(indivPos);
                    // A layout replaces the individual positions only when it beats them by at
                    // least 2 points; ties and one-point gains keep what PosicionarIndividual
                    // chose.
                    if (melhorScore < scoreIndiv - 1)
                    {
                        for (int i = 0; i < grupo.Count; i++)
                        {
                            double up = melhorPos[i].u;
                            double vp = melhorPos[i].v;
                            grupo[i].UTag = up;
                            grupo[i].VTag = vp;
                            // The mirror list is updated by element id, so the groups scored after
                            // this one, and the later passes, see the new spots.
                            for (int j = 0; j < tagsPosicionadas.Count; j++)
                            {
                                if (tagsPosicionadas[j].entry.El.Id.ValorId() == grupo[i].El.Id.ValorId())
                                {
                                    tagsPosicionadas[j] = (up, vp, grupo[i]);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lower is better. For each position: 3 per obstacle hit, ignoring the group's own
        /// elements, and, for each tag outside the group, 3 for a real overlap or 1 when within
        /// _espaco of one. Each overlapping pair inside the layout adds 5.
        /// </summary>
        private int ScorePosicoes(List<(double u, double v)> posicoes,
                                   HashSet<long> idsGrupo,
                                   List<(double u, double v, ElementEntry entry)> tagsPosicionadas,
                                   List<ElementEntry> grupo = null)
        {
            var outras = tagsPosicionadas.Where(x => !idsGrupo.Contains(x.entry.El.Id.ValorId())).ToList();
            int score = 0;

            foreach (var (pu, pv) in posicoes)
            {
                score += 3 * ContarConflitos(pu, pv, idsGrupo);

                foreach (var (ou, ov, _) in outras)
                {
                    double dU = Math.Abs(pu - ou), dV = Math.Abs(pv - ov);
                    if (dU < 2 * _meiaU && dV < 2 * _meiaV) score += 3;
                    else if (dU < 2 * _meiaU + _espaco && dV < 2 * _meiaV + _espaco) score += 1;
                }
            }

            for (int i = 0; i < posicoes.Count; i++)
                for (int j = i + 1; j < posicoes.Count; j++)
                    if (Math.Abs(posicoes[i].u - posicoes[j].u) < 2 * _meiaU &&
                        Math.Abs(posicoes[i].v - posicoes[j].v) < 2 * _meiaV)
                        score += 5;

            // PENALIDADE FORTE: tag ficou longe (na vertical) do seu fitting original.
            // Soma 5 por cada vStep de distancia.
            if (grupo != null)
            {
                // Example in paper units: a tag 30 mm below its fitting adds 5 × floor(30 / 12) =
                // 10.
                for (int i = 0; i < posicoes.Count && i < grupo.Count; i++)
                {
                    double dv = Math.Abs(posicoes[i].v - grupo[i].VEl);
                    score += 5 * (int)Math.Floor(dv / _vStep);
                }
            }

            // PENALIDADE HORIZONTAL: tag que se afasta do fitting por mais
            // que offset+meiaU. Soma 2 por cada tagLarg de folga alem do limite.
            if (grupo != null)
            {
                for (int i = 0; i < posicoes.Count && i < grupo.Count; i++)
                {
                    // Example: a tag 40 mm sideways from its fitting exceeds the 17.5 mm limit by
                    // 22.5 mm, and floor(22.5 / 15) = 1 adds 2.
                    double du = Math.Abs(posicoes[i].u - grupo[i].UEl);
                    double limite = _offset + _meiaU;
                    double folga = Math.Max(0, du - limite);
                    score += 2 * (int)Math.Floor(folga / _tagLarg);
                }
            }

            return score;
        }

        /// <summary>
        /// Bins tags into columns by U and, in each column, pushes a tag down until it sits at
        /// least one tag height plus _margem (5.5 mm of paper) below the tag above. Pushes cascade,
        /// because each comparison uses the previous tag's already moved V.
        /// </summary>
        private void DeOverlapGlobal(List<ElementEntry> entries,
                                     List<(double u, double v, ElementEntry entry)> tagsPosicionadas)
        {
            double colDist = 2 * _meiaV + _margem;

            var colunas = new List<List<ElementEntry>>();
            foreach (var entry in entries)
            {
                bool encontrou = false;
                foreach (var col in colunas)
                {
                    // A tag joins the first column whose first member's U is within one tag width;
                    // U itself is never changed here.
                    if (Math.Abs(entry.UTag - col[0].UTag) < 2 * _meiaU)
                    {
                        col.Add(entry);
                        encontrou = true;
                        break;
                    }
                }
                if (!encontrou)
                    colunas.Add(new List<ElementEntry> { entry });
            }

            foreach (var col in colunas)
            {
                if (col.Count < 2) continue;
                col.Sort((a, b) => b.VTag.CompareTo(a.VTag));

                for (int i = 1; i < col.Count; i++)
                {
                    double vAnt = col[i - 1].VTag;
                    double vAtu = col[i].VTag;
                    if (vAnt - vAtu < colDist)
                    {
                        double novoV = vAnt - colDist;
                        // The pushed position is clamped into the view before being stored in both
                        // the entry and the mirror list.
                        ClampUv(col[i].UTag, novoV, out double cu, out double cv);
                        col[i].VTag = cv;
                        for (int j = 0; j < tagsPosicionadas.Count; j++)
                        {
                            if (tagsPosicionadas[j].entry.El.Id.ValorId() == col[i].El.Id.ValorId())
                            {
                                tagsPosicionadas[j] = (col[i].UTag, cv, col[i]);
                                break;
                            }
                        }
                    }
                }
            }
        }

        // ========================= INSERCAO ================================
        private void InserirTags(List<ElementEntry> entries)
        {
            // Symbols are activated in a separate, committed transaction before any tag is
            // created, covering the default and every cached symbol; override-family symbols are
            // activated on demand by ObterSymDaFamilia.
            int ok = 0, err = 0;

            // ETAPA CRITICA: Garantir que TODOS os símbolos de tag do cache
            // estejam ativados. Se não forem ativados, a criação da tag falha.
            using (var tActivate = new Transaction(_doc, "Ativar simbolos tag conexao"))
            {
                tActivate.Start();
                
                if (_tagSymbolPadrao != null && !_tagSymbolPadrao.IsActive)
                    _tagSymbolPadrao.Activate();
                
                foreach (var kv in _cacheSyms)
                {
                    if (kv.Value != null && !kv.Value.IsActive)
                        kv.Value.Activate();
                }
                
                tActivate.Commit();
            }

            using (var t = new Transaction(_doc, "ArtemisX — Taguear Conexoes"))
            {
                t.Start();
                try
                {
                    foreach (var entry in entries)
                    {
                        try
                        {
                            var el = entry.El;
                            // A reference to the whole element is used both to create the tag and
                            // to set its leader elbow; the head point is the computed (u, v)
                            // mapped back at the depth of the element's centre.
                            Reference elRef = new Reference(el);

                            // Posição final de CABEÇA (exatamente a que a logica computou)
                            XYZ ptHead = PtDeUv(entry.UTag, entry.VTag, entry.Center);

                            // Escolher o símbolo correspondente à família/tipo/sistema
                            FamilySymbol symToUse = GetSymParaElemento(entry);
                            
                            // GetSymParaElemento already falls back to the default symbol, so this
                            // second check matters only when no default exists.
                            if (symToUse == null)
                            {
                                symToUse = _tagSymbolPadrao;
                            }

                            if (symToUse == null)
                            {
                                err++;
                                continue;
                            }

                            // Criar com hasLeader=true
                            bool ehAcessorio = el.Category?.BicOf() == BuiltInCategory.OST_PipeAccessory;
                            // Accessories are tagged with the category's default tag type, so the
                            // resolved symbol is not applied to them; fittings are tagged with the
                            // resolved symbol explicitly.
                            var tag = ehAcessorio
                                ? IndependentTag.Create(_doc, _vista.Id, elRef, true,
                                    TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, ptHead)
                                : IndependentTag.Create(_doc,
                                symToUse.Id,
                                _vista.Id,
                                elRef, true,
                                TagOrientation.Horizontal, ptHead);

                            if (tag == null) { err++; continue; }

                            // Registra a tag nas metricas do lote.
                            try { Artemis.BackEnd.Detalhamento.BatchMetrics.RegistrarTag("Conexões", tag); } catch { }

                            // Head position and leader are set again after creation so the head
                            // sits exactly at ptHead.
                            tag.TagHeadPosition = ptHead;
                            tag.HasLeader = true;

                            try
                            {
                                // Leader preso ao elemento.
                                tag.LeaderEndCondition = LeaderEndCondition.Attached;

                                // Cotovelo do leader na coluna (U) do fitting, na altura (V) da tag.
                                var ptElbowFitting = PtDeUv(entry.UEl, entry.VTag, entry.Center);

                                // The elbow lies at the fitting's U and the tag's V, so the leader
                                // runs from the fitting along the view's up direction and then
                                // horizontally to the tag. If the elbow or end condition fails,
                                // the tag keeps its default leader and is still counted as
                                // created.
                                tag.SetLeaderElbow(elRef, ptElbowFitting);
                            }
                            catch { }

                            ok++;
                        }
                        catch { err++; }
                    }
                    // Per-tag failures are counted and skipped; only a failure outside the loop
                    // rolls back all tags and rethrows to Revit.
                    t.Commit();
                }
                catch { t.RollBack(); throw; }
            }
        }

        // ========================= CASAMENTO EM CASCATA ====================
        /// <summary>
        /// Pós-processamento: identifica tags RUINS (mais de DIST_RUIM_MM longe
        /// do seu fitting original) e tenta aproxima-las via deslocamento em cascata:
        ///   1. Percorre os candidatos radiais mais proximos do fitting que a posicao atual.
        ///   2. Se o candidato esta livre, move a tag direto.
        ///   3. Se outra tag ocupa o candidato, empurra-a para um candidato livre dela.
        ///   Itera até nenhum movimento ou ruins * FATOR_MAX_ITERACOES.
        /// </summary>
        private void DeslocamentoCascata(List<ElementEntry> entries,
            List<(double u, double v, ElementEntry entry)> tagsPos)
        {
            // The iteration budget is fixed from the initial bad count: 3 bad tags allow 6
            // iterations.
            var ruinsInicial = IdentificarRuins(entries);
            if (ruinsInicial.Count == 0) return;

            int maxIter = ruinsInicial.Count * FATOR_MAX_ITERACOES;
            int iterGastas = 0;
            int trocasDir = 0;
            int trocasBump = 0;
            var log = new List<string>();

            for (int iter = 0; iter < maxIter; iter++)
            {
                iterGastas = iter + 1;
                // Bad tags are recomputed each iteration, farthest first; at most one move happens
                // per iteration, because the loops break as soon as any tag moves.
                var ruins = IdentificarRuins(entries);
                if (ruins.Count == 0) break;

                bool anyMove = false;
                foreach (var R in ruins)
                {
                    double distAntes = DistMmFolha(R.UTag, R.VTag, R.UEl, R.VEl);

                    foreach (var P in GerarCandidatosRadiais(R)
                        .OrderBy(c => DistMmFolha(c.Item1, c.Item2, R.UEl, R.VEl)))
                    {
                        double distPdaR = DistMmFolha(P.Item1, P.Item2, R.UEl, R.VEl);
                        // Candidates come nearest-first, so the first one that is not at least 0.1
                        // mm of paper closer than the current spot ends the search for this tag.
                        if (distPdaR >= distAntes - 0.1) break;

                        var ignR = new HashSet<long> { R.El.Id.ValorId() };
                        // A candidate must be clear of obstacles, ignoring R's own fitting, and
                        // lie fully inside the view.
                        if (ContarConflitos(P.Item1, P.Item2, ignR) > 0) continue;
                        if (ForaDaVista(P.Item1, P.Item2)) continue;

                        var X = IdentificarBloqueador(P.Item1, P.Item2, R, tagsPos);

                        // DIRETO
                        if (X == null)
                        {
                            MoverTag(R, P.Item1, P.Item2, tagsPos);
                            log.Add($"iter{iter + 1}  DIRETO  {NomeCurto(R),-22} {distAntes,6:F1}mm -> {distPdaR,6:F1}mm");
                            trocasDir++;
                            anyMove = true;
                            break;
                        }

                        // BUMP: empurra o bloqueador para o candidato livre mais proximo dele
                        var concorrentes = tagsPos.Where(t =>
                            t.entry.El.Id.ValorId() != R.El.Id.ValorId() &&
                            t.entry.El.Id.ValorId() != X.El.Id.ValorId()).ToList();
                        // R is added at its target P so that X cannot be pushed onto R's new
                        // position; X itself is skipped in that tag check, while the obstacle
                        // check ignores both elements.
                        concorrentes.Add((P.Item1, P.Item2, R));

                        var candsX = GerarCandidatosRadiais(X)
                            .OrderBy(c => DistMmFolha(c.Item1, c.Item2, X.UEl, X.VEl)).ToList();

                        bool bumped = false;
                        // Spots for X are tried nearest-first to X's own fitting, with no
                        // requirement that X ends closer than before; both tags move only when a
                        // spot for X is found.
                        foreach (var Q in candsX)
                        {
                            var ignPair = new HashSet<long> { R.El.Id.ValorId(), X.El.Id.ValorId() };
                            if (ContarConflitos(Q.Item1, Q.Item2, ignPair) > 0) continue;
                            if (ForaDaVista(Q.Item1, Q.Item2)) continue;
                            if (ConflitaComAlgumaTag(Q.Item1, Q.Item2, concorrentes, new HashSet<long> { X.El.Id.ValorId() })) continue;

                            MoverTag(R, P.Item1, P.Item2, tagsPos);
                            MoverTag(X, Q.Item1, Q.Item2, tagsPos);
                            log.Add($"iter{iter + 1}  BUMP    {NomeCurto(R),-22} {distAntes,6:F1}mm -> {distPdaR,6:F1}mm  (empurrou {NomeCurto(X)})");
                            trocasBump++;
                            bumped = true; anyMove = true;
                            break;
                        }
                        if (bumped) break;
                    }
                    if (anyMove) break;
                }
                // Stops early when a full pass over the bad tags moved nothing.
                if (!anyMove) break;
            }

            if (MOSTRAR_RELATORIO_BUMP)
                MostrarRelatorioBump(ruinsInicial, iterGastas, maxIter, trocasDir, trocasBump, log, entries);
        }

        /// <summary>PASSADA 5: resolve sobreposicoes restantes entre tags.
        /// Para cada tag sobreposta (mais longe do fitting primeiro), escolhe o
        /// candidato radial livre de menor score; sem candidato livre, escolhe o
        /// de menor score considerando penalidades de colisao e de fora da vista.</summary>
        private void ResolverSobreposicaoFinal(List<ElementEntry> entries,
            List<(double u, double v, ElementEntry entry)> tagsPos)
        {
            // The overlap list is built once, from bare tag rectangles with no margin; both tags
            // of an overlapping pair are listed, and a tag stays on the list even if an earlier
            // move in the loop cleared its overlap.
            var sobrepostos = new List<ElementEntry>();
            foreach (var e in entries)
            {
                foreach (var outro in entries)
                {
                    if (e.El.Id.ValorId() == outro.El.Id.ValorId()) continue;
                    if (Math.Abs(e.UTag - outro.UTag) < 2 * _meiaU &&
                        Math.Abs(e.VTag - outro.VTag) < 2 * _meiaV)
                    {
                        sobrepostos.Add(e);
                        break;
                    }
                }
            }
            if (sobrepostos.Count == 0) return;

            // Tags farthest from their fittings are moved first.
            sobrepostos.Sort((x, y) => DistMmFolha(y.UTag, y.VTag, y.UEl, y.VEl)
                                       .CompareTo(DistMmFolha(x.UTag, x.VTag, x.UEl, x.VEl)));

            int resolvidos = 0;
            var log = new List<string>();
            foreach (var e in sobrepostos)
            {
                var candidatos = GerarCandidatosRadiais(e);

                double melhorU = e.UTag, melhorV = e.VTag;
                int melhorScore = int.MaxValue;
                bool achou = false;

                var ignE = new HashSet<long> { e.El.Id.ValorId() };

                // Score de um candidato: conflitos, distancia e penalidades.
                int ScoreCompleto(double cu, double cv, bool batTag, bool foraVista)
                {
                    // The distance table is cumulative: every threshold passed adds its weight, so
                    // 25 mm adds 1 + 2 + 5 + 15 = 23 and 60 mm adds 1 + 2 + 5 + 15 + 60 + 250 =
                    // 333. A tag overlap adds 100000 and leaving the view adds 50000.
                    int sc = 0;
                    sc += 10 * ContarConflitos(cu, cv, ignE);
                    double distMm = DistMmFolha(cu, cv, e.UEl, e.VEl);
                    foreach (var (distThr, weight) in TABELA_DISTANCIA)
                        if (distMm > distThr) sc += weight;
                    if (batTag) sc += 100000;
                    if (foraVista) sc += PESO_FORA_VISTA;
                    return sc;
                }

                // 1) Sem sobrepor nem tag
                foreach (var (cu, cv) in candidatos)
                {
                    // The first pass accepts only candidates that are clear of other tags and
                    // inside the view, scored by obstacles and distance.
                    if (ConflitaComAlgumaTag(cu, cv, tagsPos, ignE)) continue;
                    if (ForaDaVista(cu, cv)) continue;
                    int sc = ScoreCompleto(cu, cv, false, false);
                    if (sc < melhorScore) { melhorScore = sc; melhorU = cu; melhorV = cv; achou = true; }
                }

                // 2) Fallback: menor score entre todos os candidatos, com penalidades
                if (!achou)
                {
                    // GerarCandidatosRadiais always returns 52 points, so this fallback always
                    // picks one, and every listed tag is moved, even to a spot that still
                    // overlaps.
                    foreach (var (cu, cv) in candidatos)
                    {
                        bool batTag = ConflitaComAlgumaTag(cu, cv, tagsPos, ignE);
                        bool foraVista = ForaDaVista(cu, cv);
                        int sc = ScoreCompleto(cu, cv, batTag, foraVista);
                        if (sc < melhorScore)
                        { melhorScore = sc; melhorU = cu; melhorV = cv; achou = true; }
                    }
                }

                if (achou)
                {
                    double distAntes = DistMmFolha(e.UTag, e.VTag, e.UEl, e.VEl);
                    double distDepois = DistMmFolha(melhorU, melhorV, e.UEl, e.VEl);
                    MoverTag(e, melhorU, melhorV, tagsPos);
                    resolvidos++;
                    log.Add($"{NomeCurto(e),-22} {distAntes,6:F1}mm -> {distDepois,6:F1}mm  (score={melhorScore})");
                }
            }
            // The report is built only when MOSTRAR_RELATORIO_BUMP is on and at least one tag was
            // moved.
            if (MOSTRAR_RELATORIO_BUMP && resolvidos > 0)
            {
                System.Text.StringBuilder sbP5 = new System.Text.StringBuilder();
                sbP5.AppendLine($"PASSADA 5 - RESOLVIDAS: {resolvidos} sobrepostos");
                sbP5.AppendLine(new string('=', 50));
                foreach (var s in log) sbP5.AppendLine(s);
                TaskDialog.Show("ArtemisX - Relatorio Passada 5", sbP5.ToString());
            }
        }

        // ========================= HELPERS DE CASCATA ======================

        /// <summary>Tags mais longe que DIST_RUIM_MM do seu fitting, da mais longe para a mais perto.</summary>
        private List<ElementEntry> IdentificarRuins(List<ElementEntry> entries)
        {
            // Distance is measured in paper mm, so the 50 mm threshold keeps its sheet size at any
            // view scale.
            return entries
                .Where(e => DistMmFolha(e.UTag, e.VTag, e.UEl, e.VEl) > DIST_RUIM_MM)
                .OrderByDescending(e => DistMmFolha(e.UTag, e.VTag, e.UEl, e.VEl))
                .ToList();
        }

        /// <summary>Candidatos radiais em torno do fitting:
        /// direita / cima / esquerda / baixo + MAX_ANEIS_RADIAL aneis de 8 posicoes,
        /// raio = offset + max(meiaU, meiaV) + k*PASSO_ANEL para k=1..MAX_ANEIS_RADIAL.</summary>
        private List<(double u, double v)> GerarCandidatosRadiais(ElementEntry e)
        {
            // Returns the 4 nominal spots (right, above, left, below) followed by 6 rings × 8
            // angles, 52 points in all, in that order; callers sort them by distance themselves.
            var cand = new List<(double u, double v)>();
            cand.Add((e.UEl + _offset + _meiaU, e.VEl));
            cand.Add((e.UEl, e.VEl + _offset + _meiaV));
            cand.Add((e.UEl - _offset - _meiaU, e.VEl));
            cand.Add((e.UEl, e.VEl - _offset - _meiaV));
            double r0 = _offset + Math.Max(_meiaU, _meiaV);
            double passoAnel = MmP(PASSO_ANEL_MM);
            for (int k = 1; k <= MAX_ANEIS_RADIAL; k++)
            {
                double r = r0 + k * passoAnel;
                for (int i = 0; i < 8; i++)
                {
                    double ang = i * (Math.PI / 4.0);
                    cand.Add((e.UEl + r * Math.Cos(ang), e.VEl + r * Math.Sin(ang)));
                }
            }
            return cand;
        }

        private double DistMmFolha(double u1, double v1, double u2, double v2)
        {
            double du = u1 - u2, dv = v1 - v2;
            // Model feet to paper mm: 2.46 ft is 750 mm of model, which at 1:50 is 15 mm on paper.
            return Ft2Mm(Math.Sqrt(du * du + dv * dv)) / _escala;
        }

        private ElementEntry IdentificarBloqueador(double u, double v, ElementEntry R,
            List<(double u, double v, ElementEntry entry)> tagsPos)
        {
            foreach (var t in tagsPos)
            {
                // Returns the first tag, in list order, whose bare rectangle overlaps a tag
                // centred at (u, v), skipping R itself; further overlapping tags are not reported.
                if (t.entry.El.Id.ValorId() == R.El.Id.ValorId()) continue;
                if (Math.Abs(u - t.u) < 2 * _meiaU && Math.Abs(v - t.v) < 2 * _meiaV)
                    return t.entry;
            }
            return null;
        }

        private bool ConflitaComAlgumaTag(double u, double v,
            List<(double u, double v, ElementEntry entry)> tagsSim,
            HashSet<long> ignorar)
        {
            foreach (var t in tagsSim)
            {
                // Same bare-rectangle test as IdentificarBloqueador, applied to any list of
                // simulated positions and skipping ids in ignorar.
                if (ignorar.Contains(t.entry.El.Id.ValorId())) continue;
                if (Math.Abs(u - t.u) < 2 * _meiaU && Math.Abs(v - t.v) < 2 * _meiaV)
                    return true;
            }
            return false;
        }

        private void MoverTag(ElementEntry e, double u, double v,
            List<(double u, double v, ElementEntry entry)> tagsPos)
        {
            // Writes the new centre to the entry and to its tuple in tagsPos, matched by element
            // id; Conflitos is set to 0 rather than recounted.
            e.UTag = u; e.VTag = v; e.Conflitos = 0;
            for (int i = 0; i < tagsPos.Count; i++)
                if (tagsPos[i].entry.El.Id.ValorId() == e.El.Id.ValorId())
                { tagsPos[i] = (u, v, e); return; }
        }

        private string NomeCurto(ElementEntry e)
        {
            try
            {
                var nm = e.TipoNome ?? "";
                if (string.IsNullOrEmpty(nm))
                    nm = (_doc.GetElement(e.El.GetTypeId()) as ElementType)?.FamilyName ?? "?";
                // Truncating to 22 characters matches the {,-22} padding in the log lines, so the
                // columns stay aligned.
                return nm.Length > 22 ? nm.Substring(0, 22) : nm;
            }
            catch { return "?"; }
        }
        private static double Ft2Mm(double ft) => UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters);

        private void MostrarRelatorioBump(List<ElementEntry> ruinsInicial,
            int iterGastas, int maxIter, int trocasDir, int trocasBump,
            List<string> log, List<ElementEntry> entries)
        {
            // Builds a text report of the cascade pass; the remaining bad tags are recomputed from
            // the final positions and at most 10 of them are listed.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("ET.08 — DESLOCAMENTO EM CASCATA");
            sb.AppendLine(new string('=', 62));
            sb.AppendLine();
            sb.AppendLine($"Ruins iniciais    : {ruinsInicial.Count} (dist > {DIST_RUIM_MM:F0}mm)");
            sb.AppendLine($"Iteracoes gastas  : {iterGastas} / {maxIter} max");
            sb.AppendLine($"Movimentos DIRETO : {trocasDir}");
            sb.AppendLine($"Movimentos BUMP   : {trocasBump}");
            sb.AppendLine();

            var ruinsFinal = IdentificarRuins(entries);
            sb.AppendLine($"Ruins restantes   : {ruinsFinal.Count}");
            if (ruinsFinal.Count > 0)
            {
                foreach (var e in ruinsFinal.Take(10))
                {
                    double d = DistMmFolha(e.UTag, e.VTag, e.UEl, e.VEl);
                    sb.AppendLine($"    {NomeCurto(e),-22} {d,6:F1}mm");
                }
            }
            sb.AppendLine();

            if (log.Count > 0)
            {
                sb.AppendLine("Log de movimentos:");
                foreach (var l in log) sb.AppendLine("  " + l);
            }

            TaskDialog.Show("ArtemisX - Relatorio ET.08", sb.ToString());
        }

        // ========================= ESTRUTUTA INTERNA =======================
        class ElementEntry
        {
            /// <summary>
            /// Per-element state shared by all passes: the fitting centre and its (u, v), the tag
            /// centre (u, v) that each pass rewrites, and values read once in Execute.
            /// </summary>
            public Element El;
            public XYZ Center;
            public double UEl, VEl;
            /// <summary>
            /// UTag/VTag are in model feet along the view directions, like UEl/VEl; InserirTags
            /// converts them back to a model point with PtDeUv around Center.
            /// </summary>
            public double UTag, VTag;
            public int Conflitos;
            public string Lado;
            public string SistemaConectado;
            public string TipoNome;
            public double Criticidade;
        }

        class ObstaculoRect
        {
            /// <summary>
            /// Axis-aligned rectangle in view (u, v) feet; Id holds the owning element's id value,
            /// so conflict checks can skip a tag's own fitting or the members of a group.
            /// </summary>
            public double UMin, VMin, UMax, VMax;
            public long Id;
        }
    }
}
