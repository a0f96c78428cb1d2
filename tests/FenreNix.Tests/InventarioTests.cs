/*
 * Checks inventory counting for user ana. Enderecos opens the first inventory's address list, and
 * Contagem goes on to address 106 and confirms, reaching the counting page. The tests add, delete
 * and re-add a count and finalize the position, and fill the quantity from the camera. They handle
 * a recount list with a product outside it. They refuse an address outside the inventory, a
 * missing quantity, a missing lot and a finalized address entered again.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class InventarioTests
    {
        static Sessao Enderecos()
        {
            var s = new Sessao();
            s.Entrar("ana", "123");
            s.Tocar("Button: Inventário");
            s.Rodar("item " + s.Num("ListView") + " 1");
            return s;
        }

        /// <summary>
        /// Builds on Enderecos, so every test using it starts from the same inventory and address
        /// 106.
        /// </summary>
        static Sessao Contagem()
        {
            var s = Enderecos();
            s.Digitar("Entry [", "106");
            // Enter on the address asks for confirmation, which is answered Sim.
            s.Rodar("enter 1", "answer Sim");
            return s;
        }

        [Fact]
        public void ContaAPosicaoExcluiRecontaEFinaliza()
        {
            using var s = Contagem();
            Assert.Contains("[InventarioContagemPage]", s.Tela);
            s.Digitar("[EAN, GS1]", "7890000000215");
            s.Digitar("[Qtde.]", "11");
            s.Tocar("Button: Adicionar");
            Assert.Contains("Alert: Sucesso | Produto adicionado ao inventário com sucesso", s.Tela);
            // menu 2 switches to the counted view where the 11 appears; menu 1 later returns to
            // counting.
            s.Rodar("answer Ok", "menu 2");
            Assert.Contains("Quantidade: 11", s.Tela);
            // Taps the first counted item and confirms deleting it.
            s.Rodar("item 1 1");
            s.Rodar("answer Sim");
            Assert.Contains("Contagem excluída com sucesso", s.Tela);
            s.Rodar("answer Ok");
            Assert.DoesNotContain("Quantidade: 11", s.Tela);
            s.Rodar("menu 1");

            s.Digitar("[EAN, GS1]", "7890000000215");
            s.Digitar("[Qtde.]", "12");
            s.Tocar("Button: Adicionar");
            s.Rodar("answer Ok");
            s.Tocar("Button: Finalizar");
            s.Rodar("answer Sim");
            Assert.Contains("Alert: Sucesso | Operação realizada com sucesso", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("[ListaEnderecoInventarioPage]", s.Tela);
            // After finalizing, the list shows G2>R1>F1>B2>N1 but no longer G2>R1>F1>B1>N1, the
            // position just counted.
            Assert.Contains("G2>R1>F1>B2>N1", s.Tela);
            Assert.DoesNotContain("G2>R1>F1>B1>N1", s.Tela);
        }

        [Fact]
        public void CameraDeQuantidadePreencheAQtdeOuRecusaUmaLeituraQueNaoEhNumero()
        {
            using var s = Contagem();
            s.Digitar("[EAN, GS1]", "7890000000215");
            // Tapping the element after Qtde. and scanning 6 fills the quantity; a later scan of
            // 6x is not a number and raises the invalid-reading alert instead.
            s.Rodar("tap " + (s.Num("[Qtde.]") + 1), "scan 6");
            Assert.Contains("Entry [Qtde.]: 6", s.Tela);
            s.Tocar("Button: Adicionar");
            Assert.Contains("Produto adicionado ao inventário com sucesso", s.Tela);
            s.Rodar("answer Ok", "tap " + (s.Num("[Qtde.]") + 1), "scan 6x");
            Assert.Contains("Alert: Leitura Inválida | Valor inválido para o campo Quantidade!", s.Tela);
        }

        [Fact]
        public void RecontagemSalvaOProdutoListadoEForcaUmProdutoForaDaLista()
        {
            using var s = Enderecos();
            s.Digitar("Entry [", "108");
            s.Rodar("enter 1", "answer Sim");
            // Address 108 opens with a recount list that holds B21 - CAIXA PAPELAO.
            Assert.Contains("Label: Produtos para Recontagem", s.Tela);
            Assert.Contains("Label: Produto: B21 - CAIXA PAPELAO", s.Tela);
            s.Digitar("[EAN, GS1]", "7890000000215");
            s.Digitar("[Qtde.]", "4");
            // Picking the listed product and confirming saves it with quantity 4 and empties the
            // recount list.
            s.Rodar("item " + s.Num("ListView") + " 1", "answer Sim");
            Assert.Contains("Alert: Sucesso | Produto adicionado ao inventário com sucesso", s.Tela);
            Assert.Contains("ListView (0 rows", s.Tela);

            s.Rodar("answer Ok");
            s.Digitar("[EAN, GS1]", "7890000000222");
            s.Digitar("[Qtde.]", "2");
            s.Digitar("[Lote]", "LX");
            s.Tocar("Button: Adicionar");
            // 7890000000222 is not in the recount, and answering Sim forces its count with lot LX.
            Assert.Contains("Esse produto não faz parte da contagem", s.Tela);
            s.Rodar("answer Sim");
            Assert.Contains("Alert: Produto | Contagem do produto adicionada com sucesso!", s.Tela);
            s.Rodar("answer Ok");
            s.Menu("Contados");
            Assert.Contains("Quantidade: 4", s.Tela);
            // Contados lists both counts: quantity 4 from the listed product and lot LX from the
            // forced one.
            Assert.Contains("Lote: LX", s.Tela);
        }

        [Fact]
        public void SemInventarioAbertoOuEnderecoForaDoInventarioOuSemQuantidadeSaoRecusados()
        {
            using (var s = Enderecos())
            {
                s.Digitar("Entry [", "9999");
                s.Rodar("enter 1");
                Assert.Contains("Endereço indisponível nesse inventário", s.Tela);
            }
            using (var s = Contagem())
            {
                s.Digitar("[EAN, GS1]", "7890000000215");
                // Adicionar without a Qtde. value gives the quantity prompt.
                s.Tocar("Button: Adicionar");
                Assert.Contains("Informe a quantidade do produto", s.Tela);
                s.Rodar("answer Ok");
                s.Digitar("[EAN, GS1]", "7890000000222");
                s.Digitar("[Qtde.]", "3");
                s.Tocar("Button: Adicionar");
                // This product needs a lot, so a count without one is refused with a message
                // mentioning LOTE.
                Assert.Contains("LOTE", s.Tela);
                s.Rodar("answer Ok");

                s.Tocar("Button: Finalizar");
                // Finalizing here takes two confirmations; afterwards address 106 is refused as
                // unavailable.
                s.Rodar("answer Sim", "answer Sim");
                s.Rodar("answer Ok");
                Assert.Contains("[ListaEnderecoInventarioPage]", s.Tela);
                s.Digitar("Entry [", "106");
                s.Rodar("enter 1");
                Assert.Contains("Endereço indisponível nesse inventário", s.Tela);
            }
        }
    }
}
