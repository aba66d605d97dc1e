/*
 * Builds a tutorial library view with two rows of filter chips (categories and levels) above a
 * panel of tutorial cards, and rebuilds the cards whenever a filter changes. Category chips allow
 * several choices at once, and an empty set means no category filter. Level chips allow one choice
 * at a time. _Renderizar reads both filter fields, lists the matching tutorials from the index and
 * sends card clicks back to the owning window. The whole tree is built once, and GetContent
 * returns that same root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Suporte.Componentes;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Suporte.Secoes
{
    public class BibliotecaPage
    {
        private readonly IndiceConteudo _indice;
        private readonly CentralSuporteWindow _janela;
        private readonly StackPanel _root;
        private WrapPanel _wrapCards;

        // Estado dos filtros
        private readonly HashSet<string> _categoriasAtivas = new HashSet<string>();
        private string _nivelAtivo = "Todos";

        public BibliotecaPage(IndiceConteudo indice, CentralSuporteWindow janela)
        {
            _indice = indice;
            _janela = janela;
            _root   = new StackPanel();
            _Build();
        }

        public UIElement GetContent() => _root;

        private void _Build()
        {
            // ── Filtro: Categorias ────────────────────────────────────────
            _root.Children.Add(_RotuloFiltro("FILTRAR POR CATEGORIA"));

            var wrapCats = new WrapPanel { Margin = new Thickness(0, 0, 0, 16) };

            // The reserved Id "_todos" is what _AtualizarChipsCategoria tests to light this chip
            // only while no category is selected. It starts active because the set starts empty.
            var chipTodas = new ChipCategoriaControl(
                new CategoriaInfo { Id = "_todos", Nome = "Todas", CorClaro = "#7355C8", CorEscuro = "#7355C8" }, true);
            chipTodas.Clicado += _ =>
            {
                _categoriasAtivas.Clear();
                _AtualizarChipsCategoria(wrapCats);
                _Renderizar();
            };
            wrapCats.Children.Add(chipTodas);

            foreach (var cat in _indice.Categorias)
            {
                var chip = new ChipCategoriaControl(cat, false);
                // A click toggles the chip's Id, so a second click deselects it. Removing the last
                // Id empties the set, which turns "Todas" back on and stops filtering by category.
                chip.Clicado += id =>
                {
                    if (_categoriasAtivas.Contains(id)) _categoriasAtivas.Remove(id);
                    else                                _categoriasAtivas.Add(id);
                    _AtualizarChipsCategoria(wrapCats);
                    _Renderizar();
                };
                wrapCats.Children.Add(chip);
            }
            _root.Children.Add(wrapCats);

            // ── Filtro: Nível ─────────────────────────────────────────────
            _root.Children.Add(_RotuloFiltro("NIVEL"));
            var wrapNivel = new WrapPanel { Margin = new Thickness(0, 0, 0, 20) };
            foreach (var nivel in new[] { "Todos", "Iniciante", "Intermediario", "Avancado" })
            {
                var c2 = new ChipCategoriaControl(
                    new CategoriaInfo { Id = nivel, Nome = nivel,
                        CorClaro = ArtemisTheme.BotaoPrimarioHex,
                        CorEscuro = ArtemisTheme.AccentHex }, nivel == "Todos");
                // The level chips act as single-select: the click replaces _nivelAtivo, then only
                // the chip whose CategoriaId equals the clicked Id stays active.
                c2.Clicado += id =>
                {
                    _nivelAtivo = id;
                    // Atualiza estado visual dos chips de nivel
                    foreach (ChipCategoriaControl child in wrapNivel.Children.OfType<ChipCategoriaControl>())
                        child.Ativo = child.CategoriaId == id;
                    _Renderizar();
                };
                wrapNivel.Children.Add(c2);
            }
            _root.Children.Add(wrapNivel);

            // ── Grid de cards ─────────────────────────────────────────────
            _wrapCards = new WrapPanel { Margin = new Thickness(0, 4, 0, 20) };
            _root.Children.Add(_wrapCards);
            // _wrapCards must be assigned before this first render, because _Renderizar clears and
            // refills it.
            _Renderizar();
        }

        /// <summary>
        /// Only changes the chips' look from _categoriasAtivas. Callers must still call _Renderizar
        /// to update the cards.
        /// </summary>
        private void _AtualizarChipsCategoria(WrapPanel wrap)
        {
            foreach (ChipCategoriaControl child in wrap.Children.OfType<ChipCategoriaControl>())
            {
                if (child.CategoriaId == "_todos")
                    child.Ativo = _categoriasAtivas.Count == 0;
                else
                    child.Ativo = _categoriasAtivas.Contains(child.CategoriaId);
            }
        }

        /// <summary>
        /// For example, with categories {A, B} and level "Iniciante", a tutorial stays only if its
        /// Categoria is A or B and its Nivel is exactly "Iniciante".
        /// </summary>
        private void _Renderizar()
        {
            _wrapCards.Children.Clear();
            var filtrados = _indice.Tutoriais
                .Where(t => (_categoriasAtivas.Count == 0 || _categoriasAtivas.Contains(t.Categoria))
                         && (_nivelAtivo == "Todos" || t.Nivel == _nivelAtivo))
                .ToList();

            // The message goes into the same panel as the cards, so the next render's Clear
            // removes it.
            if (filtrados.Count == 0)
            {
                _wrapCards.Children.Add(new TextBlock
                {
                    Text       = "Nenhum tutorial encontrado com esses filtros.",
                    FontSize   = 13,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin     = new Thickness(4, 20, 0, 20)
                });
                return;
            }

            // Destaques primeiro, depois ordem de titulo
            var ordenados = filtrados
                .OrderByDescending(x => x.Destaque)
                .ThenBy(x => x.Titulo);

            foreach (var tutorial in ordenados)
            {
                // If no category has a matching Id, catInfo is the default value and is passed to
                // the card unchanged.
                var catInfo = _indice.Categorias.FirstOrDefault(c => c.Id == tutorial.Categoria);
                var card = new CartaoTutorialControl(tutorial, catInfo);
                // The card passes its tutorial back, and the window decides how to open it.
                card.Clicado += tt => _janela.AbrirTutorial(tt);
                _wrapCards.Children.Add(card);
            }
        }

        private TextBlock _RotuloFiltro(string nome) => new TextBlock
        {
            Text       = nome,
            FontSize   = 10,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = ArtemisTheme.TextoDicaBrush,
            Margin     = new Thickness(2, 0, 0, 8)
        };
    }
}
