/*
 * Drives the app end to end through a Sessao to exercise pre-load work: scanning items into a
 * warehouse address, moving part of an item, and the rejections along the way. Enderecos logs in,
 * opens the first pre-load and scans address 401. Bipados builds on that by adding one product,
 * then reopens the same pre-load. Movimentar moves part of that item. Each test starts from one of
 * these helpers and checks the screen text after each step.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class PreCargaTests
    {
        /// <summary>
        /// Setup fails early unless the pre-load numbered 50 is listed, and fails if entering the
        /// address leaves UNHANDLED on the screen.
        /// </summary>
        static Sessao Enderecos()
        {
            var s = new Sessao();
            s.Entrar("bruno", "456");
            s.Menu("Pré-Carga");
            Assert.Contains("Número: 50", s.Tela);
            // The "item" command opens the first row of the first ListView on the screen.
            s.Rodar("item " + s.Num("ListView") + " 1");
            s.Tocar("Label: Selecionar endereço");
            s.Digitar("[Escaneie um endereço]", "401");
            s.Rodar("enter " + s.Num("[Escaneie um endereço]"));
            Assert.DoesNotContain("UNHANDLED", s.Tela);
            return s;
        }

        /// <summary>
        /// Leaves 20 units of the product, lot L2401, at address 401, with the pre-load reopened so
        /// its item count shows.
        /// </summary>
        static Sessao Bipados()
        {
            var s = Enderecos();
            s.Tocar("Button: Bipar/Adicionar Itens");
            s.Digitar("[EAN, GS1]", "7891000300015");
            s.Digitar("[Qtde.]", "20");
            s.Digitar("[Lote]", "L2401");
            s.Tocar("Button: Salvar");
            s.Menu("Lista de Pré-Cargas");
            s.Rodar("item " + s.Num("ListView") + " 1");
            return s;
        }

        /// <summary>
        /// With camera set, the destination is delivered by a scan command instead of typing; the
        /// label code must resolve to the ARRUELA LISA item.
        /// </summary>
        static void Movimentar(Sessao s, string destino, string quantidade, bool camera = false)
        {
            s.Tocar("Button: Movimentação");
            // The item's code, as its printed label gives it (the first item a fresh server makes).
            s.Digitar("[Etiqueta Pré-Carga]", "100001");
            Assert.Contains("ARRUELA LISA", s.Tela);
            // Back from the camera, the page focuses the emptied label field again.
            if (camera)
                s.Rodar("tap " + (s.Num("[Endereço Destino]") + 1), "scan " + destino);
            else
                s.Digitar("[Endereço Destino]", destino);
            s.Digitar("[Quantidade]", quantidade);
            s.Tocar("Button: Salvar");
        }

        [Fact]
        public void BipaNoEnderecoMovimentaParteEImprimeAEtiqueta()
        {
            using var s = Bipados();
            Assert.Contains("Qtd. Itens: 1", s.Tela);
            Movimentar(s, "402", "5", camera: true);
            // The move needs a yes to the confirmation before the success message appears.
            s.Rodar("answer Sim");
            Assert.Contains("Movimentação realizada com sucesso!", s.Tela);
            s.Rodar("answer Ok");
            s.Menu("Seleção de Endereço");
            s.Rodar("refresh " + s.Num("ListView"));
            // Moving 5 of the 20 units from 401 to 402 leaves 15 at 401 and 5 at 402.
            Assert.Contains("Qtde: 15", s.Tela);
            Assert.Contains("Qtde: 5", s.Tela);

            s.Rodar("item " + s.Num("ListView") + " 1");
            Assert.Contains("[ImprimirEtiquetaPreCargaItemPage", s.Tela);
            // Choosing the picker's second option and then the first row returns to address
            // selection.
            s.Rodar("pick " + s.Num("Picker") + " 2", "item " + s.Num("ListView") + " 1");
            Assert.Contains("[SelecaoEnderecoPage]", s.Tela);
        }

        [Fact]
        public void EnderecoDeOutroClienteSoServeSeCompartilhado()
        {
            using var s = Enderecos();
            s.Digitar("[Escaneie um endereço]", "104");
            // Address 104 is refused for the current client, but 403 is accepted and shows its
            // full path.
            Assert.Contains("O cliente atual não é inquilino de utilização do endereço", s.Tela);
            s.Rodar("answer Ok");
            s.Digitar("[Escaneie um endereço]", "403");
            Assert.Contains("Entry [Escaneie um endereço]: G6>R1>F1>B3>N1", s.Tela);
        }

        [Fact]
        public void BuscaDoProdutoPelaDescricaoPreencheOEan()
        {
            using var s = Enderecos();
            s.Tocar("Button: Bipar/Adicionar Itens");
            s.Tocar("Button: ...");
            s.Digitar("[Descrição Produto]", "arruela");
            s.Tocar("Button: Buscar");
            Assert.Contains("Qtd Produtos: 1", s.Tela);
            s.Rodar("item " + s.Num("ListView") + " 1");
            Assert.Contains("[BipagemProdutoPage]", s.Tela);
            Assert.Contains("Entry [EAN, GS1]: 7891000300015", s.Tela);
            Assert.Contains("PC-ARR - ARRUELA LISA", s.Tela);
        }

        [Fact]
        public void MovimentarMaisQueOItemOuParaOMesmoEnderecoEhRecusado()
        {
            using var s = Bipados();
            // 30 is more than the 20 units added in Bipados, so the move is refused.
            Movimentar(s, "402", "30");
            Assert.Contains("maior que a quantidade do Item selecionado", s.Tela);
            s.Rodar("answer Ok");
            // Destination 401 is where the item already is, so this move is refused too.
            s.Digitar("[Endereço Destino]", "401");
            s.Digitar("[Quantidade]", "5");
            s.Tocar("Button: Salvar");
            Assert.Contains("O endereço de destino selecionado é o mesmo em que o Item já está.", s.Tela);
        }
    }
}
