/*
 * Runs as a Revit external command that tags vertical pipe columns in the active view through a
 * fixed chain of steps: check the view, load the tag family, collect the pipes, drop those already
 * tagged, number them, load the family's dimensions, map obstacles, group the pipes, choose a
 * layout, resolve overlaps, and insert the tags. The partial class keeps the view, scale, axes,
 * family choice and tag sizes in instance fields, so each later step depends on the earlier ones
 * having filled them. Each step is bracketed by BatchLog lines, and memory is checked before any
 * work begins. An early exit returns Cancelled, while any exception is logged and returns Failed
 * with a message.
 */
using Artemis.Acesso;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;

namespace DetalharColunas
{


    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Each warning and error flag only takes effect through _Mostrar, which also requires
        /// MOSTRAR_AVISOS_GERAL, so with that set to false none of these flags opens a dialog from
        /// Execute.
        /// </summary>
        const bool AVISO_NENHUM_TUBO_ATIVO = true;
        const bool AVISO_TODOS_TAGUEADOS_ATIVO = false; // SEMPRE ainda eh avisado, indo ou nao pra prox etapa
        const bool ERRO_VISTA_INVALIDA_ATIVO = true;
        const bool ERRO_VISTA_3D_BLOQUEADA_ATIVO = true;
        const bool ERRO_FAMILIA_NAO_ENCONTRADA_ATIVO = true;
        const bool AVISO_FAMILIA_FALLBACK_ATIVO = true;
        const bool RELATORIO_BUMP_ATIVO = false;
        const bool RELATORIO_BUMP_GARANTIA_ATIVO = false; // avisa se algo desviou da prevista
        const bool DEBUG_OBSTACULOS = true;               // SEMPRE ATIVO
        const bool MOSTRAR_AVISOS_GERAL = false;
        const bool LAYOUT_FORCADO = true;
        public const bool ABRIR_VISTAS_APOS_DETALHAR = false;
        const string AVISO_NENHUM_TUBO_TITULO = "Aviso";
        const string AVISO_NENHUM_TUBO_MSG = "Nenhum tubo encontrado para taguear.";

        const string AVISO_TODOS_TAGUEADOS_TITULO = "Aviso";
        const string AVISO_TODOS_TAGUEADOS_MSG = "Todos os tubos ja possuem tag.";

        const string ERRO_VISTA_INVALIDA_TITULO = "Erro";
        const string ERRO_VISTA_INVALIDA_MSG = "Abra uma vista valida (Planta, Corte, Elevacao, 3D, etc).";
        const string ERRO_VISTA_3D_BLOQUEADA_TITULO = "Erro";
        const string ERRO_VISTA_3D_BLOQUEADA_MSG = "A vista 3D precisa estar com orientacao bloqueada.";

        const string ERRO_FAMILIA_NAO_ENCONTRADA_TITULO = "Erro";
        const string ERRO_FAMILIA_NAO_ENCONTRADA_MSG = "Nenhuma familia de anotacao encontrada.";

        const string AVISO_FAMILIA_FALLBACK_TITULO = "Aviso";

        Document _doc;
        UIDocument _uidoc;
        View _view;
        /// <summary>
        /// _escala and _ehPlanta are logged once VerificarVista succeeds, and _ehPlanta later picks
        /// which overlap resolver ET.09 runs.
        /// </summary>
        int _escala;
        XYZ _right, _up;
        BoundingBoxXYZ _sectionBox;
        Transform _sbTransform;
        double? _planZMin;
        double? _planZMax;
        bool _ehPlanta;

        // === SELEÇÃO DE FAMÍLIA (preferência externa + fallback) ===
        const string FAM_PREFERIDA = "Anotacao_Coluna_Norvovio";
        string _famExterna = null;                       // Preferência externa (Prefs.Anotacao.FamiliaColunasPlantas)
        Dictionary<string, string> _tiposExternos = null; // Override de tipo por disciplina (Prefs.Anotacao.TipoColunasDisciplinas)
        const string NOMENCLATURA_DEFAULT = "C";         // Fallback de nomenclatura quando CD.NomenclaturaPrefixo vazio
        string _famEfetiva = null;                       // Família efetiva (externa ou fallback)
        Dictionary<string, string> _tiposEfetivos = null; // Tipos efetivos (externos ou fixo)
        const string DISCIPLINA_PADRAO = "Esgoto";       // Disciplina válida quando NomenclaturaPrefixo está '?' ou vazio
        FamilySymbol _tipoUnico = null;

        const double COMP_MIN_VERT = 1.0;

        // Tipos de objeto
        const int CAT_TUBO = (int)BuiltInCategory.OST_PipeCurves;
        const int CAT_FITTING = (int)BuiltInCategory.OST_PipeFitting;
        const int CAT_FIXTURE = (int)BuiltInCategory.OST_PlumbingFixtures;

        const string KEYWORD_ACESSORIO = "gaveta";
        const int MAX_STEPS = 100;

        // ET.05 / ET.06 — dimensões da família
        const bool ET05_DIM_DA_FAMILIA = true;
        const bool ET05_DIM_PADRAO = true;
        const double OFFSET_LATERAL_MM = 10;     // padding padrão entre obstáculos
        const double V_STEP_MM = 12;     // passo vertical padrão (descida por colisão em planta)
        const double PASSO_DESCIDA_MM = 3;
        const double MARGEM_CONFLITO_MM = 0.5;    // tolerância (mm) ao detectar sobreposição (evita falsos positivos por arredondamento)
        const double LIMITE_FAM_MM = 1000;     // largura/altura máxima da família (mm)
        /// <summary>
        /// With V_STEP_MM at 12, 50 attempts allow at most 600 mm of downward shift.
        /// </summary>
        const int MAX_TENTATIVAS = 50;     // altura máx -- 50 passos x 12mm
        const int PESO_FORA_VISTA = 50000;     // penalidade por sair dos limites (descarta candidato forte)
        const int MAX_ANEIS_RADIAL = 6;        // 6 anéis x 15mm = 90mm de raio máx
        const double PASSO_ANEL_MM = 15;     // raio de cada anel (mm)
        const double DIST_RUIM_MM = 50;
        const int FATOR_MAX_ITERACOES = 2;
        double _tagLarg, _tagAltura, _meiaU, _meiaV;
        double _offset, _vStep, _passo, _margem, _espaco;

        // ET.06.2.2 Mapear Obstaculos — sub-flags individuais por categoria
        const bool ET05_OBS_TUBOS = true;   // tubos do ET.04 via LocationCurve
        const bool ET05_OBS_CONEXOES = true;   // conexões
        const bool ET05_OBS_HIDROSSANITARIAS = true;   // sanitary fixtures (Caixa Sifonada, ralos, etc)
        const bool ET05_OBS_TAGS_COLUNAS = true;   // tags ET.06.1 / ET.06.2
        const bool ET05_OBS_TAGS_TUBOS = true;   // tags ET.06.3
        const bool ET05_OBS_TAGS_PECAS_HIDRO = true;    // tags ET.06.4
        const bool ET05_OBS_ANOTACOES_E_TEXTOS = true;  // GenAnno + TextNote
        const bool ET05_OBS_COTAS = true;   // Dimension (cotas) na vista
        const bool ET05_OBS_SIMBOLOS_ANOTACAO = true;   // AnnotationSymbol
        const bool ET05_OBS_USAR_RENDER_MEASURE = true;

        // Desligar/capar modelos na vista atual: false = DESLIGADO.
        const bool ET05_OBS_CORTES = true;   // ViewSection (cortes)
        const bool ET05_OBS_ELEVACOES = true;   // ViewElevation (elevações)

        // === DEBUG LOGGING POR-ELEMENTO (ET.06.2.2) ===
        const bool ET05_OBS_IDS_PLANTA = true;
        const bool ET05_DEBUG_LOG_ELEMENTOS = true;    // LIGADO: imprime no log cada elemento
        const bool ET05_OBS_HIDRAULICOS = true;   // PipeFitting + FamilyInstance
        const bool ET05_OBS_ANOTACOES = true;    // IndependentTag

        // Cache do viewport em coordenadas U/V.
        (double m1, double m2, double m3, double m4)? _viewUv;

        // Mapa ElementId -> View.
        Dictionary<long, View> _mapaViewerParaView;
        (double w, double h)? _cacheDimsCalloutHead;
        bool _cacheDimsCalloutHeadComputado = false;
        const double TOL_GRUPO_M = 0.5;

        /// <summary>
        /// Returns true only when both the global switch and the individual flag are on; with
        /// MOSTRAR_AVISOS_GERAL false it returns false for every flag.
        /// </summary>
        static bool _Mostrar(bool flagIndividual)
        {
            return MOSTRAR_AVISOS_GERAL && flagIndividual;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // The document is taken from the active UI document, so the command works on
                // whichever view and model are open when it is invoked.
                _uidoc = commandData.Application.ActiveUIDocument;
                _doc = _uidoc.Document;

                {
                    // The view name is read inside its own try with a "?" fallback, so a missing
                    // or failing view cannot stop the log from starting.
                    string _viewName = "?";
                    try { _viewName = _uidoc?.ActiveView?.Name ?? "?"; } catch { }
                    BatchLog.Iniciar($"05.1 Detalhar Colunas -- Vista: {_viewName}");
                }
                // Memory is logged at start, after obstacle mapping, and at the end, so growth
                // across the heaviest step can be compared in the log.
                BatchLog.LogMemoria("inicio");

                // Se memoria estiver em estado critico, pula esta vista inteira
                // em vez de tentar trabalhar (que causaria OOM em seguida).
                if (Artemis.BackEnd.Detalhamento.BatchLog.VerificarMemoriaCritica(200))
                {
                    // Forcing a heavy GC before returning Cancelled leaves memory freed for
                    // whatever runs next in the batch.
                    Artemis.BackEnd.Detalhamento.BatchLog.Log("  [ABORT] Memoria critica detectada antes de iniciar a vista — pulando 05.1");
                    Artemis.BackEnd.Detalhamento.BatchLog.ForcarGcPesado();
                    return Result.Cancelled;
                }

                BatchLog.Log("  ET.02 VerificarVista -- inicio");
                // The view check runs first because later steps rely on the scale, plan flag and
                // view fields it is logged as having set.
                if (!VerificarVista())
                {
                    BatchLog.Log("  ET.02 VerificarVista -- vista invalida, cancelado");
                    return Result.Cancelled;
                }
                BatchLog.Log($"  ET.02 VerificarVista -- ok (escala=1:{_escala}, ehPlanta={_ehPlanta})");

                BatchLog.Log("  ET.03 CarregarFamiliaTag -- inicio");
                // A missing family cancels quietly, with a log entry only and no dialog.
                if (!CarregarFamiliaTag())
                {
                    // Silencioso quando família ausente.
                    BatchLog.Log("  ET.03 CarregarFamiliaTag -- familia nao encontrada, cancelado");
                    return Result.Cancelled;
                }
                BatchLog.Log($"  ET.03 CarregarFamiliaTag -- ok (familia='{_famEfetiva}')");

                BatchLog.Log("  ET.04 ColetarTubosVerticais -- inicio");
                var tubos = ColetarTubosVerticais();
                BatchLog.Log($"  ET.04 ColetarTubosVerticais -- fim ({tubos.Count} tubos)");

                // No pipes ends the command as Cancelled, and the dialog here never appears while
                // _Mostrar returns false.
                if (tubos.Count == 0)
                {
                    if (Detalhamento._Mostrar(Detalhamento.AVISO_NENHUM_TUBO_ATIVO))
                    {
                        TaskDialog.Show(Detalhamento.AVISO_NENHUM_TUBO_TITULO, Detalhamento.AVISO_NENHUM_TUBO_MSG);
                    }
                    BatchLog.Log("  ET.04 -- nenhum tubo, cancelado");
                    return Result.Cancelled;
                }

                // The pipes that remain still to be tagged drive every later step, and tubos is
                // not used again after this point.
                var tubosUnicos = FiltrarJaTagueados(tubos);
                BatchLog.Log($"  ET.04 FiltrarJaTagueados -- {tubosUnicos.Count} tubos para taguear (de {tubos.Count})");

                // When every pipe is already tagged, the obstacles are still loaded, mapped and
                // drawn, and the result is Succeeded rather than Cancelled.
                if (tubosUnicos.Count == 0)
                {
                    BatchLog.Log("  ET.04 -- todos ja tagueados, mas DEBUG_OBSTACULOS=true → desenhando obstaculos");
                    // Em modo DEBUG: mapeia + desenha mesmo sem tubos para taguear
                    try
                    {
                        // Dimensions are loaded before obstacles are mapped, the same order as in
                        // the main path.
                        CarregarDimensoesFamilia();
                        MapearObstaculos();
                        DesenharObstaculosDebug();
                    }
                    catch (Exception exDbg)
                    {
                        // Errors in this debug-only path are logged and swallowed, so they do not
                        // turn the result into Failed.
                        BatchLog.LogErro("DEBUG_OBSTACULOS sem tagueamento", exDbg);
                    }
                    return Result.Succeeded;
                }

                BatchLog.Log("  ET.05 NumerarColunas -- inicio");
                // Numbering runs before any sizing or positioning.
                NumerarColunas(tubosUnicos);
                BatchLog.Log("  ET.05 NumerarColunas -- fim");

                // ET.06 split
                BatchLog.Log("  ET.06.2.1 CarregarDimensoesFamilia -- inicio");
                CarregarDimensoesFamilia();
                BatchLog.Log("  ET.06.2.1 CarregarDimensoesFamilia -- fim");

                BatchLog.Log("  ET.06.2.2 MapearObstaculos -- inicio");
                MapearObstaculos();
                BatchLog.Log("  ET.06.2.2 MapearObstaculos -- fim");
                BatchLog.LogMemoria("pos-MapearObstaculos");

                // DEBUG: desenha obstáculos
                DesenharObstaculosDebug();

                // This list is never filled in this method because individual placement is
                // skipped, so every later step receives it empty.
                var placedIndividuais = new List<(double extU, double extV, TuboEntry entry)>();
                // Sorts by vPipe in descending order, for example values 8, 2 and 5 come out as 8,
                // 5, 2, and every later step walks them in that order.
                tubosUnicos.Sort((a, b) => b.vPipe.CompareTo(a.vPipe));

                // PosicionarIndividual pulado -- LAYOUT_FORCADO.
                BatchLog.Log("  ET.06.1 PosicionarIndividual -- PULADO (LAYOUT_FORCADO=true)");

                BatchLog.Log("  ET.07 OrganizarGrupos -- inicio");
                // The grouping result may be null, which is why the log line falls back to a count
                // of 0.
                var grupos = OrganizarGrupos(tubosUnicos, placedIndividuais);
                BatchLog.Log($"  ET.07 OrganizarGrupos -- fim ({grupos?.Count ?? 0} grupos)");

                BatchLog.Log("  ET.08 SelecionarLayout -- inicio");
                SelecionarLayout(grupos, placedIndividuais);
                BatchLog.Log("  ET.08 SelecionarLayout -- fim");

                // ET.09 dispatch: planta -> Bump (DeslocamentoCascata + ResolverSobreposicaoFinal).
                //            outros -> DeOverlapGlobal.
                if (_ehPlanta)
                {
                    BatchLog.Log("  ET.09 Bump (DeslocamentoCascata + ResolverSobreposicaoFinal) -- inicio");
                    // The cascade shift runs first and the final overlap resolution second, over
                    // the same pipe and placed lists.
                    DeslocamentoCascata(tubosUnicos, placedIndividuais);
                    ResolverSobreposicaoFinal(tubosUnicos, placedIndividuais);
                    BatchLog.Log("  ET.09 Bump -- fim");
                }
                else
                {
                    BatchLog.Log("  ET.09 DeOverlapGlobal -- inicio");
                    DeOverlapGlobal(tubosUnicos, placedIndividuais);
                    BatchLog.Log("  ET.09 DeOverlapGlobal -- fim");
                }

                // Debug tags and leaders are drawn after positions are settled and before the real
                // tags are inserted.
                DesenharTagsDebug(tubosUnicos);
                DesenharLeadersDebug(tubosUnicos);

                BatchLog.Log("  ET.06 InserirTags -- inicio");
                // Insertion is the last step, so every position it uses has already passed through
                // layout and overlap resolution.
                InserirTags(tubosUnicos);
                BatchLog.Log("  ET.06 InserirTags -- fim");

                BatchLog.LogMemoria("fim");
                BatchLog.Log("  [OK] Resultado: Succeeded");
                return Result.Succeeded;
            }
            catch (OutOfMemoryException exOOM)
            {
                BatchLog.LogErro("OOM em 05.1", exOOM);
                BatchLog.ForcarGcPesado();
                BatchLog.LogMemoria("pos-OOM");
                // The message assignment is wrapped in a try so that a failure while setting it
                // cannot escape the handler and replace the Failed result.
                try { message = "OutOfMemoryException em 05.1 -- vista pulada (ver batch_detalhamento.log)"; } catch { }
                return Result.Failed;
            }
            catch (Exception ex)
            {
                BatchLog.LogErro("Excecao em 05.1", ex);
                // The exception text is passed back through message, which Revit shows when the
                // command returns Failed.
                try { message = "Excecao em 05.1: " + ex.Message; } catch { }
                return Result.Failed;
            }
        }
    }
}
