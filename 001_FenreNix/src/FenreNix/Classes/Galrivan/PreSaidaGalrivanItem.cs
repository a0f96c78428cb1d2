/*
 * Data holder for one pre-exit item line: pallet barcode, product id, code and description,
 * quantity, separated flag, expiry and lot as text, EAN and address id. The Apres properties build
 * labelled display strings, and the constructor sets numbers to zero, text to empty strings and
 * Separado to false.
 */
namespace FenreNix.Classes.Galrivan
{
    public class PreSaidaGalrivanItem
    {
        public int IdPreSaida { get; set; }
        public int IdItem { get; set; }
        public string CodigoBarrasPallet { get; set; }
        public int IdProduto { get; set; }
        public string ProdutoCodigo { get; set; }
        public string ProdutoDescricao { get; set; }
        public double Qtd { get; set; }
        public bool Separado { get; set; }
        public string DataValidade { get; set; }
        public string Lote { get; set; }
        public string EAN { get; set; }
        public int IdEnderecamento { get; set; }

        /// <summary>
        /// These getters call ToString on strings that start empty. Reading them throws only if a
        /// caller assigns null to CodigoBarrasPallet or ProdutoDescricao.
        /// </summary>
        public string IdentificacaoPalletApres { get => "Identificação Pallet: " + CodigoBarrasPallet.ToString(); }
        public string ProdutoApres { get => "[" + ProdutoCodigo + "] " + ProdutoDescricao.ToString(); }
        /// <summary>
        /// Qtd uses default double formatting, so 3 prints as "3" and 2.5 uses the current
        /// culture's decimal separator.
        /// </summary>
        public string QtdApres { get => "Quantidade: " + Qtd.ToString(); }
        public string SeparadoApres { get { if (Separado) { return "Separado: SIM"; } else { return "Separado: NÃO"; } } }

        public PreSaidaGalrivanItem()
        {
            IdPreSaida = 0;
            IdItem = 0;
            CodigoBarrasPallet = "";
            IdProduto = 0;
            ProdutoCodigo = "";
            ProdutoDescricao = "";
            Qtd = 0;
            Separado = false;
            DataValidade = "";
            Lote = "";
            EAN = "";
            IdEnderecamento = 0;
        }
    }
}
