/*
 * Builds the Renomear window, which renames views or sheets in bulk from a name template. The
 * chosen target decides which placeholders are listed. "Pré-visualizar" asks
 * RenomearAction.Preview for the current and new name of each item and stores that list in _itens.
 * "Aplicar" hands the same list to RenomearAction.Aplicar inside one transaction. _itens is the
 * state shared by the two buttons, and it is emptied whenever the target changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ProdutividadeArtemis.Renomear;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Renomear: escolhe o alvo e o modelo com placeholders, mostra a prévia (atual → novo)
    /// e aplica os novos nomes.</summary>
    public class RenomearModerna : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// Last preview result. _Aplicar passes exactly this list to RenomearAction.Aplicar. It is
        /// emptied by _AtualizarPlaceholders when the target changes, but editing the template text
        /// leaves it as it is.
        /// </summary>
        private List<ItemRenomeacao> _itens = new List<ItemRenomeacao>();

        private ComboBox _cbAlvo;
        private TextBox _txtTemplate;
        private TextBlock _lblPlaceholders;
        private ListBox _lstPreview;

        public RenomearModerna(Document doc)
        {
            _doc = doc;
            // _Montar must run first, because _AtualizarPlaceholders reads _cbAlvo and writes
            // _lblPlaceholders and _lstPreview, which only exist after the layout is built.
            _Montar();
            _AtualizarPlaceholders();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Renomear",
                "Renomeia vistas, pranchas e detalhes em lote a partir de um modelo.", out StackPanel rodape);

            StackPanel cfg = JanelaProdutividade.Card(corpo, "Modelo de nome");
            _cbAlvo = JanelaProdutividade.Campo(cfg, "O que renomear", ProdutividadeUI.ComboBoxModerno());
            JanelaProdutividade.Item(_cbAlvo, "Nome da vista", AlvoRenomeacao.NomeVista);
            JanelaProdutividade.Item(_cbAlvo, "Título no carimbo", AlvoRenomeacao.TituloNoCarimbo);
            JanelaProdutividade.Item(_cbAlvo, "Número do detalhe na prancha", AlvoRenomeacao.DetalheNaPrancha);
            JanelaProdutividade.Item(_cbAlvo, "Nome da prancha", AlvoRenomeacao.NomePrancha);
            JanelaProdutividade.Item(_cbAlvo, "Número da prancha", AlvoRenomeacao.NumeroPrancha);
            // A new target has different placeholders, and its old preview no longer applies, so
            // both are refreshed together.
            _cbAlvo.SelectionChanged += (s, e) => _AtualizarPlaceholders();
            _txtTemplate = JanelaProdutividade.Campo(cfg, "Modelo (ex.: {nivel} - {tipo})", ProdutividadeUI.TextBoxModerno("{nome}"));
            _lblPlaceholders = JanelaProdutividade.Texto();
            _lblPlaceholders.Foreground = ProdutividadeUI.TextoDica();
            cfg.Children.Add(_lblPlaceholders);

            StackPanel prev = JanelaProdutividade.Card(corpo, "Prévia");
            _lstPreview = new ListBox { Height = 300, FontSize = 12, Background = ProdutividadeUI.BgCard(), Foreground = ProdutividadeUI.Texto() };
            prev.Children.Add(_lstPreview);

            Button btnPrev = ProdutividadeUI.BotaoPrimario("Pré-visualizar", 160);
            btnPrev.Click += (s, e) => _Preview();
            Button btn = ProdutividadeUI.BotaoVerde("Aplicar", 160);
            btn.Click += (s, e) => _Aplicar();
            rodape.Children.Add(btnPrev);
            rodape.Children.Add(btn);
        }

        /// <summary>
        /// Each item's value was stored as an AlvoRenomeacao by the Item calls in _Montar, so the
        /// selected value is cast straight back to the enum.
        /// </summary>
        private AlvoRenomeacao _Alvo() => (AlvoRenomeacao)JanelaProdutividade.Selecionado(_cbAlvo);

        private void _AtualizarPlaceholders()
        {
            try
            {
                // Joins the fixed placeholders for the target with the parameter names found in
                // the document. Distinct keeps one entry for any name that shows up in both lists.
                List<string> todos = RenomearAction.ListarPlaceholders(_Alvo())
                    .Concat(RenomearAction.ListarParametrosDisponiveis(_doc, _Alvo())).Distinct().ToList();
                _lblPlaceholders.Text = "Disponíveis: " + string.Join("  ", todos);
                // Dropping the preview here stops a list built for the previous target from being
                // applied to the new one.
                _itens.Clear();
                _lstPreview.Items.Clear();
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }

        private void _Preview()
        {
            try
            {
                // Replaces the stored list as a whole, so the list and the ListBox always show the
                // same preview.
                _itens = RenomearAction.Preview(_doc, _Alvo(), _txtTemplate.Text);
                _lstPreview.Items.Clear();
                foreach (ItemRenomeacao it in _itens)
                    _lstPreview.Items.Add(it.NomeAtual + "  →  " + it.NomeNovo + "    (" + it.Detalhe + ")");
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }

        private void _Aplicar()
        {
            try
            {
                // If no preview exists yet, one is built from the current template, so Aplicar
                // works without pressing "Pré-visualizar" first.
                if (_itens.Count == 0) _Preview();
                int feitos;
                // All renames run in one Revit transaction. If RenomearAction.Aplicar throws,
                // Commit is never reached, disposing the transaction rolls it back, and the catch
                // reports the error.
                using (Transaction t = new Transaction(_doc, "Artemis - Renomear"))
                {
                    t.Start();
                    feitos = RenomearAction.Aplicar(_doc, _Alvo(), _itens);
                    t.Commit();
                }
                // Reports renamed items against items in the list, for example "7 de 10", when
                // some items are not renamed.
                JanelaProdutividade.Concluido(feitos + " de " + _itens.Count + " item(ns) renomeado(s).");
                // Rebuilds the preview from the updated model, so the list shows the state after
                // renaming.
                _Preview();
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }
    }
}
