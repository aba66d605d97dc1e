/*
 * Revit command that opens a modal WPF window built in code, whose content depends on
 * Sessao.Status. Deslogado and Encerrada show a login form, while Ativo and Bloqueado show the
 * plan summary with a Sair button. After a successful login or a logout the window clears and
 * rebuilds itself through _Montar, so it switches screens without being reopened.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;

namespace Login
{
    /// <summary>
    /// Botão Login / Meu Plano. Deslogado: pede e-mail e senha e entra pelo serviço de acesso.
    /// Logado (ou bloqueado): mostra plano e situação, com a opção de sair.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Usuario : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var janela = new JanelaUsuario();
            // Makes Revit's main window the owner so the dialog stays above it; if this fails, the
            // window still opens without an owner.
            try { new WindowInteropHelper(janela).Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
            janela.ShowDialog();
            return Result.Succeeded;
        }
    }

    /// <summary>Janela de login e "Meu Plano", montada em código.</summary>
    public class JanelaUsuario : Window
    {
        private readonly StackPanel _painel = new StackPanel { Margin = new Thickness(20) };

        public JanelaUsuario()
        {
            Title = "ArtemisX";
            Width = 360;
            // Width is fixed and height follows the content, so the window resizes when _Montar
            // swaps the login form and the plan summary.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = _painel;
            _Montar();
        }

        private void _Montar()
        {
            // Clearing first keeps repeated rebuilds from stacking one screen under the other.
            _painel.Children.Clear();
            // Bloqueado also gets the plan screen, so a user with an expired subscription can
            // still see the plan and sign out.
            if (Sessao.EstaLogado || Sessao.Status == StatusSessao.Bloqueado) _MontarMeuPlano();
            else _MontarLogin();
        }

        private void _MontarLogin()
        {
            var email = new TextBox { Margin = new Thickness(0, 4, 0, 10) };
            var senha = new PasswordBox { Margin = new Thickness(0, 4, 0, 10) };
            var aviso = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
            var entrar = new Button { Content = "Entrar", Padding = new Thickness(16, 6, 16, 6), HorizontalAlignment = HorizontalAlignment.Right };

            _painel.Children.Add(new TextBlock { Text = "Login", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
            _painel.Children.Add(new TextBlock { Text = "E-mail" });
            _painel.Children.Add(email);
            _painel.Children.Add(new TextBlock { Text = "Senha" });
            _painel.Children.Add(senha);
            _painel.Children.Add(aviso);
            _painel.Children.Add(entrar);

            entrar.Click += async (s, e) =>
            {
                // Disabled while waiting so a second click cannot start another login, and
                // re-enabled whatever the outcome.
                entrar.IsEnabled = false;
                aviso.Text = "Entrando...";
                // The await resumes on the window's thread, so touching the controls afterwards is
                // allowed even though Sessao continues off-thread internally.
                bool ok = await Sessao.EntrarAsync(email.Text.Trim(), senha.Password);
                entrar.IsEnabled = true;
                if (ok) { _Montar(); return; }
                // MensagemUltimoErro can be null, e.g. for a response with Ok but no data, and
                // then the fallback text is shown.
                aviso.Text = "Não foi possível entrar: " + (Sessao.MensagemUltimoErro ?? "serviço indisponível") + ".";
            };
        }

        private void _MontarMeuPlano()
        {
            // Dados can be null when the session is Bloqueado and no data was ever loaded, hence
            // the null-conditional reads below.
            var d = Sessao.Dados;
            string situacao = Sessao.Status == StatusSessao.Bloqueado ? "Assinatura vencida ou cancelada" : "Ativa";

            _painel.Children.Add(new TextBlock { Text = "Meu Plano", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
            _painel.Children.Add(new TextBlock { Text = "Conta: " + d?.Email });
            _painel.Children.Add(new TextBlock { Text = "Plano: " + d?.Plano });
            _painel.Children.Add(new TextBlock { Text = "Situação: " + situacao });
            // The expiry is shown as day/month/year and only when the service sent one.
            if (d?.ValidoAte != null)
                _painel.Children.Add(new TextBlock { Text = "Válido até: " + d.ValidoAte.Value.ToString("dd/MM/yyyy") });

            var sair = new Button { Content = "Sair", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            // Sair blocks this thread until the service logout returns; afterwards Status is
            // Deslogado, so _Montar shows the login form.
            sair.Click += (s, e) => { Sessao.Sair(); _Montar(); };
            _painel.Children.Add(sair);
        }
    }
}
