/*
 * Fracionamento product line that adds barcode and release-item codes.
 */
namespace FenreNix.Classes.Galrivan
{ 
    public class FracionamentoProdutoArmazenamento : FracionamentoProdutoMovimentacao
    {
        public string CodigoBarras { get; set; }
        public string CodigosItemLiberacao { get; set; }
        /// <summary>
        /// Hides the base QuantidadeFaltante: here the remainder is Quantidade minus
        /// QuantidadeBipada and ignores QuantidadeMovimentada.
        /// </summary>
        public int QuantidadeFaltante => Quantidade - QuantidadeBipada;
    }
}
