/*
 * Tests the dispatch flow: create a dispatch from a first volume, add and remove volumes, refuse
 * codes of another client or of the wrong form, and reach a dispatch from the end of a separation.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class ExpedicaoTests
    {
        /// <summary>
        /// Opens a new dispatch with the forecast date typed as bare digits, which the list later
        /// shows as 20/12/2026, and a first volume code, then taps Salvar and leaves the next
        /// prompt to the caller.
        /// </summary>
        static Sessao Adicionar(string volume)
        {
            var s = new Sessao();
            s.Entrar("ana", "123");
            s.Tocar("Button: Expedição");
            s.Tocar("Button: Adicionar Expedição");
            s.Digitar("[Prev. Embarque]", "20122026");
            s.Digitar("[Código Barras Volume]", volume);
            s.Tocar("Button: Salvar");
            return s;
        }

        [Fact]
        public void CriaExpedicaoAdicionaERemoveVolumes()
        {
            using var s = Adicionar("700001");
            s.Rodar("answer Sim");
            Assert.Contains("Alert: Sucesso | Expedição gerada com sucesso", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("[ExpedicaoVolumePage]", s.Tela);
            Assert.Contains("Volume: 1 / 3   Cód. Barras: 700001", s.Tela);
            // 700002 is added with the button and 700003 by enter on the field, so both ways of
            // adding are covered.
            s.Digitar("Entry [", "700002");
            s.Tocar("Button: Adicionar");
            s.Digitar("Entry [", "700003");
            s.Rodar("enter " + s.Num("Entry ["));
            Assert.Contains("Cód. Barras: 700003", s.Tela);
            s.Digitar("Entry [", "700021");
            s.Tocar("Button: Adicionar");
            Assert.Contains("O volume pertence a outro cliente.", s.Tela);
            s.Rodar("answer Ok");
            s.Digitar("Entry [", "7891234567895");
            s.Tocar("Button: Adicionar");
            Assert.Contains("Código de barras 7891234567895 inválido", s.Tela);
            s.Rodar("answer Ok");

            // Removing row 3, the 700003 volume added last, needs a confirmation before it leaves
            // the list.
            s.Rodar("item " + s.Num("ListView") + " 3", "answer Sim");
            Assert.Contains("Volume removido com sucesso!", s.Tela);
            s.Rodar("answer Ok");
            Assert.DoesNotContain("Cód. Barras: 700003", s.Tela);

            s.Menu("Voltar");
            Assert.Contains("[ListaExpedicaoPage]", s.Tela);
            Assert.Contains("Previsão Embarque: 20/12/2026", s.Tela);
        }

        [Fact]
        public void CodigoDeVolumeNaoNumericoOuDeEanEhRecusado()
        {
            using var s = Adicionar("abc");
            Assert.Contains("Informe o código de barras de volume válido", s.Tela);
            s.Rodar("answer Ok");
            s.Digitar("[Código Barras Volume]", "7891234567895");
            s.Tocar("Button: Salvar");
            Assert.Contains("Informe o código de barras de volume válido", s.Tela);
        }

        [Fact]
        public void PedidoSeparadoEntraNumaExpedicaoPelaPerguntaDoFim()
        {
            // Separates an order at addresses 110 and 111, the second product also asking for lot
            // and expiry, then finishes and answers the prompts that follow.
            using var s = new Sessao();
            s.Entrar("ana", "123");
            s.Tocar("Button: Separação - Saída");
            s.Digitar("[Código Barras]", "123");
            s.Tocar("Button: OK");
            foreach (var (end, ean, qtd, lote) in new[] { ("110", "7890000000130", "10", (string)null), ("111", "7891234567895", "5", "L1") })
            {
                s.Digitar("[Cód. Barras End.]", end);
                s.Digitar("[EAN, GS1]", ean);
                if (lote != null)
                {
                    s.Digitar("[Lote]", lote);
                    s.Digitar("[Validade]", "31122026");
                }
                s.Digitar("[Qtde.]", qtd);
                s.Tocar("Button: OK");
                s.Rodar("answer Ok");
            }
            s.Tocar("Button: Finalizar");
            s.Rodar("answer Sim");
            s.Digitar("Entry []", "2");
            s.Tocar("Button: Ok");
            // The three answers follow the prompts after the count is confirmed; the last Sim
            // leads to the modal label page.
            s.Rodar("answer Ok", "answer NÃO", "answer Sim");
            Assert.Contains("[ImprimirEtiquetaVolumePage, modal]", s.Tela);
            // Picking a label row asks whether to put the order in a dispatch; Sim lists the
            // dispatches and row 1 adds it, which the dispatch detail then shows by invoice and
            // order.
            s.Rodar("item " + s.Num("ListView") + " 1");
            Assert.Contains("incluir esse pedido em uma expedição", s.Tela);
            s.Rodar("answer Sim");
            Assert.Contains("[ListaExpedicaoViaSeparacaoConferenciaPage]", s.Tela);
            s.Rodar("item " + s.Num("ListView") + " 1");

            s.Rodar("menu 1");
            s.Tocar("Button: Expedição");
            s.Rodar("item " + s.Num("ListView") + " 1");
            Assert.Contains("NF/Controle: 4567   Pedido: PED-9", s.Tela);
        }
    }
}
