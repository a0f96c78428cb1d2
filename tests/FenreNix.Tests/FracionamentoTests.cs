/*
 * Walks the fractioning flow for user bruno. Funcoes opens the first fractioning entry, and
 * Coletar fills address, EAN, lot L2401 and quantity before pressing Adicionar. The full path
 * moves 10 units from 301 to 900 and concludes the move stage. It then stores them from 900 to 302
 * and concludes release, after which the list is empty. The second test checks that the store
 * button is disabled before any move, that 11 exceeds the remaining quantity and that a
 * destination other than 900 is refused.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class FracionamentoTests
    {
        static Sessao Funcoes()
        {
            var s = new Sessao();
            s.Entrar("bruno", "456");
            s.Tocar("Button: Fracionamento");
            // Opens the first row of the list located through Num.
            s.Rodar("item " + s.Num("ListView") + " 1");
            return s;
        }

        static void Coletar(Sessao s, string endereco, string quantidade)
        {
            s.Digitar("[Endereço]", endereco);
            s.Digitar("[EAN, GS1]", "7891000200018");
            s.Digitar("[Lote]", "L2401");
            s.Digitar("[Qtde.]", quantidade);
            s.Tocar("Button: Adicionar");
        }

        [Fact]
        public void MovimentaArmazenaELiberaOFracionamento()
        {
            using var s = Funcoes();
            s.Tocar("Button: Movimentar para endereço de Fracionamento");
            // 10 is the full remaining quantity for the item; the other test shows 11 being
            // refused.
            Coletar(s, "301", "10");
            Assert.Contains("Qtd Bipada: 10", s.Tela);
            s.Tocar("Button: Movimentar");
            // 900 is the fractioning address this entry accepts; the other test shows 302 being
            // refused at this step.
            s.Digitar("Entry [", "900");
            s.Tocar("Button: Concluir");
            Assert.Contains("Procedimento concluído com sucesso!", s.Tela);
            s.Rodar("answer Ok");

            // Each stage reopens the entry from the list before its next button is available.
            s.Rodar("item " + s.Num("ListView") + " 1");
            s.Tocar("Button: Concluir Etapa Movimentação");
            s.Rodar("answer Sim");
            Assert.Contains("Movimentação finalizada!", s.Tela);
            s.Rodar("answer Ok");

            s.Rodar("item " + s.Num("ListView") + " 1");
            s.Tocar("Button: Armazenar para Liberação de Fracionados");
            // Storing collects from 900, the address the units were moved to in the previous
            // stage.
            Coletar(s, "900", "10");
            s.Tocar("Button: Armazenar");
            s.Digitar("Entry [", "302");
            s.Tocar("Button: Concluir");
            Assert.Contains("Procedimento concluído com sucesso!", s.Tela);
            s.Rodar("answer Ok");

            s.Rodar("item " + s.Num("ListView") + " 1");
            s.Tocar("Button: Concluir Etapa Liberação");
            s.Rodar("answer Sim");
            Assert.Contains("Liberação finalizada!", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("ListView (0 rows", s.Tela);
        }

        [Fact]
        public void QuantidadeAcimaDoFaltanteEOutroDestinoSaoRecusados()
        {
            using var s = Funcoes();
            // Before any movement the release action is shown as disabled.
            Assert.Contains("Button: Armazenar para Liberação de Fracionados (disabled)", s.Tela);
            s.Tocar("Button: Movimentar para endereço de Fracionamento");
            Coletar(s, "301", "11");
            Assert.Contains("A quantidade digitada supera a quantidade faltante para o item!", s.Tela);
            s.Rodar("answer Ok");
            Coletar(s, "301", "10");
            s.Tocar("Button: Movimentar");
            s.Digitar("Entry [", "302");
            s.Tocar("Button: Concluir");
            Assert.Contains("Endereço difere do configurado no fracionamento!", s.Tela);
        }
    }
}
