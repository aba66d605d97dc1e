using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Windows;

namespace Artemis.FrontEnd.Familias.Actions;

/// <summary>
/// Action para editar familia.
/// </summary>
public static class EditarFamiliaAction
{
    /// <summary>
    /// Returns the opened family document, which is also stored in familyDocAberto. Returns null
    /// for a null selection or a missing family. After an error it returns whatever familyDocAberto
    /// holds at that point.
    /// </summary>
    public static Document Execute(
        Document doc,
        Window window,
        Shared.FamiliaInfo famSelecionada,
        ref Document familyDocAberto,
        ref View viewPreviewAberta,
        Action atualizarDados,
        Action refreshPrevia)
    {
        if (famSelecionada == null)
            return null;

        try
        {
            // Obtem a familia selecionada
            var symbol = doc.GetElement(famSelecionada.PrimeiroSimboloId) as FamilySymbol;
            if (symbol?.Family == null)
                return null;

            // Minimiza a janela da aplicacao pra ela nao cobrir o editor de familia
            window.WindowState = WindowState.Minimized;

            // Fecha a familia atual se estiver aberta
            FecharFamiliaAberta(ref familyDocAberto, ref viewPreviewAberta);

            // Abre para edicao
            familyDocAberto = doc.EditFamily(symbol.Family);

            if (familyDocAberto != null)
            {
                // Atualiza o painel de dados em tempo real
                atualizarDados?.Invoke();
            }

            // Restaura a janela da aplicacao
            window.WindowState = WindowState.Normal;
            // refreshPrevia runs even when EditFamily returned null.
            window.Activate();

            // Gera preview automatico quando volta da edicao
            refreshPrevia?.Invoke();
        }
        catch (Exception ex)
        {
            window.WindowState = WindowState.Normal;
            TaskDialog.Show("Erro", "Erro ao abrir família: " + ex.Message);
        }

        return familyDocAberto;
    }

    /// <summary>
    /// The document is closed without saving. Both refs are cleared even if Close throws, so the
    /// preview view, which belongs to that document, is never reused.
    /// </summary>
    public static void FecharFamiliaAberta(ref Document familyDocAberto, ref View viewPreviewAberta)
    {
        if (familyDocAberto != null)
        {
            try { familyDocAberto.Close(false); } catch { }
            familyDocAberto = null;
            viewPreviewAberta = null;
        }
    }
}
