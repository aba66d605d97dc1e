using System.Windows;
namespace Artemis.FrontEnd.ListaMateriais.CondicoesAvancadas
{
    public class PropostaAutoPreencher
    {
        public string Chave { get; set; }        // ex: "Beiral 1"
        public string NomeAntes { get; set; }
        public string NomePropoto { get; set; }
        public bool CondicaoDispara { get; set; }
        public string Detalhes { get; set; }         // ex: "25% sobre Catalogo22 @ ≤3300mm"
        public bool Aceitar { get; set; }
    }
}
