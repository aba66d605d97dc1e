using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Artemis.FrontEnd.Produtividade;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Secoes;

namespace Artemis.FrontEnd.Suporte
{
    /// <summary>
    /// Janela de Contato do Suporte Artemis (UI C#/WPF nativo, sem HTML).
    /// Chrome da marca + <c>ScrollViewer</c> + conteudo montado pela
    /// secao Contato.
    /// </summary>
    public class ContatoSuporteWindow : Window
    {
        /// <summary>
        /// Sets the window's title and size, then the minimum size below which the Contato layout
        /// is not allowed to shrink.
        /// </summary>
        public ContatoSuporteWindow()
        {
            ProdutividadeUI.ConfigurarJanela(this, "Suporte",
                                              largura: 1180,
                                              altura: 800);
            MinWidth  = 1000;
            MinHeight = 680;
            
            var root = ProdutividadeUI.MontarChrome(this);
            // Row 0 sizes to the header. Row 1 takes the remaining height, so the ScrollViewer
            // gets a bounded height and its vertical bar can appear.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Header (reaproveita: idioma visual unico com Produtividade/Templates).
            var header = ProdutividadeUI.MontarHeader(this,
                                                       "Suporte Artemis",
                                                       "Fale com a equipe — escolha o canal que preferir");
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // Conteudo: secao Contato.
            var conteudo = new ContatoPage().GetContent();
            // With horizontal scrolling disabled, the content is measured at the viewport width,
            // so it wraps instead of growing sideways.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding    = new Thickness(28, 22, 28, 24),
                Background = ProdutividadeUI.BgJanela(),
                Content    = conteudo,
            };
            Grid.SetRow(scroll, 1);
            root.Children.Add(scroll);

            // Esc fecha a janela (consistente com Produtividade).
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
        }

        // Centraliza a janela sobre a janela do Revit ao abrir. SourceInitialized garante
        // que a HWND ja existe quando a janela e posicionada.
        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Centering errors are swallowed so the window still opens at its default position.
            try { Artemis.FrontEnd.Shared.RevitWindowCentering.CentralizarNoRevit(this); }
            catch { }
        }
    }
}
