/*
 * Tests the derrubada separation flow: open a pending one by its number or access key, confirm
 * each address, mark its items and finish, and check the refusal to finish while items are still
 * pending.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class DerrubadaTests
    {
        /// <summary>
        /// Logs in, opens the pending list, types the number or key and confirms it with an enter
        /// on that field, leaving the session on the summary page.
        /// </summary>
        static Sessao Resumo(string entrada)
        {
            var s = new Sessao();
            s.Entrar("ana", "123");
            s.Tocar("Button: Lista de Derrubadas");
            Assert.Contains("1001     Mariana Ltda - VAREJO", s.Tela);
            s.Digitar("[Chave de Acesso/Número Derrubada]", entrada);
            s.Rodar("enter " + s.Num("[Chave de Acesso/Número Derrubada]"));
            return s;
        }

        [Fact]
        public void MarcaOsItensEnderecoPorEnderecoEFinalizaADerrubada()
        {
            using var s = Resumo("01001");
            Assert.Contains("DERRUBADA: 1001 - Mariana Ltda", s.Tela);
            Assert.Contains("2 SKU - 30 UNIDADES - 2 CAIXAS", s.Tela);
            // A code typed a key at a time is looked up only when it is confirmed.
            s.Digitar("[Endereço]", "12");
            Assert.DoesNotContain("Endereço não localizado", s.Tela);
            // Only the enter on the complete code opens the detail for address 120; the partial 12
            // typed above must not raise a not-found alert.
            s.Digitar("[Endereço]", "120");
            s.Rodar("enter " + s.Num("[Endereço]"));
            Assert.Contains("[DerrubadaDetalhePage]", s.Tela);
            s.Digitar("[EAN]", "7890000000130");
            s.Tocar("CheckBox");
            // Ticking the last unchecked box completes the address and returns to the summary, now
            // marked CONCLUIDO.
            s.Tocar("CheckBox: [ ]");
            Assert.Contains("[DerrubadaResumoPage]", s.Tela);
            Assert.Contains("CONCLUIDO", s.Tela);

            s.Digitar("[Endereço]", "121");
            s.Rodar("enter " + s.Num("[Endereço]"));
            s.Tocar("CheckBox: [ ]");
            Assert.Contains("Deseja finalizar a conferência dessa derrubada?", s.Tela);
            s.Rodar("answer Sim");
            Assert.Contains("Separação da Derrubada: 1001 finalizada!", s.Tela);
            Assert.Contains("No momento não existem derrubadas pendentes de separação.", s.Tela);
            // Two Oks: the first for the finish message, the second for the notice that nothing is
            // left pending.
            s.Rodar("answer Ok", "answer Ok");
            Assert.Contains("[ListaDerrubadaPendentePage]", s.Tela);
            Assert.DoesNotContain("1001", s.Tela);
        }

        [Fact]
        public void AbrePelaChaveEFinalizarComItensPendentesEhRecusado()
        {
            using var s = Resumo("35241212345678000199550010000012341000012345");
            Assert.Contains("DERRUBADA: 1001 - Mariana Ltda", s.Tela);
            Assert.Contains("PENDENTE", s.Tela);
            s.Tocar("Button: FINALIZAR CONFERÊNCIA");
            Assert.Contains("ainda existem endereçamentos com itens pendentes de separação", s.Tela);
        }
    }
}
