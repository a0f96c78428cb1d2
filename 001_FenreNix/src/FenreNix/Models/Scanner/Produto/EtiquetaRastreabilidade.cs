/*
 * Parses a traceability label that begins with a group separator. The next two characters are
 * skipped as an identifier, the following 14 become the EAN, and the rest is read as
 * identifier-prefixed components for lot, expiry, manufacturer and packaging. Validado is set as
 * soon as the prefix fits, before the components are read.
 */
namespace FenreNix.Models.Scanner.Produto
{
    /// <summary>
    /// Formato: 
    /// 29, 2224670001765, 13, 10, 19012241, 17, 200101, 90, 180810007, 91, R001 
    /// Ean, lote, validade, fabricante, cod.Embalag
    /// </summary>
    public class EtiquetaRastreabilidade : EtiquetaProduto
    {
        /// <summary>
        /// ASCII group separator 0x1D; it starts this label type and ends its variable-length
        /// fields.
        /// </summary>
        private const char GroupSeparator = (char)0x1d;

        public string EAN { get; set; } = "";
        public string Lote { get; set; } = "";
        public string Validade { get; set; } = "";
        public string Fabricante { get; set; } = "";
        public string Embalagem { get; set; } = "";

        public EtiquetaRastreabilidade(string resultadoLeitor) : base(resultadoLeitor)
        {
            if (string.IsNullOrWhiteSpace(resultadoLeitor))
                return;

            resultadoLeitor = resultadoLeitor.Trim().Replace("\n", "");

            int QtdeCaracteresGtim = 14;

            // 29 , 2224670001765 , 13 , 10 , ...
            if (resultadoLeitor[0] == GroupSeparator &&
                (resultadoLeitor.Length >= QtdeCaracteresGtim + 3))
            {
                // Reached only when the text starts with the separator and has at least 17
                // characters: the separator, a 2-character identifier and a 14-character EAN.
                Validado = true;
                TipoIdentificado = TiposEtiqueta.EtiquetaRastreabilidade;

                string restoQrCode = resultadoLeitor.Substring(1);

                EAN = restoQrCode.Substring(2, QtdeCaracteresGtim);
                // Removes the identifier and the EAN together, 16 characters, leaving only the
                // components.
                restoQrCode = restoQrCode.Remove(0, QtdeCaracteresGtim + 2);                

                // Each call consumes one identifier and its value; a leftover of one or two
                // characters is ignored.
                while (restoQrCode.Length > 2)
                {
                    ExtrairComponente(ref restoQrCode);
                }
            }
        }

        /// <summary>
        /// Reads a two-character identifier and its value from the front of restoQrCode and
        /// shortens the string. Any identifier other than 10, 17, 90 or 91 throws, with the
        /// remaining text in the message, and the exception escapes the constructor.
        /// </summary>
        private void ExtrairComponente(ref string restoQrCode)
        {
            var identificador = restoQrCode.Substring(0, 2);
            restoQrCode = restoQrCode.Substring(2);

            switch (identificador)
            {
                case "10": 
                    var fimLote = restoQrCode.IndexOf(EtiquetaRastreabilidade.GroupSeparator);
                    // When no separator follows, or it comes first, the switch breaks and the lot
                    // takes all remaining text below.
                    if (fimLote > 0)
                    {
                        Lote = restoQrCode.Substring(0, fimLote);
                        restoQrCode = restoQrCode.Remove(0, Lote.Length + 1);
                        return;
                    }
                    break;

                case "17":
                    // AAMMDD
                    int tamanhoDataValidade = 6;
                    // Always reads six characters, so fewer than six left makes Substring throw.
                    Validade = ExtrairData(restoQrCode.Substring(0, tamanhoDataValidade));
                    restoQrCode = restoQrCode.Remove(0, tamanhoDataValidade);
                    return;

                case "90":
                    var fimFabricante = restoQrCode.IndexOf(EtiquetaRastreabilidade.GroupSeparator);
                    if (fimFabricante > 0)
                    {
                        Fabricante = restoQrCode.Substring(0, fimFabricante);
                        // Removes the value plus its trailing separator.
                        restoQrCode = restoQrCode.Remove(0, Fabricante.Length + 1);
                        return;
                    }
                    Fabricante = restoQrCode;
                    restoQrCode = string.Empty;
                    return;

                case "91":
                    // Packaging takes everything left, so it has to be the last component.
                    Embalagem = restoQrCode;
                    restoQrCode = string.Empty;
                    return;

                default:
                    var erro = new System.Text.StringBuilder();
                    erro.AppendLine("Identificador não esperado em QrCode da Rastreabilidade!");
                    erro.AppendLine("Identificador: " + identificador);
                    erro.AppendLine("Restante QrCode: " + restoQrCode);
                    throw new System.Exception(erro.ToString());
            }

            // Caso não encontrado o fim, pegar o resto da string
            Lote = restoQrCode;
            restoQrCode = string.Empty;
        }

        public override string GetEan()
        {
            return EAN;
        }
    }
}
