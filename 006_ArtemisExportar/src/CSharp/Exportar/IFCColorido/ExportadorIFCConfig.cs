/*
 * Builds Revit IFC export options and runs Document.Export to write one IFC file, taking the
 * settings either from a flat JSON template or from an IFCExportConfig object. Both public entry
 * points check their arguments, split the output path into folder and file name, create the folder
 * when needed, fill the options, restrict them to the given 3D view and then hand over to
 * _ExecutarExport. The template route reads only top-level key/value pairs with a small regex
 * parser and copies a fixed list of keys. The config route writes a named option for every config
 * property. A single rejected option is swallowed, so it does not stop the export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Exportador IFC customizado — aplica configurações lidas de um template JSON
    /// ou de uma IFCExportConfig (psets, classificações, endereço, georreferência, etc.).
    /// </summary>
    public static class ExportadorIFCConfig
    {
        // Fallback de path do template JSON (só usado se o caller não passar caminho)
        public const string TEMPLATE_JSON_DEFAULT =
            @"C:\Users\usuario\OneDrive\0. Norvovio\0. Projetos\000. Arquivos Base\Configuração de IFC - Exportar - Materiais.json";

        /// <summary>
        /// Exporta o 3D do modelo como IFC aplicando as configurações
        /// lidas do template JSON indicado (se fornecido).
        /// </summary>
        public static bool Exportar(Document doc, View3D vista3D, string caminhoIfcSaida,
            Action<string> onLog = null, string caminhoTemplateJson = null)
        {
            // Argument errors are the only exceptions that reach the caller; export errors come
            // back as false.
            if (doc == null) throw new ArgumentNullException("doc");
            if (string.IsNullOrWhiteSpace(caminhoIfcSaida))
                throw new ArgumentException("Caminho IFC de saida e obrigatorio.", "caminhoIfcSaida");

            // Document.Export takes folder and name separately, so "C:\out\modelo.ifc" becomes
            // folder "C:\out" and name "modelo"; the extension is dropped.
            string pasta = Path.GetDirectoryName(caminhoIfcSaida);
            string arquivo = Path.GetFileNameWithoutExtension(caminhoIfcSaida);
            if (!Directory.Exists(pasta)) Directory.CreateDirectory(pasta);

            IFCExportOptions opts = new IFCExportOptions();

            // Only null falls back to the constant path; an empty string is passed on and makes
            // _AplicarTemplate return false.
            string pathTemplate = caminhoTemplateJson ?? TEMPLATE_JSON_DEFAULT;
            // This is false only when the file is missing or cannot be read; a readable file with
            // no matching keys still counts as applied.
            bool jsonAplicado = _AplicarTemplate(opts, pathTemplate, onLog);

            // Fallback: se JSON ilegível, aplicar defaults mínimos
            if (!jsonAplicado)
            {
                // These four values are the minimum defaults; IFC2x3CV2 is also the version the
                // template route picks when the JSON has no usable IFCVersion.
                opts.FileVersion = IFCVersion.IFC2x3CV2;
                opts.SpaceBoundaryLevel = 0;
                opts.WallAndColumnSplitting = false;
                opts.ExportBaseQuantities = true;
                if (onLog != null) onLog("[IFC] Usando defaults (IFC2x3 CV2.0) — template JSON nao aplicado.");
            }

            // This is set after the template so the view filter always follows the argument; with
            // a null view no filter is set.
            if (vista3D != null) opts.FilterViewId = vista3D.Id;

            return _ExecutarExport(doc, pasta, arquivo, opts, caminhoIfcSaida, onLog);
        }

        /// <summary>
        /// Versão que aceita uma IFCExportConfig específica (presets built-in ou
        /// customizadas pelo usuário).
        /// </summary>
        public static bool ExportarComConfig(Document doc, View3D vista3D, string caminhoIfcSaida,
            Action<string> onLog, IFCExportConfig config)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            if (config == null) throw new ArgumentNullException("config");
            if (string.IsNullOrWhiteSpace(caminhoIfcSaida))
                throw new ArgumentException("Caminho IFC de saida e obrigatorio.", "caminhoIfcSaida");

            string pasta = Path.GetDirectoryName(caminhoIfcSaida);
            string arquivo = Path.GetFileNameWithoutExtension(caminhoIfcSaida);
            if (!Directory.Exists(pasta)) Directory.CreateDirectory(pasta);

            IFCExportOptions opts = new IFCExportOptions();
            // The four typed properties and all named options come from the config here; the view
            // filter is set separately on the next line.
            _AplicarConfig(opts, config, vista3D, onLog);
            if (vista3D != null) opts.FilterViewId = vista3D.Id;

            // The log shows the raw version code and the LOD enum value, not the mapped IFCVersion
            // or the tessellation number.
            if (onLog != null) onLog(string.Format("[IFC] Config aplicada: '{0}' (versao {1}, LOD {2}).",
                config.Nome, config.VersaoIFC, config.NivelDetalhe));

            return _ExecutarExport(doc, pasta, arquivo, opts, caminhoIfcSaida, onLog);
        }

        private static bool _ExecutarExport(Document doc, string pasta, string arquivo,
            IFCExportOptions opts, string caminhoCompleto, Action<string> onLog)
        {
            try
            {
                // Export reports failure either by returning false or by throwing; both paths log
                // and return false, so no exception leaves this method.
                if (!doc.Export(pasta, arquivo, opts))
                {
                    if (onLog != null) onLog("[IFC] Falha na exportacao: " + caminhoCompleto);
                    return false;
                }
                if (onLog != null) onLog("[IFC] Exportado: " + caminhoCompleto);
                return true;
            }
            catch (Exception ex)
            {
                if (onLog != null) onLog("[IFC] Falha na exportacao: " + ex.Message);
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Helpers comuns: mapeamento de enums e aplicadores genéricos
        // ---------------------------------------------------------------
        private static void _AplicarConfig(IFCExportOptions opts, IFCExportConfig c,
            View3D vista3D, Action<string> onLog)
        {
            // Copies every config field into the options, four of them through typed properties
            // and the rest as string options. Numbers use the invariant culture so decimals are
            // written with a dot whatever the machine locale, for example 0.75 and not "0,75".
            CultureInfo inv = CultureInfo.InvariantCulture;

            opts.FileVersion = _MapVersao(c.VersaoIFC);
            opts.SpaceBoundaryLevel = c.LimitesEspaco;
            opts.WallAndColumnSplitting = c.DividirParedesColunasDutosPorNivel;
            opts.ExportBaseQuantities = c.ExportarQuantidadesBase;

            // The phase option is only added for a positive id; otherwise no phase is passed.
            if (c.FaseIdInt > 0)
            {
                try { opts.AddOption("ActivePhaseId", c.FaseIdInt.ToString(inv)); } catch { }
            }
            _Opt(opts, "ExchangeRequirement", c.RequisitoIntercambio);
            // Enum settings are written as their integer value, not their name.
            _Opt(opts, "IFCFileType", ((int)c.TipoArquivo).ToString(inv));
            // Unlike the other string settings, which _Opt always writes (null as ""), the
            // category mapping key is left out entirely when empty.
            if (!string.IsNullOrEmpty(c.CaminhoMapeamentoCategoria))
                _Opt(opts, "CategoryMappingTableName", c.CaminhoMapeamentoCategoria);

            _Opt(opts, "FileHeaderOrganization", c.HeaderOrganizacao);
            _Opt(opts, "FileHeaderAddress", c.HeaderEnderecoOrganizacao);
            _Opt(opts, "FileHeaderAuthor", c.HeaderAutor);
            _Opt(opts, "FileHeaderAuthorization", c.HeaderAutorizacao);
            _Opt(opts, "FileHeaderApplication", c.HeaderAplicacao);

            _Opt(opts, "ProjectAddressLine1", c.EndLinha1);
            _Opt(opts, "ProjectAddressLine2", c.EndLinha2);
            _Opt(opts, "ProjectAddressCity", c.EndCidade);
            _Opt(opts, "ProjectAddressState", c.EndEstado);
            _Opt(opts, "ProjectAddressPostal", c.EndCEP);
            _Opt(opts, "ProjectAddressCountry", c.EndPais);
            _Opt(opts, "ProjectAddressPurpose", c.EndProposito);
            _OptBool(opts, "AssignAddressToSite", c.EndAtribuirAoSite);
            _OptBool(opts, "AssignAddressToBuilding", c.EndAtribuirAoBuilding);

            _Opt(opts, "ExportLinkedFiles", ((int)c.ArquivosVinculados).ToString(inv));
            _OptBool(opts, "VisibleElementsOfCurrentView", c.SomenteElementosVisiveisNaVista);
            _OptBool(opts, "ExportRoomsInView", c.ExportarAmbientesAreasEmVistas3D);
            _OptBool(opts, "IncludeSteelElements", c.IncluirElementosDeAco);
            _OptBool(opts, "Export2DElements", c.ExportarElementosDaPlanta2D);
            _OptBool(opts, "ExportCeilingGrids", c.ExportarEixosDoForro);

            _OptBool(opts, "ExportInternalRevitPropertySets", c.ExportarPsetsDoRevit);
            _OptBool(opts, "ExportIFCCommonPropertySets", c.ExportarPsetsComunsIFC);
            _OptBool(opts, "ExportMaterialPsets", c.ExportarPsetsDoMaterial);
            _OptBool(opts, "ExportSchedulesAsPsets", c.ExportarTabelasComoPsets);
            _OptBool(opts, "ExportSpecificSchedules", c.ExportarSomenteTabelasTituloIFC);
            _OptBool(opts, "ExportUserDefinedPsets", c.ExportarPsetsDoUsuario);
            _OptBool(opts, "UseTypePropertiesInInstacePSets", c.PermitirPropriedadesTipoEmPsetsInstancia);
            _Opt(opts, "ExportUserDefinedPsetsFileName", c.CaminhoPsetsDoUsuario);
            _OptBool(opts, "ExportUserDefinedParameterMapping", c.ExportarTabelaMapeamentoParametro);
            _Opt(opts, "ExportUserDefinedParameterMappingFileName", c.CaminhoTabelaMapeamentoParametro);

            _Opt(opts, "ClassificationName", c.ClassificacaoNome);
            _Opt(opts, "ClassificationSource", c.ClassificacaoFonte);
            _Opt(opts, "ClassificationEdition", c.ClassificacaoEdicao);
            _Opt(opts, "ClassificationEditionDate", c.ClassificacaoDataEdicao);
            _Opt(opts, "ClassificationLocation", c.ClassificacaoLocal);
            _Opt(opts, "ClassificationFieldName", c.ClassificacaoCampo);

            // For example Medio maps to 0.75, and "R" writes it as "0.75".
            double lod = _MapLod(c.NivelDetalhe);
            _Opt(opts, "TessellationLevelOfDetail", lod.ToString("R", inv));

            _OptBool(opts, "ExportPartsAsBuildingElements", c.ExportarPecasComoElementosConstrucao);
            _OptBool(opts, "ExportSolidModelRep", c.PermitirModeloSolidoMisto);
            _OptBool(opts, "UseActiveViewGeometry", c.UsarVistaAtivaAoCriarGeometria);
            _OptBool(opts, "UseFamilyAndTypeNameForReference", c.UsarNomeTipoFamiliaParaReferencia);
            _OptBool(opts, "Use2DRoomBoundaryForVolume", c.UsarLimites2DParaVolumeAmbiente);
            _OptBool(opts, "IncludeSiteElevation", c.IncluirElevacaoIFCSite);
            _OptBool(opts, "StoreIFCGUID", c.ArmazenarIFCGUIDNoElemento);
            _OptBool(opts, "ExportBoundingBox", c.ExportarCaixaDelimitadora);
            _OptBool(opts, "UseOnlyTriangulation", c.ManterSuavizacaoComoTriangulacao);
            _OptBool(opts, "UseTypeNameOnlyForIfcType", c.UsarSomenteNomeDoTipoParaIFCType);
            _OptBool(opts, "UseVisibleRevitNameAsEntityName", c.UsarNomeVisivelDoRevitComoIFCEntity);
            _OptBool(opts, "ExportHostAsSingleEntity", c.SempreExportarPisosTelhadosUnicaEntidade);
            _OptBool(opts, "OwnerHistoryLastModified", c.DefinirUltimaModificacaoComoAutor);
            _OptBool(opts, "ExportBarsInUniformSetsAsSeparateIFCEntities", c.ExportarBarrasVergalhoesUniformesSeparadas);

            // A null or empty list writes no ExcludeFilter key; otherwise names are joined with
            // semicolons, e.g. ["IfcSpace","IfcGrid"] becomes "IfcSpace;IfcGrid".
            if (c.EntidadesIFCExcluidas != null && c.EntidadesIFCExcluidas.Count > 0)
            {
                _Opt(opts, "ExcludeFilter", string.Join(";", c.EntidadesIFCExcluidas));
            }
            _Opt(opts, "SitePlacement", ((int)c.LocalDoProjeto).ToString(inv));
            _Opt(opts, "GeoRefEPSGCode", c.GeoRefCodigoEPSG);
            _Opt(opts, "GeoRefCRSName", c.GeoRefCRSNome);
            _Opt(opts, "GeoRefCRSDesc", c.GeoRefCRSDescricao);
            _Opt(opts, "GeoRefGeodeticDatum", c.GeoRefDatumGeodesico);
            // "R" formatting keeps enough digits for the coordinate to parse back to the same
            // double.
            _Opt(opts, "GeoRefEastings", c.GeoRefEastings.ToString("R", inv));
            _Opt(opts, "GeoRefNorthings", c.GeoRefNorthings.ToString("R", inv));
            _Opt(opts, "GeoRefOrthogonalHeight", c.GeoRefElevacao.ToString("R", inv));
            _Opt(opts, "GeoRefAngleTN", c.GeoRefAnguloNorte.ToString("R", inv));
        }

        /// <summary>
        /// Turns the stored numeric version code into an IFCVersion: 10 gives IFC4, 11 and 26 give
        /// IFC4DTV, 21 gives IFC2x3CV2 and 25 gives IFC4RV. Any other code, including 0, falls back
        /// to IFC2x3CV2 without warning.
        /// </summary>
        private static IFCVersion _MapVersao(int v)
        {
            switch (v)
            {
                case 10: return IFCVersion.IFC4;
                case 11: return IFCVersion.IFC4DTV;
                case 21: return IFCVersion.IFC2x3CV2;
                case 25: return IFCVersion.IFC4RV;
                case 26: return IFCVersion.IFC4DTV;
                default: return IFCVersion.IFC2x3CV2;
            }
        }

        /// <summary>
        /// Gives the tessellation fraction written to TessellationLevelOfDetail; an enum value
        /// outside the four listed cases gets 0.5, the same as Baixo.
        /// </summary>
        private static double _MapLod(IFCTessellationLOD lod)
        {
            switch (lod)
            {
                case IFCTessellationLOD.ExtraBaixo: return 0.25;
                case IFCTessellationLOD.Baixo: return 0.5;
                case IFCTessellationLOD.Medio: return 0.75;
                case IFCTessellationLOD.Alto: return 1.0;
                default: return 0.5;
            }
        }

        /// <summary>
        /// A null value is turned into "" so the key is still added. Any exception from AddOption
        /// is ignored, so a rejected key leaves the other options untouched.
        /// </summary>
        private static void _Opt(IFCExportOptions opts, string k, string v)
        {
            if (v == null) v = "";
            try { opts.AddOption(k, v); } catch { }
        }
        private static void _OptBool(IFCExportOptions opts, string k, bool v)
        {
            // Booleans are always written as lowercase "true" or "false".
            try { opts.AddOption(k, v ? "true" : "false"); } catch { }
        }

        /// <summary>
        /// Reads the template file and applies the version, the three typed properties and a fixed
        /// list of named options. It returns false only for a blank path, a missing file or a read
        /// error. A file that parses to no keys still returns true, with FileVersion set to
        /// IFC2x3CV2.
        /// </summary>
        private static bool _AplicarTemplate(IFCExportOptions opts, string pathJson, Action<string> onLog)
        {
            if (string.IsNullOrWhiteSpace(pathJson) || !File.Exists(pathJson))
            {
                if (onLog != null) onLog("[IFC] Template JSON nao encontrado: " + pathJson);
                return false;
            }

            string raw;
            try { raw = File.ReadAllText(pathJson); }
            catch (Exception ex)
            {
                if (onLog != null) onLog("[IFC] Falha lendo template JSON: " + ex.Message);
                return false;
            }

            var kv = _ParseFlatJson(raw);

            string v;
            int versao;
            // The version must be an integer code passed through _MapVersao; a missing key or
            // non-numeric text gives IFC2x3CV2.
            if (kv.TryGetValue("IFCVersion", out v) && int.TryParse(v, out versao))
                opts.FileVersion = _MapVersao(versao);
            else opts.FileVersion = IFCVersion.IFC2x3CV2;

            // A non-integer SpaceBoundaries value is skipped and leaves the default from the
            // options constructor.
            if (kv.TryGetValue("SpaceBoundaries", out v))
                { int iv; if (int.TryParse(v, out iv)) opts.SpaceBoundaryLevel = iv; }
            if (kv.TryGetValue("SplitWallsAndColumns", out v))
                opts.WallAndColumnSplitting = _AsBool(v);
            if (kv.TryGetValue("ExportBaseQuantities", out v))
                opts.ExportBaseQuantities = _AsBool(v);

            // Only these keys are copied, and as the raw text from the JSON; e.g.
            // "TessellationLevelOfDetail": 0.5 is added as "0.5", and a JSON null is added as the
            // text "null".
            foreach (string key in new string[] {
                "ExportInternalRevitPropertySets", "ExportIFCCommonPropertySets", "ExportMaterialPsets",
                "Export2DElements", "VisibleElementsOfCurrentView", "UseActiveViewGeometry",
                "TessellationLevelOfDetail", "StoreIFCGUID", "ExportBoundingBox",
                "UseOnlyTriangulation", "IncludeSteelElements", "IncludeSiteElevation",
                "ExportSolidModelRep", "UseFamilyAndTypeNameForReference", "Use2DRoomBoundaryForVolume"
            })
            {
                _CopyOption(opts, kv, key);
            }

            return true;
        }

        // ---------------------------------------------------------------
        // JSON parsing flat (somente o primeiro nível do objeto)
        // ---------------------------------------------------------------
        private static Dictionary<string, string> _ParseFlatJson(string raw)
        {
            // Keys are matched ignoring case, and a repeated key keeps its last value. The first
            // pass keeps only characters at brace depth 1. For {"a":1,"b":{"c":2}} this gives
            // {"a":1,"b":}, so only "a" is found and nested keys are dropped.
            Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int depth = 0;
            StringBuilder sb = new StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                // An opening brace deeper than level 1 is dropped together with everything until
                // its matching closing brace.
                if (c == '{') { depth++; if (depth != 1) continue; sb.Append(c); continue; }
                if (c == '}') { if (depth == 1) sb.Append(c); depth--; continue; }
                if (depth == 1) sb.Append(c);
            }
            string flat = sb.ToString();
            // A value is a quoted string with no inner quote, an integer or decimal, true, false
            // or null; array values match none of these, so their keys are skipped.
            var rx = new Regex(@"""([^""]+)""\s*:\s*(""[^""]*""|-?[0-9]+(?:\.[0-9]+)?|true|false|null)", RegexOptions.Singleline);
            foreach (Match m in rx.Matches(flat))
            {
                string k = m.Groups[1].Value;
                string val = m.Groups[2].Value;
                // Surrounding quotes are removed, but escape sequences inside the string are kept
                // as written.
                if (val.Length >= 2 && val[0] == '"' && val[val.Length - 1] == '"')
                    val = val.Substring(1, val.Length - 2);
                dict[k] = val;
            }
            return dict;
        }

        private static void _CopyOption(IFCExportOptions opts, Dictionary<string, string> kv, string key)
        {
            string v;
            // Absent keys are not added, so the option keeps whatever the exporter uses by
            // default.
            if (kv.TryGetValue(key, out v))
                { try { opts.AddOption(key, v); } catch { } }
        }
        private static bool _AsBool(string v)
        {
            // "true" and "false" are matched in any case and "1" counts as true; any other text,
            // including "0" or "yes", is false.
            if (string.IsNullOrEmpty(v)) return false;
            if (v.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return v == "1";
        }
    }
}
