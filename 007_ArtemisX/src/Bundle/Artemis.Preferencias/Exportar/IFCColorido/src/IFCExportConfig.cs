/*
 * Holds one mutable set of IFC export choices: naming, file format, header owner data, address,
 * IFC version and interoperability flags, content, property and advanced toggles, classification,
 * site placement, detail level, excluded entities and georeferencing. Every property has a public
 * setter, and most start with a default, so a new instance can be used as is.
 * PipelineExportIFCColorido passes a non-null instance to ExportadorIFCConfig.ExportarComConfig.
 * Clone gives an editable, independent copy to build a variant from.
 */
using System.Collections.Generic;

namespace Artemis.Exportar.IFCColorido
{
    // Configuração de exportação IFC.
    public class IFCExportConfig
    {
        // ── Gerenciamento ───────────────────────────────────────────────────
        public bool IsBuiltIn { get; set; } = false;
        /// <summary>
        /// Placeholder name for a new configuration; Clone keeps the name as it is, so a copy
        /// carries its source's name until it is renamed.
        /// </summary>
        public string Nome { get; set; } = "Nova configuração";
        public string Descricao { get; set; } = "";

        // ── Formato ─────────────────────────────────────────────────────────
        public IFCFileFormat TipoArquivo { get; set; }

        // ── Proprietário ────────────────────────────────────────────────────
        public string HeaderOrganizacao { get; set; } = "";
        public string HeaderEnderecoOrganizacao { get; set; } = "";
        public string HeaderAutor { get; set; } = "";
        public string HeaderAutorizacao { get; set; } = "";
        /// <summary>
        /// Unlike the other header fields, which start empty, the application field starts filled
        /// in.
        /// </summary>
        public string HeaderAplicacao { get; set; } = "ArtemisX";

        // ── Endereço ────────────────────────────────────────────────────────
        public string EndLinha1 { get; set; } = "";
        public string EndLinha2 { get; set; } = "";
        public string EndCidade { get; set; } = "";
        public string EndEstado { get; set; } = "";
        public string EndCEP { get; set; } = "";
        /// <summary>
        /// The only address field with a non-empty default.
        /// </summary>
        public string EndPais { get; set; } = "Brasil";
        public string EndProposito { get; set; } = "";

        // ── Versão e interoperabilidade ──────────────────────────────────────
        public int VersaoIFC { get; set; } = 21;
        /// <summary>
        /// The exchange requirement is kept as free text rather than an enum, so any value set here
        /// is passed on without checking.
        /// </summary>
        public string RequisitoIntercambio { get; set; } = "NotDefined";
        public bool IncluirElementosDeAco { get; set; } = true;
        public int LimitesEspaco { get; set; } = 0;
        public bool DividirParedesColunasDutosPorNivel { get; set; } = false;
        public bool EndAtribuirAoSite { get; set; } = false;
        public bool EndAtribuirAoBuilding { get; set; } = false;

        public string CaminhoMapeamentoCategoria { get; set; } = "";
        /// <summary>
        /// The phase is kept as a plain int rather than an ElementId, starting at -1.
        /// </summary>
        public int FaseIdInt { get; set; } = -1;

        /// <summary>
        /// This property has no initializer, so a new instance holds the type's default value until
        /// a caller sets it.
        /// </summary>
        public IFCLinkedFileExport ArquivosVinculados { get; set; }

        // ── Conteúdo do arquivo ──────────────────────────────────────────────
        public bool SomenteElementosVisiveisNaVista { get; set; } = false;
        public bool ExportarAmbientesAreasEmVistas3D { get; set; } = false;
        public bool ExportarElementosDaPlanta2D { get; set; } = false;
        public bool ExportarEixosDoForro { get; set; } = false;

        // ── Propriedades ─────────────────────────────────────────────────────
        public bool ExportarPsetsDoRevit { get; set; } = false;
        public bool ExportarPsetsComunsIFC { get; set; } = true;
        public bool ExportarQuantidadesBase { get; set; } = true;
        public bool ExportarPsetsDoMaterial { get; set; } = true;
        public bool ExportarTabelasComoPsets { get; set; } = false;
        public bool ExportarSomenteTabelasTituloIFC { get; set; } = false;
        public bool ExportarPsetsDoUsuario { get; set; } = false;
        /// <summary>
        /// This path is only meaningful together with ExportarPsetsDoUsuario; nothing here checks
        /// that the two agree.
        /// </summary>
        public string CaminhoPsetsDoUsuario { get; set; } = "";
        public bool PermitirPropriedadesTipoEmPsetsInstancia { get; set; } = false;
        public bool ExportarTabelaMapeamentoParametro { get; set; } = false;
        /// <summary>
        /// Paired with ExportarTabelaMapeamentoParametro in the same way as the user property set
        /// path above.
        /// </summary>
        public string CaminhoTabelaMapeamentoParametro { get; set; } = "";
        public bool ExportarPecasComoElementosConstrucao { get; set; } = false;

        // ── Opções avançadas ─────────────────────────────────────────────────
        public bool PermitirModeloSolidoMisto { get; set; } = false;
        public bool UsarVistaAtivaAoCriarGeometria { get; set; } = false;
        public bool UsarNomeTipoFamiliaParaReferencia { get; set; } = false;
        public bool UsarLimites2DParaVolumeAmbiente { get; set; } = false;

        public bool IncluirElevacaoIFCSite { get; set; } = false;
        public bool ArmazenarIFCGUIDNoElemento { get; set; } = false;
        public bool ExportarCaixaDelimitadora { get; set; } = false;
        public bool ManterSuavizacaoComoTriangulacao { get; set; } = false;
        public bool UsarSomenteNomeDoTipoParaIFCType { get; set; } = false;
        public bool UsarNomeVisivelDoRevitComoIFCEntity { get; set; } = false;
        public bool SempreExportarPisosTelhadosUnicaEntidade { get; set; } = false;
        public bool DefinirUltimaModificacaoComoAutor { get; set; } = false;
        public bool ExportarBarrasVergalhoesUniformesSeparadas { get; set; } = false;

        // ── Classificação ────────────────────────────────────────────────────
        public string ClassificacaoNome { get; set; } = "";
        public string ClassificacaoFonte { get; set; } = "";
        public string ClassificacaoEdicao { get; set; } = "";
        /// <summary>
        /// The edition date is kept as text, with no parsing or format check.
        /// </summary>
        public string ClassificacaoDataEdicao { get; set; } = "";
        public string ClassificacaoLocal { get; set; } = "";
        public string ClassificacaoCampo { get; set; } = "";

        // ── Configurações avançadas ──────────────────────────────────────────
        public IFCSitePlacement LocalDoProjeto { get; set; }
        public IFCTessellationLOD NivelDetalhe { get; set; } = IFCTessellationLOD.Baixo;
        /// <summary>
        /// The list starts non-null because Clone copies it through the List constructor, which
        /// throws ArgumentNullException if a caller has set this property to null.
        /// </summary>
        public List<string> EntidadesIFCExcluidas { get; set; } = new List<string>();

        // ── Georreferenciamento ──────────────────────────────────────────────
        public double GeoRefEastings { get; set; } = 0.0;
        public double GeoRefNorthings { get; set; } = 0.0;
        public double GeoRefElevacao { get; set; } = 0.0;
        public double GeoRefAnguloNorte { get; set; } = 0.0;
        /// <summary>
        /// The EPSG code is stored as a string, and the offsets and angle above are raw doubles
        /// with no unit conversion here.
        /// </summary>
        public string GeoRefCodigoEPSG { get; set; } = "";
        public string GeoRefCRSNome { get; set; } = "";
        public string GeoRefCRSDescricao { get; set; } = "";
        public string GeoRefDatumGeodesico { get; set; } = "";

        // ── Clone ────────────────────────────────────────────────────────────
        public IFCExportConfig Clone()
        {
            // MemberwiseClone copies values and string references, but the clone would still share
            // the same List instance as the source.
            var clone = (IFCExportConfig)MemberwiseClone();
            // A new list gives the clone its own copy. For example, adding "IfcFurniture" to the
            // clone leaves the source's exclusions unchanged.
            clone.EntidadesIFCExcluidas = new List<string>(EntidadesIFCExcluidas);
            // A copy is always user-editable, even when it is made from a built-in configuration.
            clone.IsBuiltIn = false;
            return clone;
        }
    }
}
