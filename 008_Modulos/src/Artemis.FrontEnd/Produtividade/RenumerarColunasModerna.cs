/*
 * Builds the Renumerar Colunas window, which writes a numbered sequence with a prefix into a
 * chosen parameter of the tagged columns. _Carregar runs once, at construction. It collects the
 * columns into _colunas and fills the parameter list with candidate names. "Renumerar" then reads
 * the parameter, order, prefix and start number. It sorts _colunas with
 * RenumerarColunasAction.Ordenar and writes the values inside one transaction. _colunas is not
 * collected again after writing, so repeated runs reuse the columns found when the window opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ProdutividadeArtemis;
using ProdutividadeArtemis.RenumerarColunas;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Renumerar Colunas: escolhe o parâmetro, a ordem, o prefixo e o número inicial e grava
    /// a sequência nas colunas (tubos verticais etiquetados).</summary>
    public class RenumerarColunasModerna : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// Columns found when the window opened. Every _Aplicar call sorts this same list.
        /// </summary>
        private List<ColunaDetectada> _colunas = new List<ColunaDetectada>();

        private TextBlock _lblResumo;
        private ComboBox _cbParametro;
        private ComboBox _cbOrdem;
        private TextBox _txtPrefixo;
        private TextBox _txtInicio;

        public RenumerarColunasModerna(Document doc)
        {
            _doc = doc;
            _Montar();
            _Carregar();
        }

        private void _Montar()
        {
            StackPanel corpo = JanelaProdutividade.Montar(this, "Renumerar Colunas",
                "Grava uma sequência (prefixo + número) num parâmetro das colunas etiquetadas.", out StackPanel rodape);

            StackPanel card = JanelaProdutividade.Card(corpo, "Colunas");
            _lblResumo = JanelaProdutividade.Texto();
            card.Children.Add(_lblResumo);

            StackPanel cfg = JanelaProdutividade.Card(corpo, "Numeração");
            _cbParametro = JanelaProdutividade.Campo(cfg, "Parâmetro de destino", ProdutividadeUI.ComboBoxModerno());
            _cbOrdem = JanelaProdutividade.Campo(cfg, "Ordem", ProdutividadeUI.ComboBoxModerno());
            // The order choices store OrdemRenumeracao values, which _Aplicar casts back from the
            // selected item.
            JanelaProdutividade.Item(_cbOrdem, "X, depois Y", OrdemRenumeracao.XY);
            JanelaProdutividade.Item(_cbOrdem, "Y, depois X", OrdemRenumeracao.YX);
            JanelaProdutividade.Item(_cbOrdem, "Por nível (elevação), depois X e Y", OrdemRenumeracao.PorNivel);
            _txtPrefixo = JanelaProdutividade.Campo(cfg, "Prefixo", ProdutividadeUI.TextBoxModerno(""));
            _txtInicio = JanelaProdutividade.Campo(cfg, "Número inicial", ProdutividadeUI.TextBoxNumerico("1"));

            Button btn = ProdutividadeUI.BotaoVerde("Renumerar", 160);
            btn.Click += (s, e) => _Aplicar();
            rodape.Children.Add(btn);
        }

        private void _Carregar()
        {
            try
            {
                // The column collection result feeds both the summary count and every later
                // renumbering.
                _colunas = RenumerarColunasAction.ColetarColunas(_doc);
                _lblResumo.Text = _colunas.Count + " coluna(s) etiquetada(s) encontrada(s).";
                _cbParametro.Items.Clear();
                // The name is both the display text and the stored value, so Selecionado later
                // returns the parameter name as a string.
                foreach (string nome in RenumerarColunasAction.ListarParametrosCandidatos(_doc))
                    JanelaProdutividade.Item(_cbParametro, nome, nome);
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }

        private void _Aplicar()
        {
            try
            {
                // The "as string" cast gives null when nothing is selected, and the next check
                // stops the run before any transaction opens.
                string parametro = JanelaProdutividade.Selecionado(_cbParametro) as string;
                if (string.IsNullOrEmpty(parametro)) { MessageBox.Show("Escolha o parâmetro de destino.", "ArtemisX"); return; }
                OrdemRenumeracao ordem = (OrdemRenumeracao)JanelaProdutividade.Selecionado(_cbOrdem);
                // The number is read with 1 as its default, and the cast to int drops any
                // fractional part.
                int inicio = (int)JanelaProdutividade.Numero(_txtInicio, 1);

                // The order returned here is the order the sequence is written in: the first
                // column gets the start number.
                List<ColunaDetectada> ordenadas = RenumerarColunasAction.Ordenar(_colunas, ordem);
                int gravadas;
                using (Transaction t = new Transaction(_doc, "Artemis - Renumerar Colunas"))
                {
                    t.Start();
                    // The "?? """ turns a null prefix into an empty one. Writing happens in one
                    // transaction, so an exception rolls back every column written so far.
                    gravadas = RenumerarColunasAction.Aplicar(_doc, ordenadas, parametro, _txtPrefixo.Text ?? "", inicio);
                    t.Commit();
                }
                // Shows columns written against columns sorted, for example "18 de 20".
                JanelaProdutividade.Concluido(gravadas + " de " + ordenadas.Count + " coluna(s) renumerada(s) em \"" + parametro + "\".");
            }
            catch (Exception ex) { JanelaProdutividade.Erro(ex); }
        }
    }
}
