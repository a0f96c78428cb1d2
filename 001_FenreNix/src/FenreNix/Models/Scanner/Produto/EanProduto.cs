/*
 * Fallback product label that takes the whole scanned text, untrimmed, as the EAN and marks its
 * type as EAN.
 */
namespace FenreNix.Models.Scanner.Produto
{
    public class EanProduto : EtiquetaProduto
    {
        public string EAN { get; set; }

        public EanProduto(string etiquetaLida) : base(etiquetaLida)
        {
            TipoIdentificado = TiposEtiqueta.EAN;
            EAN = etiquetaLida;
        }

        public override string GetEan()
        {
            return EAN;
        }
    }
}
