/*
 * Summary row for one storage location split into Galpao, Rua, Fileira, Bloco and Nivel. It holds
 * a SKU count, product quantity, box count and status, and the constructor zeroes every number and
 * empties every text field.
 */
namespace FenreNix.Classes.Bribeza
{
    public class DerrubadaResumo
    {
        public int Qtd_Sku { get; set; }
        public string Galpao { get; set; }
        public string Rua { get; set; }
        public string Fileira { get; set; }
        public string Bloco { get; set; }
        public string Nivel { get; set; }
        public int Qtd_Produto { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Unlike the integer counts this is a double, so a fractional number of boxes can be
        /// stored.
        /// </summary>
        public double Qtd_CaixasProduto { get; set; }
        public DerrubadaResumo()
        {
            Qtd_Sku = 0;
            Galpao = "";
            Rua = "";
            Fileira = "";
            Bloco = "";
            Nivel = "";
            Qtd_Produto = 0;
            Status = "";
            Qtd_CaixasProduto = 0;
        }
    }
}
