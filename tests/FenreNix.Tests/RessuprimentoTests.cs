/*
 * Tests picking replenishment for user ana. Origem opens the first replenishment and confirms it.
 * Bipar types a code into the first open entry and presses OK. Produto scans origin 000130 and
 * then EAN 7890000000130 with a quantity. The main test moves 24 to 000131, restarts and logs in
 * to conclude at the origin, then checks that nothing is left to replenish and that address 131
 * holds 24. The other test refuses a wrong origin and a quantity of 20.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class RessuprimentoTests
    {
        static Sessao Origem()
        {
            var s = new Sessao();
            s.Entrar("ana", "123");
            s.Tocar("Button: Ressuprimento Picking");
            s.Rodar("item " + s.Num("ListView") + " 1", "answer Sim");
            return s;
        }

        static void Bipar(Sessao s, string codigo)
        {
            s.Digitar("Entry [", codigo);
            s.Tocar("Button: OK");
        }

        static Sessao Produto(string quantidade)
        {
            var s = Origem();
            Bipar(s, "000130");
            s.Digitar("[EAN, GS1]", "7890000000130");
            s.Digitar("[Qtde.]", quantidade);
            s.Tocar("Button: OK");
            return s;
        }

        [Fact]
        public void RessuprimeOPickingConcluiNaOrigemDepoisDeEntrarDeNovo()
        {
            using var s = Produto("24");
            Assert.Contains("[RessuprimentoEnderecoDestinoPage]", s.Tela);
            s.Digitar("Entry [", "000131");
            s.Tocar("Button: Finalizar");
            s.Rodar("answer Sim");
            // After finalizing at the destination, the pending conclusion for picking 42 is shown.
            Assert.Contains("Conclusão Picking 42", s.Tela);

            // The pending conclusion survives a restart and login, and scanning the origin again
            // completes it.
            s.Iniciar();
            s.Tocar("Button: Login");
            s.Digitar("[Login]", "ana");
            s.Digitar("[Senha]", "123");
            s.Tocar("Button: Entrar");
            Assert.Contains("Conclusão Picking 42", s.Tela);
            Bipar(s, "000130");
            Assert.Contains("Ressuprimento realizado com sucesso", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("[MainPage]", s.Tela);

            s.Tocar("Button: Ressuprimento Picking");
            Assert.Contains("Sem Suprimento", s.Tela);
            s.Rodar("answer Ok", "menu 5");
            s.Digitar("[Código Endereço]", "131");
            s.Rodar("enter 1");
            Assert.Contains("Saldo: 24", s.Tela);
        }

        [Fact]
        public void OrigemErradaEQuantidadeDiferenteSaoRecusadas()
        {
            using (var s = Origem())
            {
                Bipar(s, "000131");
                Assert.Contains("Endereço de origem diferente do endereço de origem do Ressuprimento", s.Tela);
            }
            // 20 differs from the replenishment's 24, so it is refused at the product step.
            using (var s = Produto("20"))
                Assert.Contains("A quantidade informada diverge da quantidade do ressuprimento", s.Tela);
        }
    }
}
