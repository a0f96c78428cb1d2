/*
 * Data holder for one product row keyed by IdPreSaida and IdItemPreSaida. It carries the product
 * code and description, lot, expiry, quantity, outgoing invoice number and box number. The
 * constructor sets every number to zero and every text field to an empty string.
 */
using System;

namespace FenreNix.Classes.Bribeza
{
    public class DerrubadaProduto
    {
        public int IdPreSaida { get; set; }
        public int IdItemPreSaida { get; set; }
        public string CodProduto { get; set; }
        public string DescricaoProduto { get; set; }
        public string LoteProduto { get; set; }
        public DateTime ValidadeProduto { get; set; }
        public int QtdProduto { get; set; }
        public string NotaFiscalSaida { get; set; }
        public int CaixaDerrubada { get; set; }
        public int IdProduto { get; set; }

        public DerrubadaProduto()
        {
            IdPreSaida = 0;
            IdItemPreSaida = 0;
            CodProduto = "";
            DescricaoProduto = "";
            LoteProduto = "";
            // Parses to DateTime.MinValue, so an unset expiry has Year 1, the same marker other
            // classes here test with Year > 1.
            ValidadeProduto = DateTime.Parse("0001-01-01");
            QtdProduto = 0;
            NotaFiscalSaida = "";
            CaixaDerrubada = 0;
            IdProduto = 0;
        }
    }
}
