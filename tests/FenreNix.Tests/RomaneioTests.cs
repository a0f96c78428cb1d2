/*
 * End-to-end tests of the romaneio flow, driven through Sessao as user bruno. Detalhe brings a
 * session to the romaneio detail page, and AdicionarNf types a key and taps the add button. One
 * test goes from adding an NF-e to signing and finishing. The other checks three ways an NF-e key
 * is refused.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class RomaneioTests
    {
        /// <summary>
        /// The three keys differ only in a few digits. The test server accepts Conferida, reports
        /// NaoConferida as not yet checked, and reports EmOutroRomaneio as already in romaneio 7.
        /// </summary>
        const string Conferida = "35241212345678000199550010000012341000012345";
        const string NaoConferida = "35241212345678000199550010000012351000012355";
        const string EmOutroRomaneio = "35241212345678000199550010000012361000012365";

        /// <summary>
        /// Each Num call reads the current screen, so the two identical item commands pick row 1 of
        /// whichever ListView each successive screen shows. The final assert stops a test at setup
        /// if navigation went elsewhere.
        /// </summary>
        static Sessao Detalhe(string motorista = "JOAO SILVA")
        {
            var s = new Sessao();
            s.Entrar("bruno", "456");
            s.Tocar("Button: Romaneio");
            s.Menu("Adicionar");
            s.Rodar("item " + s.Num("ListView") + " 1");
            s.Rodar("item " + s.Num("ListView") + " 1");
            s.Digitar("Entry [", motorista);
            s.Tocar("Button: Avançar");
            Assert.Contains("[RomaneioDetalhePage]", s.Tela);
            return s;
        }

        /// <summary>
        /// Expects a screen that already has the key Entry and the add button, so callers tap
        /// "Adicionar NF-e" once before the first call.
        /// </summary>
        static void AdicionarNf(Sessao s, string chave)
        {
            s.Digitar("Entry [", chave);
            s.Tocar("Button: Adicionar NF-e");
        }

        [Fact]
        public void CriaORomaneioAdicionaANfAssinaEFinaliza()
        {
            // The ampersand in the driver name checks that the label shows the text exactly as
            // typed.
            using var s = Detalhe("SILVA & FILHOS");
            Assert.Contains("Label: SILVA & FILHOS", s.Tela);
            s.Tocar("Button: Adicionar NF-e");
            AdicionarNf(s, Conferida);
            s.Menu("Voltar");
            Assert.Contains("NF-e: 1234 - Série: 1", s.Tela);

            s.Tocar("Button: Assinar Romaneio");
            s.Tocar("CheckBox");
            Assert.Contains("[RomaneioAssinaturaMotoristaPage]", s.Tela);
            s.Tocar("Button: (image menu.png)");
            Assert.Contains("Action sheet: Selecione o motorista:", s.Tela);
            // Choosing the driver from the action sheet fills both document and name fields, so
            // the test types neither before signing.
            s.Rodar("answer 1 - JOAO SILVA");
            Assert.Contains("Entry [Digite RG, CPF ou CNH]: 12345678909", s.Tela);
            Assert.Contains("Entry [Digite o nome completo]: JOAO SILVA", s.Tela);
            s.Rodar("sign");
            s.Tocar("Button: Salvar");
            Assert.Contains("Assinatura salva com sucesso!", s.Tela);
            s.Rodar("answer Ok");
            s.Rodar("answer Sim");
            Assert.Contains("Romaneio finalizado com sucesso", s.Tela);
            s.Rodar("answer OK");
            Assert.Contains("[RomaneioListaPage]", s.Tela);
            Assert.Contains("Romaneios Encontrados: 1", s.Tela);
        }

        /// <summary>
        /// Each "answer Ok" closes the error dialog so the next key can be typed on the same
        /// screen.
        /// </summary>
        [Fact]
        public void ChaveCurtaNaoConferidaOuEmOutroRomaneioSaoRecusadas()
        {
            using var s = Detalhe();
            s.Tocar("Button: Adicionar NF-e");
            AdicionarNf(s, "1234567890");
            Assert.Contains("Informe uma NF-e válida!", s.Tela);
            s.Rodar("answer Ok");
            AdicionarNf(s, NaoConferida);
            Assert.Contains("A NF-e bipada ainda não foi conferida", s.Tela);
            s.Rodar("answer Ok");
            AdicionarNf(s, EmOutroRomaneio);
            Assert.Contains("já foi adicionada no romaneio: 7.", s.Tela);
        }
    }
}
