/*
 * Carries the header of a pre-entry with client, invoice, supplier and remittance data, and builds
 * display labels from it. The entry date is kept as preformatted text rather than a DateTime.
 */
namespace AppWms.Classes.Galrivan
{
    public class PreEntradaGalrivan
    {
        public int EntradaCodigo { get; set; }
        public string DataEntrada { get; set; }
        public string Cliente { get; set; }
        public int IdCliente { get; set; }
        public string Nf { get; set; }
        public string Fornecedor { get; set; }
        public bool EtiquetaPallet { get; set; }
        public string NfFornecedor { get; set; }
        public int NotaRemessaNumero { get; set; }
        public int NotaRemessaSerie { get; set; }
        public string NumeroNfFornecedor { get; set; }
        public string NfPreEntradaApres => "NC: " + Nf + "  Pré-Entrada: " + EntradaCodigo.ToString();
        public string EntradaApres => "Pré-Entrada: " + EntradaCodigo.ToString();
        public string DataApres => "Data da Entrada: " + DataEntrada;
        public string ClienteApres => "Cliente: " + Cliente;
        /// <summary>
        /// Empty when there is no supplier, so the label shows nothing.
        /// </summary>
        public string FornecedorApres => !string.IsNullOrEmpty(Fornecedor) ? "Fornecedor: " + Fornecedor : "";
        /// <summary>
        /// Shown only for a positive remittance number. Number 150 with series 1 gives "NF.Rem:
        /// 150-1"; otherwise the label is empty.
        /// </summary>
        public string NotaRemessaApres => NotaRemessaNumero > 0 ? "NF.Rem: " + NotaRemessaNumero.ToString() + "-" + NotaRemessaSerie.ToString() : "";


        /// <summary>
        /// Nf and Fornecedor are not set here and start null. String concatenation treats a null Nf
        /// as empty text, and the remittance numbers start at 0.
        /// </summary>
        public PreEntradaGalrivan()
        {
            EntradaCodigo = 0;
            DataEntrada = "";
            Cliente = "";
            IdCliente = 0;
            EtiquetaPallet = false;
            NfFornecedor = "";
            NumeroNfFornecedor = "";
        }
    }
}
