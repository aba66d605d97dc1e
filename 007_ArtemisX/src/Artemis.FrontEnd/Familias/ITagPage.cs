using System.Collections.Generic;
using System.Windows;

namespace Artemis.FrontEnd.Familias
{
    /// <summary>A página de uma aba de FamiliasPage: conteúdo e gravação em preferencias.cfg.</summary>
    public interface ITagPage
    {
        string FamiliaSelecionada { get; }
        Dictionary<string, string> TiposPorDisciplina { get; }
        UIElement GetContent();
        void SalvarMetodos();
        void CarregarMetodos();
        void SalvarDisciplinas();
        void CarregarDisciplinas();
    }
}
