/*
 * Drives the storage-entry screens through a Sessao: each test logs in, opens a pre-entry from the
 * list, stores a product's quantity at an address and checks the alerts and pages that the screen
 * text shows.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class ArmazenamentoTests
    {
        /// <summary>
        /// Logs in, opens the storage-entry menu and picks the given row of the pre-entry list; row
        /// 1 leads to a product list page and row 2 to pallet identification, as the tests assert.
        /// </summary>
        static Sessao Abrir(int linha)
        {
            var s = new Sessao();
            s.Entrar("ana", "123");
            s.Tocar("Button: Armazenamento - Entrada");
            s.Rodar("item " + s.Num("ListView") + " " + linha);
            return s;
        }

        /// <summary>
        /// Fills the address, product code and quantity and taps OK; a null address leaves the
        /// address field as it is, so a test can clear it first and check the empty-address
        /// refusal.
        /// </summary>
        static void Armazenar(Sessao s, string endereco, string quantidade)
        {
            if (endereco != null)
                s.Digitar("[Cód. Barras End.]", endereco);
            s.Digitar("[EAN, GS1]", "7890000000130");
            s.Digitar("[Qtde.]", quantidade);
            s.Tocar("Button: OK");
        }

        [Fact]
        public void ArmazenaTudoFinalizaEOSaldoApareceNoEndereco()
        {
            using var s = Abrir(1);
            Assert.Contains("[ListaPreEntradaProdutoArmazenamentoGalrivanPage]", s.Tela);
            // Storing 6 succeeds while 7 is refused in the next test, and this stored 6 is the
            // balance the address shows after finishing.
            Armazenar(s, "101", "6");
            Assert.Contains("Armazenagem realizada com sucesso", s.Tela);
            s.Rodar("answer Ok");
            s.Tocar("Button: Finalizar");
            s.Rodar("answer Sim");
            Assert.Contains("Armazenamento finalizado com sucesso", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("[MainPage]", s.Tela);

            // From the main page, the address query shows the product and the balance stored
            // above.
            s.Rodar("menu 5");
            s.Digitar("[Código Endereço]", "101");
            s.Rodar("enter 1");
            Assert.Contains("Produto: P13 - PORCA", s.Tela);
            Assert.Contains("Saldo: 6", s.Tela);
        }

        [Fact]
        public void QuantidadeAcimaEnderecoBloqueadoEEnderecoVazioSaoRecusados()
        {
            using var s = Abrir(1);
            Armazenar(s, "101", "7");
            Assert.Contains("A quantidade informada ultrapassa a quantidade disponível para armazenamento deste produto", s.Tela);
            s.Rodar("answer Ok");
            Armazenar(s, "103", "6");
            Assert.Contains("Endereço Bloqueado. Motivo: Avaria na estrutura", s.Tela);
            s.Rodar("answer Ok");
            s.Digitar("[Cód. Barras End.]", "");
            Armazenar(s, null, "6");
            Assert.Contains("Informe o código de barras do endereço", s.Tela);
        }

        [Fact]
        public void TodoSaldoDoPalletEhArmazenadoDeUmaVez()
        {
            using var s = Abrir(2);
            Assert.Contains("[PreEntradaIdentificacaoPalletArmazenamentoGalrivanPage]", s.Tela);
            s.Digitar("[Código Ident. do Pallet]", "000204000001");
            s.Tocar("Button: OK");
            s.Tocar("Button: Todo Saldo do Pallet");
            s.Digitar("Entry [", "104");
            s.Tocar("Button: OK");
            Assert.Contains("Este endereço pertence a outro cliente", s.Tela);
            s.Rodar("answer Ok");
            // 403 is of client 4, shared with this pre-entry's client 3.
            s.Digitar("Entry [", "403");
            s.Tocar("Button: OK");
            Assert.Contains("Armazenamento realizado com sucesso", s.Tela);
        }
    }
}
