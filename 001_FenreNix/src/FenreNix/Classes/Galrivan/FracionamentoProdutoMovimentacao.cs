/*
 * One product line of a Fracionamento, with origin address, lot and expiry. It tracks the
 * requested, already moved and scanned quantities, and it derives the remaining quantity, a
 * display name and an expiry label from them.
 */
using System;

namespace FenreNix.Classes.Galrivan
{
    public class FracionamentoProdutoMovimentacao
    {
        public int IdProduto { get; set; }
        public string CodProduto { get; set; }
        public string DescricaoProduto { get; set; }
        public int Quantidade { get; set; }
        public int QuantidadeMovimentada { get; set; }
        public int IdEnderecamentoOrigem { get; set; }
        public string EnderecoOrigem { get; set; }
        public string Lote { get; set; }
        public DateTime DataValidade { get; set; }

        public string Produto => CodProduto + " - " + DescricaoProduto;

        public int QuantidadeBipada { get; set; } = 0;

        public int QuantidadeFaltante
        {
            get
            {
                int auxQtd = Quantidade - QuantidadeMovimentada;
                // Nothing is left to move here, so scans are ignored and the result stays at 0
                // instead of going negative. For example, Quantidade 10, Movimentada 4 and Bipada
                // 3 give 6 - 3 = 3.
                if (auxQtd == 0) return 0;
                return auxQtd - QuantidadeBipada;
            }
        }

        public string DataValidadeApres
        {
            get
            {
                // Year 1 means the date was never set (default DateTime), so the label is empty.
                if (DataValidade.Year > 1)
                    return "Validade: " + DataValidade.ToString("dd/MM/yyyy");
                else
                    return "";
            }
        }

        public bool QuantidadeBipadaVisivel { get { return QuantidadeBipada > 0; } }
    } 
}
