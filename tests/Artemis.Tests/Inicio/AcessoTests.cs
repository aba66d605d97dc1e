/*
 * Tests the static login session against a service that refuses it. Each case checks Sessao's
 * status, last error code and data, and checks that buttons registered through AcessoManager end
 * up disabled. The constructor gives every test a fresh temporary HOME and XDG_CONFIG_HOME, so the
 * session file path points into an empty folder. Those variables and the session are process-wide,
 * so the class joins the "Sessao" collection and xUnit runs it in sequence with the other tests
 * that change them.
 */
using System;
using System.IO;
using Artemis.Acesso;
using Artemis.Acesso.DTO;
using Autodesk.Revit.UI;
using Xunit;

namespace Artemis.Tests.Inicio
{
    // A sessão é estática: estes testes rodam em sequência numa só coleção.
    [Collection("Sessao")]
    public class AcessoTests
    {
        public AcessoTests()
        {
            // The GUID in the folder name keeps a test from finding a session file left by an
            // earlier run.
            string home = Path.Combine(Path.GetTempPath(), "artemis-acesso-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        }

        /// <summary>
        /// Builds a new tab, panel and push button, then registers the button under a resource key,
        /// so AcessoManager.Atualizar sets its Enabled state from the session.
        /// </summary>
        private static RibbonItem BotaoRegistrado(string id, string chave)
        {
            var app = new UIControlledApplication();
            app.CreateRibbonTab("ArtemisX");
            var painel = app.CreateRibbonPanel("ArtemisX", "Clashes");
            var item = painel.AddItem(new PushButtonData(id, id, "Artemis.dll", "FuracaoPlugin.Furos"));
            AcessoManager.Registrar(item, chave);
            return item;
        }

        [Fact]
        public async System.Threading.Tasks.Task Login_recusado_pelo_servico_deixa_deslogado_e_botoes_travados()
        {
            var botao = BotaoRegistrado("cmdFuro", "botao_furos");

            bool entrou = await Sessao.EntrarAsync("usuario@exemplo.com", "senha");

            Assert.False(entrou);
            Assert.False(Sessao.EstaLogado);
            Assert.Equal(StatusSessao.Deslogado, Sessao.Status);
            Assert.Equal("ACESSO_RECUSADO", Sessao.MensagemUltimoErro);
            Assert.False(AcessoManager.EhPlanoDev());
            // Enabled is forced to true first, so the assertion proves that Atualizar turned it
            // off and the button did not simply start disabled.
            botao.Enabled = true;
            AcessoManager.Atualizar();
            Assert.False(botao.Enabled);
        }

        [Fact]
        public async System.Threading.Tasks.Task Sessao_salva_e_validada_pelo_servico_que_recusa_o_token()
        {
            // Writes a session file by hand with an email and token so ValidarAsync has a session
            // to check. The test expects the refused token to log out, raise SessaoMudou at least
            // once and delete the file.
            Directory.CreateDirectory(Path.GetDirectoryName(Sessao.ArquivoSessao));
            File.WriteAllLines(Sessao.ArquivoSessao, new[] { "email=usuario@exemplo.com", "token=abc" });
            int avisos = 0;
            Action contar = () => avisos++;
            Sessao.SessaoMudou += contar;
            try
            {
                await Sessao.ValidarAsync();
            }
            finally { Sessao.SessaoMudou -= contar; }

            Assert.Equal(StatusSessao.Deslogado, Sessao.Status);
            Assert.Equal("TOKEN_INVALIDO", Sessao.MensagemUltimoErro);
            Assert.True(avisos >= 1);
            Assert.False(File.Exists(Sessao.ArquivoSessao));
        }

        [Fact]
        public void Status_recusados_bloqueado_e_encerrada()
        {
            var botao = BotaoRegistrado("cmdEsgoto", "botao_esgoto");
            var vencida = new DadosSessao { Email = "usuario@exemplo.com", Plano = "dev", Recursos = { "botao_esgoto" } };

            // _Aplicar feeds a service reply in directly, with no network call. A refusal with
            // ASSINATURA_INATIVA is expected to mark the session Bloqueado but keep the user data.
            // Even a dev plan carrying the button's resource leaves the button disabled.
            Sessao._Aplicar(new RespostaServico { Ok = false, Erro = "ASSINATURA_INATIVA", Dados = vencida });
            Assert.Equal(StatusSessao.Bloqueado, Sessao.Status);
            Assert.False(Sessao.EstaLogado);
            Assert.Equal("usuario@exemplo.com", Sessao.Dados.Email);
            Assert.False(AcessoManager.EhPlanoDev());
            Assert.False(botao.Enabled);

            // A SESSAO_ENCERRADA reply with no data is expected to clear Dados entirely, unlike
            // the blocked case above.
            Sessao._Aplicar(new RespostaServico { Ok = false, Erro = "SESSAO_ENCERRADA" });
            Assert.Equal(StatusSessao.Encerrada, Sessao.Status);
            Assert.Null(Sessao.Dados);
            Assert.False(botao.Enabled);
        }
    }
}
