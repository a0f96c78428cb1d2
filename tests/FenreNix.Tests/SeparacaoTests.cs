/*
 * Tests the outbound separation flow as user ana. Abrir logs in and opens a pre-saída by code, and
 * Separar fills one product line. Code 123 opens a product list, and the tests finish it, overfill
 * it, or finish it partially. Code 124 opens pallet identification first.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class SeparacaoTests
    {
        /// <summary>
        /// Leaves the session on whatever screen the code leads to: product list for 123, pallet
        /// identification for 124.
        /// </summary>
        static Sessao Abrir(string codigo)
        {
            var s = new Sessao();
            s.Entrar("ana", "123");
            s.Tocar("Button: Separação - Saída");
            s.Digitar("[Código Barras]", codigo);
            s.Tocar("Button: OK");
            return s;
        }

        /// <summary>
        /// Fields are filled address, EAN, then the optional lot and expiry, then quantity, and OK
        /// comes last. Lot and expiry are typed only when given, for products whose screen asks for
        /// them.
        /// </summary>
        internal static void Separar(Sessao s, string endereco, string ean, string quantidade, string lote = null, string validade = null)
        {
            s.Digitar("[Cód. Barras End.]", endereco);
            s.Digitar("[EAN, GS1]", ean);
            if (lote != null)
                s.Digitar("[Lote]", lote);
            if (validade != null)
                s.Digitar("[Validade]", validade);
            s.Digitar("[Qtde.]", quantidade);
            s.Tocar("Button: OK");
        }

        [Fact]
        public void SeparaAsDuasLinhasFinalizaComVolumesEGeraASaidaReal()
        {
            using var s = Abrir("123");
            Assert.Contains("[ListaPreSaidaProdutoSeparacaoGalrivanPage]", s.Tela);
            Separar(s, "110", "7890000000130", "10");
            Assert.Contains("Produto inserido com sucesso", s.Tela);
            s.Rodar("answer Ok");
            Separar(s, "111", "7891234567895", "5", "L1", "31122026");
            Assert.Contains("Produto inserido com sucesso", s.Tela);
            s.Rodar("answer Ok");

            // "Sim" confirms finishing. The volume count of 2 is accepted here because both lines
            // were fully separated.
            s.Tocar("Button: Finalizar");
            s.Rodar("answer Sim");
            Assert.Contains("Qtde. Volume", s.Tela);
            s.Digitar("Entry []", "2");
            s.Tocar("Button: Ok");
            Assert.Contains("Separação finalizada com sucesso", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("Deseja gerar a Saída Real?", s.Tela);
            // After the real exit is generated, declining labels and expedition returns to
            // MainPage.
            s.Rodar("answer SIM");
            Assert.Contains("Alert: WMS | Saída real gerada", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("etiquetas de expedição", s.Tela);
            s.Rodar("answer Não");
            Assert.Contains("incluir esse pedido em uma expedição", s.Tela);
            s.Rodar("answer Não");
            Assert.Contains("[MainPage]", s.Tela);

            // Reopening the list checks that the finished order PED-9 is no longer offered.
            s.Tocar("Button: Separação - Saída");
            Assert.DoesNotContain("PED-9", s.Tela);
        }

        [Fact]
        public void SepararMaisQueOPedidoEhRecusado()
        {
            using var s = Abrir("123");
            // The first test separates 10 of this EAN at address 110 without complaint, so 11 is
            // one over and triggers the overflow message.
            Separar(s, "110", "7890000000130", "11");
            Assert.Contains("Estouro da quantidade identificado", s.Tela);
        }

        [Fact]
        public void FinalizarComSeparacaoParcialEhRecusadoQuandoOClienteNaoPermite()
        {
            // Only the first of the two lines is separated, so finishing is a partial exit, which
            // this client refuses after the volume count.
            using var s = Abrir("123");
            Separar(s, "110", "7890000000130", "10");
            s.Rodar("answer Ok");
            s.Tocar("Button: Finalizar");
            s.Rodar("answer Sim");
            s.Digitar("Entry []", "1");
            s.Tocar("Button: Ok");
            Assert.Contains("não permite Saída Parcial", s.Tela);
        }

        [Fact]
        public void PalletDaSeparacaoComPrefixoDeOutraPreSaidaEhRecusadoEOCertoEhFinalizado()
        {
            using var s = Abrir("124");
            Assert.Contains("[PreSaidaIdentificacaoPalletGalrivanPage]", s.Tela);
            // The refused identifier starts 000999, while the accepted one starts 000124, matching
            // the pre-saída code 124 that was opened.
            s.Digitar("[Código Ident. do Pallet]", "000999000001");
            s.Tocar("Button: OK");
            Assert.Contains("Este identificador não pertence a Pré-Saída escolhida", s.Tela);
            s.Rodar("answer Ok");
            s.Digitar("[Código Ident. do Pallet]", "000124000001");
            s.Tocar("Button: OK");
            Separar(s, "110", "7890000000130", "4");
            Assert.Contains("Produto inserido com sucesso", s.Tela);
            s.Rodar("answer Ok");
            s.Menu("Finalizar Pallet");
            s.Rodar("answer Sim");
            Assert.Contains("Pallet finalizado com sucesso", s.Tela);
        }
    }
}
