/*
 * Parses a semicolon-separated product QR code with at least seven fields, in the order EAN, lot,
 * expiry, invoice, entry, pre-entry and product id, and validates it when that many fields are
 * present.
 */
using System;

namespace FenreNix.Models.Scanner.Produto
{
    public class QrCodeProduto : EtiquetaProduto
    {
        public string EanProduto { get; set; } = "";
        public string Lote { get; set; } = "";
        public string Validade { get; set; } = "";
        public string NotaFiscal { get; set; } = "";
        public string CodEntrada { get; set; } = "";
        public string CodPreEntrada { get; set; } = "";
        public string IdProduto { get; set; } = "";        

        public QrCodeProduto(string qrCode) : base(qrCode)
        {
            LerQrCode(qrCode);
        }

        #region Métodos

        public void LerQrCode(string qrCode)
        {
            try
            {
                // Text without a semicolon is rejected before trimming.
                if (string.IsNullOrWhiteSpace(qrCode) || !qrCode.Contains(";"))
                    return;

                qrCode = qrCode.Trim().Replace("\n", "");

                string[] campos = qrCode.Split(';');

                // Six or fewer fields leave the label unvalidated; fields past the seventh are
                // ignored.
                if (campos.Length <= 6)
                    return;

                TipoIdentificado = TiposEtiqueta.QrCodeProdutoPreEntrada;
                Validado = true;
                EanProduto = campos[0];
                Lote = campos[1];
                // Dots in the expiry become hyphens.
                Validade = campos[2].Replace(".", "-");
                NotaFiscal = campos[3];
                CodEntrada = campos[4];
                CodPreEntrada = campos[5];
                IdProduto = campos[6];
            }
            catch (Exception) {}
        }
        #endregion Metodos

        public override string GetEan()
        {
            return EanProduto;
        }
    }
}
