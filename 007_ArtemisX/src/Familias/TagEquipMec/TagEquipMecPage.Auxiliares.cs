/*
 * Helpers for a rule-editing dialog used by the tag page, all working against the Revit document
 * in _doc. EhTagEquipMec tests a family by looking up its first symbol's category.
 * CriarBotaoJanela, MinimizarJanela and CancelarJanela build and drive the title-bar buttons of a
 * borderless window. PopularTipos fills a type combo from the family chosen in a second combo, and
 * RecarregarTipos wires that refill to the family combo's selection changes. AtualizarLogica
 * rebuilds a coloured text summary from the current rule rows, so it must be called again whenever
 * a row changes.
 */
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using Border = System.Windows.Controls.Border;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Visibility = System.Windows.Visibility;

namespace Artemis.FrontEnd.Familias.TagEquipMec;

public partial class TagEquipMecPage : ITagPage
{
    private static readonly string[] DISCIPLINAS = { "Ar Condicionado", "Ventilacao Mecanica", "Exaustao" };
    private static readonly string[] SENTIDOS = { "Sobe", "Passa", "Desce" };

    #region Dialog de regra

    /// <summary>
    /// Raw category id value that EhTagEquipMec compares against.
    /// </summary>
    private const long CategoriaTagEquipMec = -2005009L;

    /// <summary>
    /// Returns true only when the family's first symbol resolves to a FamilySymbol whose category
    /// id value equals the constant. A missing symbol, a null category or any exception yields
    /// false, so callers can filter families without handling errors.
    /// </summary>
    private bool EhTagEquipMec(FamiliaInfo f)
    {
        try
        {
            var simbolo = _doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol;
            if (simbolo == null)
                return false;

            ElementId idCategoria = simbolo.Category?.Id;
            return idCategoria != null && ElementIdCompat.ValorId(idCategoria) == CategoriaTagEquipMec;
        }
        catch
        {
            return false;
        }
    }

    private static Button CriarBotaoJanela(string glyph, SolidColorBrush hoverBg, SolidColorBrush hoverFg, CornerRadius cr, SolidColorBrush brDim)
    {
        var botao = new Button
        {
            Width = 44,
            Height = 36,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        // Elements inside a WindowChrome caption area get no mouse input unless marked
        // hit-testable, so without this the button would not receive clicks.
        WindowChrome.SetIsHitTestVisibleInChrome(botao, true);

        var template = new ControlTemplate(typeof(Button));
        // The name "Bd" lets the hover trigger's setter target this border by TargetName.
        var borda = new FrameworkElementFactory(typeof(Border), "Bd");
        borda.SetValue(Border.CornerRadiusProperty, cr);
        borda.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var conteudo = new FrameworkElementFactory(typeof(ContentPresenter));
        conteudo.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        conteudo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        borda.AppendChild(conteudo);
        template.VisualTree = borda;

        // The template trigger only changes the border background; the glyph colour is swapped by
        // the MouseEnter and MouseLeave handlers below, because the TextBlock is content rather
        // than part of the template.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "Bd"));
        template.Triggers.Add(hover);
        botao.Template = template;

        var tb = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Foreground = brDim,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        botao.Content = tb;
        botao.MouseEnter += (s, e) => tb.Foreground = hoverFg;
        botao.MouseLeave += (s, e) => tb.Foreground = brDim;
        return botao;
    }

    private static void MinimizarJanela(Window win)
    {
        win.WindowState = WindowState.Minimized;
    }

    private static void CancelarJanela(Window win)
    {
        // Sets the cancelled result before closing, so a caller that opened the window with
        // ShowDialog receives false.
        win.DialogResult = false;
        win.Close();
    }

    /// <summary>
    /// Item 0 is always the "-- Qualquer --" placeholder, followed by the symbol names of the first
    /// family whose name exactly matches cmbTag's selection. If the lookup fails, the combo keeps
    /// only the placeholder.
    /// </summary>
    private void PopularTipos(ComboBox cmbTagTipo, ComboBox cmbTag, string tipoInicial)
    {
        cmbTagTipo.Items.Clear();
        cmbTagTipo.Items.Add("-- Qualquer --");

        string famNome = cmbTag.SelectedItem?.ToString() ?? "";
        if (!string.IsNullOrEmpty(famNome))
        {
            try
            {
                Family familia = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .FirstOrDefault(f => f.Name == famNome);

                if (familia != null)
                {
                    foreach (ElementId id in familia.GetFamilySymbolIds())
                    {
                        if (_doc.GetElement(id) is FamilySymbol simbolo)
                            cmbTagTipo.Items.Add(simbolo.Name);
                    }
                }
            }
            catch
            {
            }
        }

        // Matching is ordinal and case-sensitive, and falls back to the placeholder. Example: with
        // items ["-- Qualquer --", "A", "B"], tipoInicial "B" selects index 2, while "b" or ""
        // selects 0.
        int indice = -1;
        if (!string.IsNullOrEmpty(tipoInicial))
        {
            for (int i = 0; i < cmbTagTipo.Items.Count; i++)
            {
                if (string.Equals(cmbTagTipo.Items[i]?.ToString(), tipoInicial, StringComparison.Ordinal))
                {
                    indice = i;
                    break;
                }
            }
        }
        cmbTagTipo.SelectedIndex = indice >= 0 ? indice : 0;
    }

    private SelectionChangedEventHandler RecarregarTipos(ComboBox cmbTagTipo, ComboBox cmbTag)
    {
        // Passing an empty initial type means each family change resets the type selection to the
        // placeholder.
        return (s, e) => PopularTipos(cmbTagTipo, cmbTag, "");
    }

    /// <summary>
    /// The mouse events on alvo recolour a different element, interno, so a larger hit area can
    /// drive an inner border's background.
    /// </summary>
    private static void AplicarHover(UIElement alvo, Border interno, Brush hover, Brush normal)
    {
        alvo.MouseEnter += (s, e) => interno.Background = hover;
        alvo.MouseLeave += (s, e) => interno.Background = normal;
    }

    private static void AtualizarLogica(
        TextBlock lblLogica,
        List<(ComboBox Param, ComboBox Operador, TextBox Valor, ComboBox ValorLista, ComboBox Complemento, string[] Logica, Grid Linha)> regraWidgets,
        SolidColorBrush brGreen,
        SolidColorBrush brBlue,
        SolidColorBrush brTexto,
        SolidColorBrush brDica)
    {
        lblLogica.Inlines.Clear();
        bool primeira = true;

        foreach (var w in regraWidgets)
        {
            if (!primeira)
            {
                // The connector is the first entry of the row's Logica array and is written before
                // every row except the first, joining it to the previous row. "OU" is shown in
                // green and anything else in blue. Example: `Nivel = "1" OU Sistema contém "X"`.
                string logica = w.Logica[0];
                bool ehOu = logica == "OU";
                lblLogica.Inlines.Add(new Run(" " + logica + " ")
                {
                    FontWeight = FontWeights.Bold,
                    Foreground = ehOu ? brGreen : brBlue
                });
            }

            string param = w.Param.SelectedItem?.ToString() ?? "";
            string operador = w.Operador.SelectedItem?.ToString() ?? "";
            // The free-text value is used unless the list combo is the visible input.
            string valor = w.ValorLista.Visibility != Visibility.Visible
                ? w.Valor.Text
                : w.ValorLista.SelectedItem?.ToString() ?? "";
            // The complement is added inside the quotes only when its combo is visible.
            string complemento = w.Complemento.Visibility == Visibility.Visible
                ? " " + w.Complemento.SelectedItem?.ToString()
                : "";

            lblLogica.Inlines.Add(new Run(param + " ") { Foreground = brTexto });
            lblLogica.Inlines.Add(new Run(operador + " ") { FontWeight = FontWeights.SemiBold, Foreground = brBlue });
            lblLogica.Inlines.Add(new Run("\"" + valor + complemento + "\"") { FontWeight = FontWeights.Bold, Foreground = brBlue });
            primeira = false;
        }

        // With no rows, the label shows only the "(sem regras)" hint instead of staying blank.
        if (!regraWidgets.Any())
        {
            lblLogica.Inlines.Add(new Run("(sem regras)") { Foreground = brDica });
        }
    }

    #endregion
}
