/*
 * Exercises blind outbound checking from the Conf. Cega - Saída menu. Abrir logs in as ana, opens
 * that menu and submits a pre-exit code, and Conferir scans one EAN with a quantity. Code 125
 * leads to the product list and 126 to pallet identification. The tests finish a check with a
 * single volume, show a short count blocking finalization until that count is deleted and redone,
 * and refuse a pallet from another pre-exit.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class ConferenciaSaidaTests
    {
        /// <summary>
        /// Leaves the session open on the page chosen by the code; the caller owns it and disposes
        /// it through using.
        /// </summary>
        static Sessao Abrir(string codigo)
        {
            var s = new Sessao();
            s.Entrar("ana", "123");
            s.Tocar("Button: Conf. Cega - Saída");
            s.Digitar("[Código Barras]", codigo);
            s.Tocar("Button: OK");
            return s;
        }

        /// <summary>
        /// Always scans the same EAN; the tests treat 3 as the full quantity for pre-exit 125, so 2
        /// is short.
        /// </summary>
        static void Conferir(Sessao s, string quantidade)
        {
            s.Digitar("[EAN, GS1]", "7890000000130");
            s.Digitar("[Qtde.]", quantidade);
            s.Tocar("Button: OK");
        }

        [Fact]
        public void ConfereOSeparadoEFinalizaComUmVolume()
        {
            using var s = Abrir("125");
            Assert.Contains("[ListaPreSaidaProdutoConferenciaCegaPage]", s.Tela);
            Conferir(s, "3");
            Assert.Contains("Conferência realizada com sucesso", s.Tela);
            s.Rodar("answer Ok");
            s.Tocar("Button: Finalizar");
            s.Rodar("answer Sim");
            // The untitled entry takes the volume count, here 1.
            s.Digitar("Entry []", "1");
            s.Tocar("Button: Ok");
            Assert.Contains("Conferência Cega finalizada com sucesso", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("Deseja gerar a Saída Real?", s.Tela);
            s.Rodar("answer NÃO");
            Assert.Contains("etiquetas de expedição", s.Tela);
            s.Rodar("answer Não");
            Assert.Contains("[MainPage]", s.Tela);
            s.Tocar("Button: Conf. Cega - Saída");
            // After finalizing and declining both the real exit and the shipping labels, PED-11
            // must no longer be offered for checking.
            Assert.DoesNotContain("PED-11", s.Tela);
        }

        [Fact]
        public void ContagemCurtaEhDivergenciaEExcluirUmaContagemAVolta()
        {
            using var s = Abrir("125");
            Conferir(s, "2");
            s.Rodar("answer Ok");
            s.Tocar("Button: Finalizar");
            Assert.Contains("houve divergência. Informe o Analista.", s.Tela);
            s.Rodar("answer Ok");
            s.Menu("Conferidos");
            Assert.Contains("[ListaPreSaidaConferenciasFeitasPage]", s.Tela);
            // The tap arguments are built from the number Num gives for the Frame; answering Sim
            // confirms deleting that count, which lets the full count of 3 be entered again.
            s.Rodar("tap " + s.Num("Frame") + " 2", "answer Sim");
            Assert.Contains("Conferência excluída com sucesso", s.Tela);
            s.Rodar("answer Ok");
            Conferir(s, "3");
            s.Rodar("answer Ok");
            s.Tocar("Button: Finalizar");
            Assert.DoesNotContain("houve divergência", s.Tela);
            Assert.Contains("Tem certeza", s.Tela);
        }

        [Fact]
        public void PalletDeOutraPreSaidaEhRecusado()
        {
            using var s = Abrir("126");
            Assert.Contains("[PreSaidaIdentificacaoPalletConfCegaGalrivanPage]", s.Tela);
            Assert.Contains("AGUARDANDO CONFERÊNCIA", s.Tela);
            // This pallet code is expected to belong to a different pre-exit, so it must be
            // refused here.
            s.Digitar("[Código Ident. do Pallet]", "000124000001");
            s.Tocar("Button: OK");
            Assert.Contains("Este identificador não pertence a Pré-Saída escolhida", s.Tela);
        }
    }
}
