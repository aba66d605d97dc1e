/*
 * Keeps the add-in's login state in static fields: session data, a Status and the last error text.
 * The first read of Dados loads email and token from a key=value file under AppData and starts a
 * service validation without waiting for it. EntrarAsync, ValidarAsync and Sair all end in
 * _Aplicar, which sets Status and data from the service response, saves or deletes the file,
 * raises SessaoMudou and has AcessoManager refresh the Ribbon buttons. Only Ativo counts as logged
 * in, and the file holds only email and token, so plan and resources come only from the service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Artemis.Acesso.DTO;
using Artemis.Acesso.Servico;

namespace Artemis.Acesso
{
    public enum StatusSessao
    {
        /// <summary>Sem login (ou token recusado).</summary>
        Deslogado,
        /// <summary>Logado, assinatura em dia.</summary>
        Ativo,
        /// <summary>Assinatura vencida ou cancelada: conta conhecida, recursos desativados.</summary>
        Bloqueado,
        /// <summary>Outro dispositivo entrou com a mesma conta.</summary>
        Encerrada,
    }

    /// <summary>
    /// Sessão do usuário no ArtemisX. Guarda o token em %AppData%\Artemis\sessao.cfg e
    /// confirma tudo com o serviço de acesso: nada do disco libera recurso sem o serviço aceitar.
    /// </summary>
    public static class Sessao
    {
        private static readonly ServicoAcesso _servico = new ServicoAcesso();
        private static DadosSessao _dados;
        /// <summary>
        /// Set by the first Dados read and by _Aplicar, so after any service response the file is
        /// never read again.
        /// </summary>
        private static bool _carregado;

        public static event Action SessaoMudou;

        public static StatusSessao Status { get; private set; } = StatusSessao.Deslogado;

        public static string MensagemUltimoErro { get; private set; }

        /// <summary>
        /// Bloqueado and Encerrada are not logged in, so AcessoManager disables every registered
        /// button for them.
        /// </summary>
        public static bool EstaLogado => Status == StatusSessao.Ativo;

        /// <summary>Dados da sessão. A primeira leitura carrega a sessão salva e a valida no serviço.</summary>
        public static DadosSessao Dados
        {
            get
            {
                if (!_carregado)
                {
                    // The flag is set before validating because ValidarAsync reads Dados; setting
                    // it afterwards would reload from disk and start validation again recursively.
                    _carregado = true;
                    _dados = _LerDoDisco();
                    // Until this validation answers, Dados holds the email and token from disk
                    // while Status is still Deslogado. Because of ConfigureAwait(false), _Aplicar
                    // may then run off the calling thread.
                    if (_dados?.Token != null) _ = ValidarAsync();
                }
                return _dados;
            }
        }

        public static string ArquivoSessao => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "sessao.cfg");

        public static async Task<bool> EntrarAsync(string email, string senha)
        {
            RespostaServico r;
            // A thrown exception becomes a response with Ok false and the exception message as
            // Erro, which reaches the default branch of _Aplicar: data cleared, Deslogado, file
            // deleted.
            try { r = await _servico.EntrarAsync(email, senha).ConfigureAwait(false); }
            catch (Exception ex) { r = new RespostaServico { Erro = ex.Message }; }
            return _Aplicar(r);
        }

        public static async Task ValidarAsync()
        {
            // Reading Dados here also performs the first disk load when nothing has been read yet.
            string token = Dados?.Token;
            if (string.IsNullOrEmpty(token))
            {
                _Aplicar(new RespostaServico { Erro = "TOKEN_INVALIDO" });
                return;
            }
            RespostaServico r;
            try { r = await _servico.ValidarAsync(token).ConfigureAwait(false); }
            catch (Exception ex) { r = new RespostaServico { Erro = ex.Message }; }
            _Aplicar(r);
        }

        public static void Sair()
        {
            string token = _dados?.Token;
            // Blocks until the service logout returns; its errors are ignored and the local logout
            // goes ahead either way.
            if (token != null) { try { _servico.SairAsync(token).Wait(); } catch { } }
            MensagemUltimoErro = null;
            // A null Erro falls to the default branch, so data is cleared, Status becomes
            // Deslogado, the file is deleted and MensagemUltimoErro stays null.
            _Aplicar(new RespostaServico { Erro = null });
        }

        /// <summary>Aplica a resposta do serviço ao estado da sessão e avisa quem escuta.</summary>
        internal static bool _Aplicar(RespostaServico r)
        {
            _carregado = true;
            if (r.Ok && r.Dados != null)
            {
                _dados = r.Dados;
                Status = StatusSessao.Ativo;
                MensagemUltimoErro = null;
                // Only email and token are written; plan and resources stay in memory.
                _SalvarNoDisco(_dados);
            }
            else
            {
                MensagemUltimoErro = r.Erro;
                switch (r.Erro)
                {
                    case "ASSINATURA_INATIVA":
                        // A conta continua conhecida (Meu Plano mostra o plano vencido).
                        _dados = r.Dados ?? _dados;
                        Status = StatusSessao.Bloqueado;
                        break;
                    case "SESSAO_ENCERRADA":
                        _dados = null;
                        Status = StatusSessao.Encerrada;
                        _ApagarDoDisco();
                        break;
                    default:
                        _dados = null;
                        Status = StatusSessao.Deslogado;
                        _ApagarDoDisco();
                        break;
                }
            }

            // A failing listener is swallowed so the buttons are still refreshed below.
            try { SessaoMudou?.Invoke(); } catch { }
            AcessoManager.Atualizar();
            return Status == StatusSessao.Ativo;
        }

        // ---- disco: linhas chave=valor, como os outros .cfg do Artemis ----

        private static DadosSessao _LerDoDisco()
        {
            try
            {
                if (!File.Exists(ArquivoSessao)) return null;
                // Lines without '=' are skipped and each line is split at its first '=', so
                // "token=ab=c" gives token "ab=c". A repeated key makes ToDictionary throw, which
                // the catch turns into no saved session.
                var v = File.ReadAllLines(ArquivoSessao)
                            .Where(l => l.Contains('='))
                            .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
                // A missing or empty token counts as no saved session, so Dados starts no
                // validation.
                if (!v.TryGetValue("token", out var token) || token.Length == 0) return null;
                v.TryGetValue("email", out var email);
                return new DadosSessao { Email = email, Token = token };
            }
            catch { return null; }
        }

        private static void _SalvarNoDisco(DadosSessao d)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ArquivoSessao));
                // Overwrites the whole file, creating the AppData folder first if needed.
                File.WriteAllLines(ArquivoSessao, new[] { "email=" + d.Email, "token=" + d.Token });
            }
            catch { }
        }

        private static void _ApagarDoDisco()
        {
            try { if (File.Exists(ArquivoSessao)) File.Delete(ArquivoSessao); } catch { }
        }
    }
}
