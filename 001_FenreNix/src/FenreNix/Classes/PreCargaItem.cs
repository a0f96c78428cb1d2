/*
 * Pre-load item with product, lot, expiry, address and total quantity, plus a PreCargaBipagem
 * holding scan data: quantity, user and timestamp. The item builds display text, a short one-line
 * description and a semicolon-separated QR code string from these fields.
 */
namespace FenreNix.Classes
{
    public class PreCargaItem
    {
        public int EmpCodigo { get; set; }
        public int Codigo { get; set; }
        public int CodigoPreCarga { get; set; }
        public int CodigoProduto { get; set; }
        public string EAN { get; set; } = "";
        public string Lote { get; set; } = "";
        public System.DateTime DataValidade { get; set; }
        public string CodProduto { get; set; } = "";
        public string DescricaoProduto { get; set; } = "";
        public int CodigoEnderecamento { get; set; }
        /// <summary>
        /// Shown when no address has been assigned.
        /// </summary>
        public string DescricaoEnderecamento { get; set; } = "SEM END.";
        /// <summary>
        /// A public field, not a property, created up front so Bipagem is not null unless someone
        /// reassigns it.
        /// </summary>
        public PreCargaBipagem Bipagem = new PreCargaBipagem();
        public double TotalQuantidade { get; set; }
        public short CodigoGalpao { get; set; }
        public string Fornecedor { get; set; }
        public string Embalagem { get; set; }
        public string ProdutoApres { get { return "[" + CodProduto + "] " + DescricaoProduto; } }
        public string DataValidadeApres 
        {
            get 
            {
                if (DataValidade.Year > 1)
                    return DataValidade.ToString("dd/MM/yyyy");
                else
                    return "";
            }
        }
        public string GerarQrCode()
        {
            // The fields come in a fixed order: EAN, lot, expiry as yyyy-MM-dd, total quantity,
            // product id and item code, then the literal PRECARGA. An unset expiry prints as
            // 0001-01-01, and the quantity uses the current culture's format.
            return string.Format( "{0};{1};{2};{3};{4};{5};PRECARGA",
                        EAN, Lote, DataValidade.ToString("yyyy-MM-dd"), TotalQuantidade, CodigoProduto, Codigo);
        }
        public string Descrever()
        {
            // Descriptions longer than 20 characters keep only their first 20 plus "...", so a
            // 25-character name becomes 23 characters.
            string auxDescProduto = DescricaoProduto.Length > 20 ? DescricaoProduto.Remove(20) + "..." : DescricaoProduto;
            return "[" + CodProduto + "] " + auxDescProduto + " | Lote: " + Lote + " | Val.:" + DataValidadeApres + " | Fabr: " + Fornecedor + " | Emb: " + Embalagem;
        }
    }

    public class PreCargaBipagem
    {
        public int EmpCodigo { get; set; }
        public int Codigo { get; set; }
        public double QuantidadeItem { get; set; }
        public int CodigoUsuario { get; set; }
        public System.DateTime DataHora { get; set; }
    }
}
