/*
 * Sets up the Sketchfab (.glb) export window on ExportColoridoWindowBase. It supplies the title,
 * subtitle, file extension, save-dialog filter and button colour. Both export modes, by system and
 * by family, go to PipelineExportGlb along with the base's IncluirVinculos flag. The document-only
 * constructor picks the 3D view itself.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Artemis.Exportar.IFCColorido;         // SistemaInfo, TipoTuboInfo
using Artemis.Exportar.Sketchfab;           // PipelineExportGlb

namespace Artemis.FrontEnd.Exportar
{
    /// <summary>
    /// Janela de exportação para Sketchfab (.glb). Compartilha o visual da janela IFC Colorido via
    /// <see cref="ExportColoridoWindowBase"/>.
    /// </summary>
    public class SketchfabWindow : ExportColoridoWindowBase
    {
        public SketchfabWindow(Document doc, View3D view3D)
            : base(doc, view3D) { }

        /// <summary>
        /// The resolved view can be null if the document is null or no usable 3D view is found; the
        /// base receives it either way.
        /// </summary>
        public SketchfabWindow(Document doc)
            : base(doc, _ResolverView3D(doc)) { }

        // Usa a vista ativa se for 3D; senão, a primeira vista 3D que não seja template.
        private static View3D _ResolverView3D(Document doc)
        {
            if (doc == null) return null;
            try
            {
                // The active view wins only when it is a 3D view and not a template; otherwise the
                // first non-template View3D in collector order is used.
                if (doc.ActiveView is View3D v && !v.IsTemplate) return v;
                foreach (View3D cand in new FilteredElementCollector(doc).OfClass(typeof(View3D)))
                    if (!cand.IsTemplate) return cand;
            }
            catch { }
            // Any exception during the lookup is swallowed and also ends up here as null.
            return null;
        }

        // ---- Hooks ------------------------------------------------------

        protected override string TituloJanela => "Exportar para Sketchfab (.glb)";
        protected override string SubtituloJanela => "Revise as cores por sistema ou por família e exporte.";

        protected override string ExtensaoArquivo => ".glb";
        /// <summary>
        /// The filter is in "description|pattern" form, matching the ".glb" extension above.
        /// </summary>
        protected override string FiltroSaveDialog => "Arquivo GLB (*.glb)|*.glb";
        protected override string HexCorBotaoExportar => "#7355C8"; // roxo da marca Sketchfab

        /// <summary>
        /// Returns whatever the pipeline returns; the same holds for the family overload below.
        /// </summary>
        protected override bool ExecutarPorSistema(Document doc, View3D view,
                                                   List<SistemaInfo> sistemas,
                                                   string caminho, System.Action<string> onLog)
            => PipelineExportGlb.ExecutarPorSistema(doc, view, sistemas, caminho, onLog, IncluirVinculos);

        protected override bool ExecutarPorFamilia(Document doc, View3D view,
                                                   List<TipoTuboInfo> tipos,
                                                   string caminho, System.Action<string> onLog)
            => PipelineExportGlb.ExecutarPorFamilia(doc, view, tipos, caminho, onLog, IncluirVinculos);
    }
}
