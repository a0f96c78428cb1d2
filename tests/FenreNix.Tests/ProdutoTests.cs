/*
 * Tests product lookups for user ana. ComCliente selects a client through menu 2; from there menu
 * 3 identifies a product by EAN and menu 4 lists products. The tests show balances and label
 * printing, generate a barcode for a product without one and list what an address holds. They also
 * feed four label formats to the countback entry and check the lot and validity those labels fill
 * in.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class ProdutoTests
    {
        static Sessao ComCliente()
        {
            var s = new Sessao();
            s.Entrar("ana", "123");
            s.Rodar("menu 2");
            s.Rodar("item 2 1");
            return s;
        }

        [Fact]
        public void IdentificacaoDeProdutoMostraSaldosEImprimeEtiqueta()
        {
            using var s = ComCliente();
            s.Rodar("menu 3");
            s.Digitar("[EAN, GS1]", "7891234567895");
            Assert.Contains("Label: P11 - PARAFUSO 10MM", s.Tela);
            // Enter lists the positions of P11, with balance 10, reserved 0 and movable 10 at
            // G1>R1>F1>B1>N1.
            s.Rodar("enter 1");
            Assert.Contains("End.: G1>R1>F1>B1>N1", s.Tela);
            Assert.Contains("Saldo: 10  Reservado: 0  Qtd. Mov.: 10", s.Tela);
            Assert.Contains("Lote: L001    Validade: 31/12/2026", s.Tela);

            // Tapping the code label opens label printing; after a quantity of 2, ZEBRA DOCA 1 is
            // shown, and the next item pick returns to identification.
            s.Tocar("Label: Código: P11");
            Assert.Contains("[ListarEtiquetaPorProduto, modal]", s.Tela);
            s.Rodar("item 3 1");
            s.Digitar("Entry []", "2");
            s.Tocar("Button: Ok");
            Assert.Contains("Label: ZEBRA DOCA 1", s.Tela);
            s.Rodar("item 2 1");
            Assert.Contains("[IdentificacaoPorEanPage]", s.Tela);

            // An EAN with no product gives the not-found message, which repeats the code.
            s.Digitar("[EAN, GS1]", "0000000000000");
            Assert.Contains("Não foi localizado produto com o código de barras 0000000000000", s.Tela);
        }

        [Fact]
        public void ListaDeProdutoGeraCodigoDeBarrasParaProdutoSemCodigo()
        {
            using var s = ComCliente();
            s.Rodar("menu 4", "answer Sim");
            Assert.Contains("Produto: P13 - PORCA", s.Tela);
            // The filter p12 narrows the list to one row, the product without a barcode.
            s.Digitar("[Código ou Descrição]", "p12");
            Assert.Contains("ListView (1 rows", s.Tela);
            s.Rodar("item 2 1", "answer Sim");
            Assert.Contains("Este produto não possui código de barras cadastrado", s.Tela);
            // Accepting generation creates the code, after which the label page shows EAN
            // 2000000000121.
            s.Rodar("answer Sim");
            Assert.Contains("Código de barras gerado!", s.Tela);
            s.Rodar("answer Ok", "item 2 1", "answer Sim");
            Assert.Contains("[ListarEtiquetaPorProduto, modal]", s.Tela);
            Assert.Contains("EAN: 2000000000121", s.Tela);
        }

        [Fact]
        public void IdentificacaoPosicaoPalletListaOQueHaNoEndereco()
        {
            using var s = new Sessao();
            s.Entrar("ana", "123");
            s.Rodar("menu 5");
            s.Digitar("[Código Endereço]", "100");
            s.Rodar("enter 1");
            Assert.Contains("Produto: P11 - PARAFUSO 10MM", s.Tela);
            Assert.Contains("Saldo: 10  Reservado: 0  NF Ent.: 12345", s.Tela);
            Assert.Contains("Cliente: Mariana Ltda", s.Tela);
            // 9999 holds nothing and gives the empty-position message, while a product EAN typed
            // as an address gives an error alert.
            s.Digitar("[Código Endereço]", "9999");
            s.Rodar("enter 1");
            Assert.Contains("Não há produtos armazenados nessa posição no código 9999", s.Tela);
            s.Rodar("answer OK");
            s.Digitar("[Código Endereço]", "7891234567895");
            s.Rodar("enter 1");
            Assert.Contains("Alert: Erro |", s.Tela);
        }

        /// <summary>The label parsers, through the counting view of the countback page.</summary>
        [Theory]
        [InlineData("(01)07891234567895(17)261231(10)L001", "L001", "31/12/2026")]
        [InlineData("01078912345678951726123110L002", "L002", "31/12/2026")]
        [InlineData("7891234567895;L9;2026-12-31;1;1;1;11", "L9", "31/12/2026")]
        [InlineData("\u001d0107891234567895" + "10L123\u001d" + "17261130" + "90FAB01\u001d" + "91R001", "L123", "30/11/2026")]
        public void EtiquetasGs1QrERastreabilidadePreenchemLoteEValidade(string etiqueta, string lote, string validade)
        {
            using var s = new Sessao();
            s.Entrar("carla", "789");
            s.Rodar("answer Ok");
            s.Digitar("[Código de Barras Endereço Origem]", "100100");
            s.Tocar("Button: OK");
            // Each label must set product P11 and fill Lote and Validade; in the first, GS1
            // (17)261231 is the expiry 31/12/2026 and (10)L001 the lot.
            s.Digitar("[EAN, GS1]", etiqueta);
            Assert.Contains("Label: P11 - PARAFUSO 10MM", s.Tela);
            Assert.Contains("Entry [Lote]: " + lote, s.Tela);
            Assert.Contains("MaskedEntry [Validade]: " + validade, s.Tela);
        }
    }
}
