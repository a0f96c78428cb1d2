/*
 * Covers the countback flow for user carla, who has a pending countback at origin G1>R1>F1>B1>N1
 * when she logs in. Contar fills EAN, lot L001, validity and quantity, checks the success alert
 * and dismisses it. The tests count a divergent quantity against the expected 10, go to
 * validation, recount and finish. They also refuse a wrong or unknown origin barcode and delete a
 * count before closing with divergence. A fresh login after finishing must show no pending alert.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class CountbackTests
    {
        /// <summary>
        /// Leaves the counting page ready for another count or Finalizar, since the success alert
        /// is already answered.
        /// </summary>
        static void Contar(Sessao s, string quantidade)
        {
            s.Digitar("[EAN, GS1]", "7891234567895");
            s.Digitar("[Lote]", "L001");
            s.Digitar("[Validade]", "31122026");
            s.Digitar("[Qtde.]", quantidade);
            s.Tocar("Button: Ok");
            Assert.Contains("Alert: Sucesso | Contagem adicionada!", s.Tela);
            s.Rodar("answer Ok");
        }

        [Fact]
        public void CountbackPendenteComDivergenciaRecontaEFinaliza()
        {
            using var s = new Sessao();
            s.Entrar("carla", "789");
            Assert.Contains("[CountbackBiparEnderecoPage]", s.Tela);
            Assert.Contains("Alert: Aviso | Você possui um countback pendente!", s.Tela);
            Assert.Contains("End. Origem: G1>R1>F1>B1>N1 [100]", s.Tela);
            s.Rodar("answer Ok");

            s.Digitar("[Código de Barras Endereço Origem]", "100100");
            s.Tocar("Button: OK");
            Assert.Contains("[CountbackProdutoPage]", s.Tela);
            Assert.Contains("Quantidade: 10", s.Tela);

            // Counting 4 against the expected 10 shows quantity 4, and the typed validity 31122026
            // is displayed as 31/12/2026.
            Contar(s, "4");
            Assert.Contains("Quantidade: 4", s.Tela);
            Assert.Contains("Lote: L001    Validade: 31/12/2026", s.Tela);
            s.Tocar("Button: Finalizar");
            s.Rodar("answer Sim");
            // With a divergent total, finalizing leads to the validation page instead of closing
            // the countback.
            Assert.Contains("[CountbackValidacao]", s.Tela);

            s.Tocar("Button: Recontar");
            Contar(s, "6");
            s.Tocar("Button: Finalizar");
            s.Rodar("answer Sim");
            Assert.Contains("Alert: Sucesso | Countback finalizado com sucesso!", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("[MainPage]", s.Tela);

            // A restart with manual login must land on MainPage with no alert, which shows the
            // countback is no longer pending.
            s.Iniciar();
            s.Tocar("Button: Login");
            s.Digitar("[Login]", "carla");
            s.Digitar("[Senha]", "789");
            s.Tocar("Button: Entrar");
            Assert.Contains("[MainPage]", s.Tela);
            Assert.DoesNotContain("Alert", s.Tela);
        }

        [Fact]
        public void EnderecoDiferenteOuDesconhecidoERecusado()
        {
            using var s = new Sessao();
            s.Entrar("carla", "789");
            s.Rodar("answer Ok");
            // 100101 is not the pending origin, while 999 matches no address; each case gets its
            // own message.
            s.Digitar("[Código de Barras Endereço Origem]", "100101");
            s.Tocar("Button: OK");
            Assert.Contains("Endereço de origem diferente", s.Tela);
            s.Rodar("answer Ok");
            s.Digitar("[Código de Barras Endereço Origem]", "999");
            s.Tocar("Button: OK");
            Assert.Contains("Não foi localizado nenhum endereço com o código de barras informado", s.Tela);
        }

        [Fact]
        public void ExcluirContagemEFinalizarComDivergenciaFechaOCountback()
        {
            using var s = new Sessao();
            s.Entrar("carla", "789");
            s.Rodar("answer Ok");
            s.Digitar("[Código de Barras Endereço Origem]", "100100");
            s.Tocar("Button: OK");
            Contar(s, "4");
            // Deleting the only count leaves the list with zero rows.
            s.Tocar("Swipe: Deletar");
            s.Rodar("answer Sim");
            Assert.Contains("Alert: Sucesso | A contagem foi excluída com sucesso!", s.Tela);
            Assert.Contains("ListView (0 rows", s.Tela);
            s.Rodar("answer Ok");

            Contar(s, "3");
            s.Tocar("Button: Finalizar");
            s.Rodar("answer Sim");
            // The second Finalizar, on the validation page, closes the countback even though 3
            // differs from the expected 10.
            s.Tocar("Button: Finalizar");
            Assert.Contains("Sucesso", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("[MainPage]", s.Tela);
        }
    }
}
