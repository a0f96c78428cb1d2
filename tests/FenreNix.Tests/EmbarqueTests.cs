/*
 * Tests the shipment flow: add a shipment from the list, read its volumes by barcode, then pick a
 * carrier, a driver and a vehicle and finish, along with the refusals for invalid, repeated or
 * foreign volumes.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class EmbarqueTests
    {
        /// <summary>
        /// Adds the first shipment in the list and answers both prompts, leaving the session on the
        /// volume page.
        /// </summary>
        static Sessao Volumes()
        {
            var s = new Sessao();
            s.Entrar("ana", "123");
            s.Tocar("Button: Embarque");
            s.Tocar("Button: Adicionar Embarque");
            s.Rodar("item " + s.Num("ListView") + " 1", "answer Sim");
            Assert.Contains("Embarque adicionado com sucesso", s.Tela);
            s.Rodar("answer Ok");
            return s;
        }

        static void Ler(Sessao s, string volume)
        {
            s.Digitar("[Código Barras]", volume);
            s.Tocar("Button: Adicionar");
        }

        [Fact]
        public void LeTodosOsVolumesEscolheTransportadoraMotoristaEVeiculoEFinaliza()
        {
            using var s = Volumes();
            Assert.Contains("[EmbarqueVolumePage]", s.Tela);
            // 7891234567895 is refused, while 700031 and 700032 are this shipment's two volumes,
            // so reading both leaves none pending.
            Ler(s, "7891234567895");
            Assert.Contains("Código de barras 7891234567895 inválido", s.Tela);
            s.Rodar("answer Ok");
            Ler(s, "700031");
            Ler(s, "700032");
            Assert.DoesNotContain("Situação: Pendente", s.Tela);
            s.Tocar("Button: Avançar");
            Assert.Contains("[ListaEmbarqueTransportadoraPage]", s.Tela);
            // Three first-row picks in turn for carrier, driver and vehicle; the last one asks
            // whether to finish.
            s.Rodar("item " + s.Num("ListView") + " 1");
            s.Rodar("item " + s.Num("ListView") + " 1");
            s.Rodar("item " + s.Num("ListView") + " 1", "answer Sim");
            Assert.Contains("Embarque finalizado com sucesso", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("[ListaEmbarquePage]", s.Tela);
            Assert.DoesNotContain("Embarque: 1", s.Tela);
        }

        [Fact]
        public void AvancarComVolumeNaoLidoAvisaEVolumeInvalidoOuLidoDuasVezesEhRecusado()
        {
            using var s = Volumes();
            Ler(s, "abc");
            Assert.Contains("Código de barras abc inválido", s.Tela);
            s.Rodar("answer Ok");
            Ler(s, "700031");
            Ler(s, "700031");
            Assert.Contains("O volume já foi lido neste embarque.", s.Tela);
            s.Rodar("answer Ok");
            Ler(s, "700001");
            Assert.Contains("O volume não pertence à expedição deste embarque.", s.Tela);
            s.Rodar("answer Ok");
            s.Tocar("Button: Avançar");
            // Only 700031 was read, so Avançar lists 700032 as not shipped out of the two.
            Assert.Contains("Volumes não embarcados: 700032 (2/2)", s.Tela);
        }
    }
}
