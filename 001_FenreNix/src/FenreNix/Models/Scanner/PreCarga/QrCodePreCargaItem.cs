/*
 * Parses a pre-load item label that is either a bare integer item id or a semicolon list whose
 * seventh field is PRECARGA, and sets Validado when either form matches.
 */
using System;

namespace FenreNix.Models.Scanner.PreCarga
{
    public class QrCodePreCargaItem
    {
        #region Propriedades
        public string EanProduto { get; set; } = "";
        public string Lote { get; set; } = "";
        public string Validade { get; set; } = "";
        public string Quantidade { get; set; } = "";
        public string IdProduto { get; set; } = "";
        public string IdPreCargaItem { get; set; } = "";
        #endregion Propriedades

        #region Metodos
        public QrCodePreCargaItem(string qrCode)
        {
            LerQrCode(qrCode);
        }

        public void LerQrCode(string valorLido)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(valorLido))
                    return;

                valorLido = valorLido.Trim().Replace("\n", "");

                // A plain number like "123" sets only IdPreCargaItem; anything else goes to the
                // field split.
                if (!valorLido.Contains(";") && !valorLido.Contains("PRECARGA") && int.TryParse(valorLido, out int id))
                {
                    IdPreCargaItem = id.ToString();
                    Validado = true;
                }
                else
                {
                    string[] campos = valorLido.Split(';');
                    // With fewer than seven fields this index throws, and the empty catch then
                    // leaves Validado false and every field empty.
                    string tipoEtiqueta = campos[6];

                    // The match ignores case; any other seventh field leaves the item unvalidated.
                    if (tipoEtiqueta.ToUpper() == "PRECARGA")
                    {
                        Validado = true;
                        EanProduto = campos[0];
                        Lote = campos[1];
                        Validade = campos[2].Replace(".", "-");
                        Quantidade = campos[3];
                        IdProduto = campos[4];
                        IdPreCargaItem = campos[5];
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Set only by LerQrCode, and it stays false for empty or unrecognised input.
        /// </summary>
        public bool Validado;
        #endregion Metodos
    }
}
