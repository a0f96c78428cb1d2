/*
 * Tests stock movement for user ana. Origem picks a client through menu 2 and an item command and
 * opens Movimentação. Produto scans origin 100100 and enters product 7891234567895 with lot L001,
 * a validity and a quantity. The tests move part of a balance, refuse too large a quantity and a
 * blocked destination, and move a whole position. They show a pre-exit reservation blocking a
 * position move until the separation is done, and a client with an open inventory being stopped.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class MovimentacaoTests
    {
        /// <summary>
        /// cliente is the Rodar command that chooses the client; the default item 2 1 picks one
        /// without an open inventory, while item 2 2 picks one with it.
        /// </summary>
        static Sessao Origem(string cliente = "item 2 1")
        {
            var s = new Sessao();
            s.Entrar("ana", "123");
            s.Rodar("menu 2", cliente);
            s.Tocar("Button: Movimentação");
            return s;
        }

        static Sessao Produto(string quantidade)
        {
            var s = Origem();
            s.Digitar("[Código de Barras Endereço Origem]", "100100");
            s.Tocar("Button: OK");
            s.Digitar("[EAN, GS1]", "7891234567895");
            s.Digitar("[Qtde.]", quantidade);
            s.Digitar("[Lote]", "L001");
            s.Digitar("[Validade]", "31122026");
            s.Tocar("Button: OK");
            return s;
        }

        [Fact]
        public void MovimentaParteDoSaldoEOsDoisEnderecosMostramONovoSaldo()
        {
            // Moving 5 of 10 from 100100 to 100101 leaves both addresses with balance 5, reserved
            // 0 and movable 5.
            using var s = Produto("5");
            Assert.Contains("[MovimentacaoEnderecoDestinoGalrivanPage]", s.Tela);
            s.Digitar("Entry [", "100101");
            s.Tocar("Button: Movimentar");
            s.Rodar("answer Sim");
            Assert.Contains("Alert: Sucesso | Operação realizada com sucesso", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("[MovimentacaoEnderecoOrigemGalrivanPage]", s.Tela);

            s.Digitar("[Código de Barras Endereço Origem]", "100100");
            s.Tocar("Button: OK");
            Assert.Contains("Saldo: 5  Reservado: 0  Qtde. Mov.: 5", s.Tela);
            // back returns to the origin scan so the second address can be read.
            s.Rodar("back");
            s.Digitar("[Código de Barras Endereço Origem]", "100101");
            s.Tocar("Button: OK");
            Assert.Contains("Saldo: 5  Reservado: 0  Qtde. Mov.: 5", s.Tela);
        }

        [Fact]
        public void QuantidadeAcimaDoDisponivelEDestinoBloqueadoSaoRecusados()
        {
            // 11 exceeds the 10 available at 100100, so the quantity step refuses it.
            using (var s = Produto("11"))
                Assert.Contains("A quantidade deve ser menor ou igual a quantidade disponível para movimentação.", s.Tela);
            using (var s = Produto("2"))
            {
                // 100103 is a blocked destination and is refused with its block reason.
                s.Digitar("Entry [", "100103");
                s.Tocar("Button: Movimentar");
                Assert.Contains("Endereço Bloqueado. Motivo: Avaria na estrutura", s.Tela);
            }
        }

        [Fact]
        public void MovPosicaoMoveAPosicaoInteira()
        {
            using var s = Origem();
            s.Digitar("[Código de Barras Endereço Origem]", "100102");
            s.Tocar("Button: OK");
            Assert.Contains("Saldo: 8", s.Tela);
            // menu 2 switches to the whole-position move; the lookup by code 101 afterwards finds
            // P13 with the full balance of 8.
            s.Rodar("menu 2");
            s.Digitar("[Código de Barras Endereço Destino]", "100101");
            s.Tocar("Button: Movimentar");
            s.Rodar("answer Sim");
            Assert.Contains("Operação realizada com sucesso", s.Tela);
            s.Rodar("answer Ok");
            s.Rodar("menu 1", "menu 5");
            s.Digitar("[Código Endereço]", "101");
            s.Rodar("enter 1");
            Assert.Contains("Produto: P13 - PORCA", s.Tela);
            Assert.Contains("Saldo: 8", s.Tela);
        }

        [Fact]
        public void OQueAPreSaidaAindaTemASepararBloqueiaMovPosicaoESaiComASeparacao()
        {
            using var s = Origem();
            s.Digitar("[Código de Barras Endereço Origem]", "111");
            s.Tocar("Button: OK");
            // Address 111 holds 30 with 5 reserved for a pre-exit, so 25 can move, and a
            // whole-position move is refused.
            Assert.Contains("Saldo: 30  Reservado: 5  Qtde. Mov.: 25", s.Tela);
            s.Menu("Mov. Posição");
            s.Digitar("[Código de Barras Endereço Destino]", "100101");
            s.Tocar("Button: Movimentar");
            s.Rodar("answer Sim");
            Assert.Contains("Há saldo reservado para pré-saída no endereço de origem.", s.Tela);

            s.Rodar("answer Ok");
            s.Menu("Menu");
            s.Tocar("Button: Separação - Saída");
            s.Digitar("[Código Barras]", "123");
            s.Tocar("Button: OK");
            // Separating 2 from 111 for pre-exit 123 must leave balance 28 and reserved 3, that is
            // 30 − 2 and 5 − 2.
            SeparacaoTests.Separar(s, "111", "7891234567895", "2", "L1", "31122026");
            // The restart and manual login return to a fresh menu before the address is checked.
            s.Iniciar();
            s.Tocar("Button: Login");
            s.Digitar("[Login]", "ana");
            s.Digitar("[Senha]", "123");
            s.Tocar("Button: Entrar");
            s.Menu("Identificação Posição Pallet");
            s.Digitar("[Código Endereço]", "111");
            s.Rodar("enter 1");
            Assert.Contains("Saldo: 28  Reservado: 3", s.Tela);
        }

        [Fact]
        public void ClienteComInventarioAbertoNaoMovimenta()
        {
            // The app alerts about the open inventory and stays on MainPage.
            using var s = Origem("item 2 2");
            Assert.Contains("Alert: Inventário Aberto", s.Tela);
            Assert.Contains("[MainPage]", s.Tela);
        }
    }
}
