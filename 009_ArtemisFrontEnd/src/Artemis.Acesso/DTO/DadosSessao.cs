using System;
using System.Collections.Generic;

namespace Artemis.Acesso.DTO
{
    /// <summary>Dados da sessão do usuário: conta, plano e recursos liberados pelo servidor.</summary>
    public class DadosSessao
    {
        public string Email { get; set; }
        public string Token { get; set; }
        public string Plano { get; set; }
        public DateTime? ValidoAte { get; set; }

        /// <summary>Chaves dos botões (botao_*) que o plano libera.</summary>
        public List<string> Recursos { get; set; } = new List<string>();
    }

    /// <summary>Resposta do serviço de acesso a um login ou validação.</summary>
    public class RespostaServico
    {
        public bool Ok { get; set; }

        /// <summary>Código do erro quando recusado: TOKEN_INVALIDO, ASSINATURA_INATIVA, SESSAO_ENCERRADA, ...</summary>
        public string Erro { get; set; }

        public DadosSessao Dados { get; set; }
    }
}
