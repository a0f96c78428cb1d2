/*
 * Barcode entry for a product with brand, manufacturer, packaging and quantity. The Exibir
 * properties prefix each value with a label for display.
 */
namespace FenreNix.Classes.Galrivan
{
    public class ProdutoCodigoBarrasGalrivan
    {
        public string CodigoBarras { get; set; }
        public string Marca { get; set; }
        /// <summary>
        /// Unsigned count, which ExibirQuantidade labels as the multiple.
        /// </summary>
        public uint Quantidade { get; set; }
        public string Fabricante { get; set; }
        public string Embalagem { get; set; }

        public ProdutoCodigoBarrasGalrivan()
        {
            CodigoBarras = "";
            Marca = "";
            Quantidade = 0;
            Fabricante = "";
            Embalagem = "";
        }

        public string ExibirFabricante { get => "Fabricante: " + Fabricante; }
        public string ExibirCodigoBarras { get => "EAN: " + CodigoBarras; }
        public string ExibirQuantidade { get => "Quantidade (Multiplo): " + Quantidade.ToString(); }
        public string ExibirMarca { get => "Marca: " + Marca; }
    }
}
