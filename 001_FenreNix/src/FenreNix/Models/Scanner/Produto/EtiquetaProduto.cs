/*
 * Base class for scanned product labels. Each subclass parses the raw text in its constructor,
 * sets Validado on a match, and exposes its EAN through GetEan.
 */
namespace FenreNix.Models.Scanner.Produto
{
    public abstract class EtiquetaProduto
    {
        public abstract string GetEan();

        public EtiquetaProduto(string valorLido)
        {
            TextoOriginal = valorLido;
        }

        public TiposEtiqueta TipoIdentificado { get; set; }

        /// <summary>
        /// Tries the parsers in a fixed order (traceability, product QR code, GS1) and returns the
        /// first that validates, falling back to EanProduto. An exception from a parser constructor
        /// is not caught here.
        /// </summary>
        public static EtiquetaProduto InterpretarInput(string valorLido)
        {
           EtiquetaProduto etiqueta = new EtiquetaRastreabilidade(valorLido);
           
            if (etiqueta.Validado)
            {
                return etiqueta;
            }

            etiqueta = new QrCodeProduto(valorLido);
            if (etiqueta.Validado)
            {
                return etiqueta;
            }

            etiqueta = new GS1(valorLido);
            if (etiqueta.Validado)
            {
                return etiqueta;
            }

            return new EanProduto(valorLido);
        }

        public enum TiposEtiqueta
        {
            EAN,
            QrCodeProdutoPreEntrada,
            GS1,
            EtiquetaRastreabilidade
        }

        public string TextoOriginal = "";
        protected bool Validado = false;

        /// <summary>
        /// Rearranges six YYMMDD characters into dd/MM/20YY, e.g. "123456" gives "56/34/2012";
        /// shorter input throws.
        /// </summary>
        protected string ExtrairData(string data)
        {
            string dia = data.Substring(4, 2);
            string mes = data.Substring(2, 2);
            string ano = "20" + data.Substring(0, 2);

            return dia + "/" + mes + "/" + ano;
        }
    }
}
