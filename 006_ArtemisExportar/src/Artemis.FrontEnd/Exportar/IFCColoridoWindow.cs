/*
 * Supplies the IFC-specific titles, file filter, button visibility and export routes for the
 * shared colored-export window. It holds one IFC export configuration, picked and cloned when the
 * window is built and replaceable through the configuration editor. At export time the linked-file
 * option is applied to that configuration, which is then passed with the systems or pipe types to
 * the matching pipeline method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Artemis.Exportar.IFCColorido;

namespace Artemis.FrontEnd.Exportar
{
    /// <summary>
    /// Janela de pré-visualização e exportação de IFC com coloração por sistema / família.
    /// </summary>
    public class IFCColoridoWindow : ExportColoridoWindowBase
    {
        /// <summary>
        /// Null when no configuration was listed or loading threw; exports then fall back to a new
        /// default configuration.
        /// </summary>
        private IFCExportConfig _configIFC;

        public IFCColoridoWindow(Document doc, View3D view3D) : base(doc, view3D)
        {
            _ResolverConfigPadrao();
        }

        /// <summary>
        /// The base receives whatever view _ResolverView3D finds, which may be null.
        /// </summary>
        public IFCColoridoWindow(Document doc) : base(doc, _ResolverView3D(doc))
        {
            _ResolverConfigPadrao();
        }

        private void _ResolverConfigPadrao()
        {
            try
            {
                List<IFCExportConfig> configs = IFCConfigRepository.Listar();
                // Prefers the first configuration whose name starts with "Artemis", otherwise the
                // first in the list; an empty list leaves null.
                _configIFC = configs.FirstOrDefault(c => c.Nome != null && c.Nome.StartsWith("Artemis")) ?? configs.FirstOrDefault();
                // Later changes, such as the linked-file setting, are made on the object Clone
                // returns.
                if (_configIFC != null) _configIFC = _configIFC.Clone();
            }
            catch { _configIFC = null; }
        }

        private static View3D _ResolverView3D(Document doc)
        {
            if (doc == null) return null;
            try
            {
                // An active non-template 3D view wins; otherwise the first non-template View3D in
                // the document, and any exception yields null.
                if (doc.ActiveView is View3D v && !v.IsTemplate) return v;
                foreach (View3D cand in new FilteredElementCollector(doc).OfClass(typeof(View3D)))
                    if (!cand.IsTemplate) return cand;
            }
            catch { }
            return null;
        }

        protected override string TituloJanela => "Exportar IFC Colorido";
        protected override string SubtituloJanela => "Revise as cores por sistema ou por família e exporte.";
        protected override string ExtensaoArquivo => ".ifc";
        protected override string FiltroSaveDialog => "Arquivo IFC (*.ifc)|*.ifc";
        protected override string HexCorBotaoExportar => "#7355C8";

        protected override bool MostrarBotaoConfigIFC => true;
        protected override bool MostrarBotaoQrCode => false;

        protected override void OnAbrirConfigIFC()
        {
            try
            {
                var win = new IFCConfigWindow(_configIFC) { Owner = this };
                // The current configuration is kept when the dialog is cancelled or returns no
                // selection.
                if (win.ShowDialog() == true && win.ConfigSelecionada != null)
                    _configIFC = win.ConfigSelecionada;
            }
            catch (Exception exc)
            {
                MessageBox.Show(this, "Não foi possível abrir o editor de configurações:\n" + exc.Message, "ArtemisX", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override bool ExecutarPorSistema(Document doc, View3D view, List<SistemaInfo> sistemas, string caminho, Action<string> onLog)
        {
            IFCExportConfig cfg = _ConfigComVinculos();
            return PipelineExportIFCColorido.ExecutarPorSistema(doc, view, sistemas, caminho, onLog, cfg);
        }

        protected override bool ExecutarPorFamilia(Document doc, View3D view, List<TipoTuboInfo> tipos, string caminho, Action<string> onLog)
        {
            IFCExportConfig cfg = _ConfigComVinculos();
            return PipelineExportIFCColorido.ExecutarPorFamilia(doc, view, tipos, caminho, onLog, cfg);
        }

        private IFCExportConfig _ConfigComVinculos()
        {
            // A stored configuration is changed in place, so the link choice stays on _configIFC;
            // a new default is built on each call and never stored.
            IFCExportConfig c = _configIFC ?? new IFCExportConfig();
            c.ArquivosVinculados = IncluirVinculos ? IFCLinkedFileExport.ExportarTodos : IFCLinkedFileExport.NaoExportar;
            return c;
        }
    }
}
