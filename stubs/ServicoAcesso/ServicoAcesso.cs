// Stand-in do serviço de login/licença do ArtemisX. O servidor real não existe aqui e não é
// refeito: este stand-in RECUSA SEMPRE (login e validação), de modo que nenhuma sessão fica
// ativa e todo comando com trava de plano para na sua mensagem.
using System.Threading.Tasks;
using Artemis.Acesso.DTO;

namespace Artemis.Acesso.Servico
{
    public sealed class ServicoAcesso
    {
        public Task<RespostaServico> EntrarAsync(string email, string senha) =>
            Task.FromResult(new RespostaServico { Ok = false, Erro = "ACESSO_RECUSADO" });

        public Task<RespostaServico> ValidarAsync(string token) =>
            Task.FromResult(new RespostaServico { Ok = false, Erro = "TOKEN_INVALIDO" });

        public Task SairAsync(string token) => Task.CompletedTask;
    }
}
