/*
 * Covers blind inbound checking from the Conf. Cega - Entrada menu for user ana. AbrirConferencia
 * opens the given row of the pre-entry list, and Conferir scans an EAN with an optional lot and
 * validity plus a quantity. Row 1 opens the product list and row 2 the pallet identification. The
 * tests finish a full check, show a short count refused with the server's divergence text and
 * refuse a lot that differs twice. They also fill the quantity from the calculator and identify a
 * printed pallet.
 */
using Xunit;

namespace FenreNix.Tests
{
    public class PreEntradaTests
    {
        /// <summary>
        /// linha is the row picked in the list located through Num.
        /// </summary>
        static Sessao AbrirConferencia(int linha)
        {
            var s = new Sessao();
            s.Entrar("ana", "123");
            s.Tocar("Button: Conf. Cega - Entrada");
            s.Rodar("item " + s.Num("ListView") + " " + linha);
            return s;
        }

        /// <summary>
        /// Lot and validity are typed only when given, so products without them skip those fields.
        /// </summary>
        static void Conferir(Sessao s, string ean, string quantidade, string lote = null, string validade = null)
        {
            s.Digitar("[EAN, GS1]", ean);
            if (lote != null)
                s.Digitar("[Lote]", lote);
            if (validade != null)
                s.Digitar("[Validade]", validade);
            s.Digitar("[Qtde.]", quantidade);
            s.Tocar("Button: OK");
        }

        [Fact]
        public void ConferenciaCegaContaAsLinhasEFinaliza()
        {
            using var s = AbrirConferencia(1);
            Assert.Contains("[ListaPreEntradaProdutoGalrivanPage]", s.Tela);
            Conferir(s, "7890000000130", "10");
            Assert.Contains("Alert: Sucesso | Conferência realizada com sucesso", s.Tela);
            s.Rodar("answer Ok");
            // Once P13 is checked it no longer appears in the list.
            Assert.DoesNotContain("P13 - PORCA", s.Tela);
            Conferir(s, "7891234567895", "24", "L123", "30062027");
            Assert.Contains("Conferência realizada com sucesso", s.Tela);
            s.Rodar("answer Ok");
            s.Tocar("Button: Finalizar");
            Assert.Contains("Alert: Sucesso | Conferência Cega finalizada com sucesso", s.Tela);
            s.Rodar("answer Ok");
            Assert.Contains("[ListaPreEntradaGalrivanPage]", s.Tela);
            // Once finalized, pre-entry 201 is no longer listed.
            Assert.DoesNotContain("Pré-Entrada: 201", s.Tela);
        }

        [Fact]
        public void ContagemCurtaEhRecusadaComOTextoDoServidor()
        {
            using var s = AbrirConferencia(1);
            // Pressing OK with an empty EAN asks for the code first.
            s.Tocar("Button: OK");
            Assert.Contains("Informe o código EAN do produto", s.Tela);
            s.Rodar("answer Ok");
            Conferir(s, "7890000000130", "8");
            s.Rodar("answer Ok");
            s.Tocar("Button: Finalizar");
            // 8 of the expected 10 makes finalization fail, and the alert carries the divergence
            // text as the server writes it.
            Assert.Contains("Alert: Pendência | Divergência na conferência: P13 – PORCA: esperado 10, conferido 8", s.Tela);
        }

        [Fact]
        public void LoteDiferenteDoEsperadoEhPedidoDeNovoERecusado()
        {
            using var s = AbrirConferencia(1);
            // L999 differs from the expected lot, so the lot is asked for again; L998 differs too
            // and is refused.
            Conferir(s, "7891234567895", "24", "L999", "30062027");
            Assert.Contains("Informe o lote novamente", s.Tela);
            s.Digitar("Entry []", "L998");
            s.Tocar("Button: Ok");
            Assert.Contains("Lote divergente", s.Tela);
        }

        [Fact]
        public void CalculadoraPreencheAQuantidade()
        {
            using var s = AbrirConferencia(1);
            s.Digitar("[EAN, GS1]", "7890000000130");
            s.Rodar("menu 3");
            Assert.Contains("[CalculadoraPage, modal]", s.Tela);
            // 7 × 6 = 42 on the calculator keys; OK then copies the result into Qtde.
            foreach (var tecla in new[] { "7", "×", "6", "=" })
                s.Tocar("Button: " + tecla);
            Assert.Contains("Label: 42", s.Tela);
            s.Tocar("Button: OK");
            Assert.Contains("Entry [Qtde.]: 42", s.Tela);
        }

        [Fact]
        public void PalletImpressoIdentificaAConferenciaEPrefixoErradoEhRecusado()
        {
            using var s = AbrirConferencia(2);
            Assert.Contains("[PreEntradaIdentificacaoPalletGalrivanPage]", s.Tela);
            // menu 2 leads to label printing with 2 labels; picking the first list row returns to
            // identification.
            s.Rodar("menu 2");
            s.Digitar("[Qtd. Etiquetas]", "2");
            s.Rodar("item " + s.Num("ListView") + " 1");
            Assert.Contains("[PreEntradaIdentificacaoPalletGalrivanPage]", s.Tela);

            // The first pallet code is refused for this pre-entry; 000202000001 is accepted and
            // opens checking, where 5 units of P13 are enough to finalize.
            s.Digitar("[Código Ident. do Pallet]", "000999000001");
            s.Tocar("Button: OK");
            Assert.Contains("Este identificador não pertence a Pré-Entrada escolhida", s.Tela);
            s.Rodar("answer Ok");
            s.Digitar("[Código Ident. do Pallet]", "000202000001");
            s.Tocar("Button: OK");
            Conferir(s, "7890000000130", "5");
            Assert.Contains("Conferência realizada com sucesso", s.Tela);
            s.Rodar("answer Ok");
            s.Tocar("Button: Finalizar");
            Assert.Contains("Conferência Cega finalizada com sucesso", s.Tela);
        }
    }
}
