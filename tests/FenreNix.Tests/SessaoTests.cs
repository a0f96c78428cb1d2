/*
 * Tests login, logout, per-user menus, version checks, client choice and the toolbar actions
 * through Sessao. Raw commands such as "menu 6" or "tap 4" address toolbar items and screen
 * elements by number, so they depend on the exact screen layout. Each test builds its own Sessao
 * with a fresh server and data folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace FenreNix.Tests
{
    public class SessaoTests
    {
        [Fact]
        public void LoginMostraOMenuDoUsuarioESairVoltaAoMenuDeslogado()
        {
            using var s = new Sessao();
            s.Entrar("ana", "123");
            Assert.Contains("[MainPage]", s.Tela);
            Assert.Contains("Usuário: Ana", s.Tela);
            Assert.Contains("Button: Lista de Derrubadas", s.Tela);
            Assert.DoesNotContain("Button: Romaneio", s.Tela);
            Assert.DoesNotContain("Button: Login", s.Tela);

            // Toolbar item 6 logs out, after which the menu shows only the logged-out buttons.
            s.Rodar("menu 6");
            Assert.Contains("Button: Login", s.Tela);
            Assert.Contains("Button: Dados de Conexão", s.Tela);
            Assert.DoesNotContain("Button: Movimentação", s.Tela);
        }

        [Fact]
        public void UsuarioEcommerceDeOutroBancoVeRomaneioFracionamentoEPreCarga()
        {
            using var s = new Sessao();
            s.Entrar("bruno", "456");
            Assert.Contains("Button: Romaneio", s.Tela);
            Assert.Contains("Button: Fracionamento", s.Tela);
            // The toolbar line lists items as "number text" joined by " | ", so this checks that
            // bruno's toolbar has Pré-Carga as item 8.
            Assert.Contains("Dados da Conexão | 8 Pré-Carga", s.Tela);
            Assert.DoesNotContain("Button: Separação - Saída", s.Tela);
            Assert.DoesNotContain("Button: Lista de Derrubadas", s.Tela);
        }

        [Fact]
        public void LoginRecusaCampoVazioESenhaErrada()
        {
            using var s = new Sessao();
            s.Conectar();
            // On the login screen, 2 is the login Entry, 3 the password Entry and 4 the Entrar
            // button. Tapping 4 with empty fields asks for the user first.
            s.Rodar("tap 4");
            Assert.Contains("Action sheet: Informe o usuário", s.Tela);
            s.Rodar("answer Ok", "type 2 ana", "type 3 999", "tap 4");
            Assert.Contains("Action sheet: Login ou senha incorretos!", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("[LoginPagePage]", s.Tela);
        }

        [Fact]
        public void VersaoDivergenteRecusaOLogin()
        {
            // A version that differs from the server's passes the login check but then blocks use.
            // After "menu 1" the menu is back to logged out, with no user shown.
            using var s = new Sessao(versao: "0.9.0");
            s.Entrar("ana", "123");
            Assert.Contains("Versão 0.9.0 divergente", s.Tela);
            Assert.Contains("Alert: Versão | Não é possível utilizar o app pois a Versão de Homologação está divergente.", s.Tela);
            s.Rodar("answer Ok", "menu 1");
            Assert.Contains("Button: Login", s.Tela);
            Assert.DoesNotContain("Usuário:", s.Tela);
        }

        [Fact]
        public void EscolherClienteFiltraPeloNomeEMostraOClienteDaOperacao()
        {
            using var s = new Sessao();
            s.Entrar("ana", "123");
            s.Rodar("menu 3");
            Assert.Contains("Alert: Cliente | Para utilizar esse recurso é obrigatório informar o cliente da operação", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("ListView (2 rows", s.Tela);
            // Typing "mar" into the filter cuts the two client rows to one. "item 2 1" then picks
            // row 1 of element 2, which is the list.
            s.Rodar("type 1 mar");
            Assert.Contains("ListView (1 rows", s.Tela);
            s.Rodar("item 2 1");
            Assert.Contains("Label: Cliente da Operação: Mariana Ltda", s.Tela);
        }

        [Fact]
        public void PoliticaDePrivacidadeAbreONavegador()
        {
            using var s = new Sessao();
            // The first screen opens with a dialog, so "answer Ok" closes it before toolbar item 8
            // can be used without logging in.
            s.Rodar("answer Ok", "menu 8");
            Assert.Contains("Browser opened: https://politica-privacidade.example/inicio", s.Tela);
        }

        [Fact]
        public void EnviarLogMandaOLogDeRequisicoesPorEmail()
        {
            using var s = new Sessao();
            var correio = new StringWriter();
            // The receiver listens on fixed port 587 and writes every message it receives into
            // correio. Only one can listen at a time, and test parallelization is disabled
            // assembly-wide.
            var smtp = WmsServer.SmtpReceiver.Start(587, correio);
            try
            {
                s.Entrar("ana", "123");
                s.Rodar("menu 9");
                Assert.Contains("Alert: Envio dados para Suporte | Os dados foram enviado para o suporte com sucesso.", s.Tela);
                var mensagem = correio.ToString();
                // The subject carries the login in upper case, and the body includes the request
                // path logged during login.
                Assert.Contains("WMS App - Log Requisição - ANA", mensagem);
                Assert.Contains("Usuario/Detalhe?Login=ANA", mensagem);
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails.
                smtp.Stop();
            }
        }
    }
}
