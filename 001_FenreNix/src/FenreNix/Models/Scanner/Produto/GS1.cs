/*
 * Parses GS1 application-identifier data, either in raw form with group separators or in printed
 * form with parenthesised identifiers. It extracts the GTIN (01), lot (10) and expiry (17) and
 * skips several other identifiers. The constructor calls ExtrairComponente until at most two
 * characters remain, and each call consumes one identifier plus, where known, its value. Validado
 * is driven by the GTIN and expiry cases, and only a validated result gets the GS1 type.
 */
using System;

namespace FenreNix.Models.Scanner.Produto
{
    public class GS1 : EtiquetaProduto
    {
        public string Gtim { get; set; } = "";
        public string DataValidade { get; set; } = "";
        public string Lote { get; set; } = "";

        public GS1(string codigoLido) : base(codigoLido)
        {
            if (string.IsNullOrWhiteSpace(codigoLido))
                return;

            codigoLido = codigoLido.Trim().Replace("\n", "");

            // Every pass removes at least the identifier, so the loop ends.
            while (codigoLido.Length > 2)
            {
                ExtrairComponente(ref codigoLido);
            }

            if (Validado)
            {
                TipoIdentificado = TiposEtiqueta.GS1;
            }
        }

        private void ExtrairComponente(ref string restoQrCode)
        {
            const char idSeparator = (char)0x1d;
            string identificador = "";            

            // Alguns Fabricantes usam esse parkin para marcardo o identificador ...
            if (restoQrCode[0] == idSeparator)
            {
                // Drops a leading separator, such as the one left after a lot, and the identifier
                // is then the next two characters.
                restoQrCode = restoQrCode.Substring(1);
            }
            else if (restoQrCode[0] == '(' && restoQrCode.Contains(")"))
            {
                // For "(17)123456" this leaves identifier "17", and the text becomes "123456" once
                // the identifier is removed below.
                restoQrCode = restoQrCode.Substring(1);

                int fimId = restoQrCode.IndexOf(')');
                identificador = restoQrCode.Substring(0, fimId);
                restoQrCode = restoQrCode.Remove(fimId, 1);
            }

            // Caso não esteja entre ((,)), deve ser interpretado apenas os 2 primeiros caracteres
            if (identificador == "")
            {
                identificador = restoQrCode.Substring(0, 2);
            }

            // Remover da string
            restoQrCode = restoQrCode.Remove(0, identificador.Length);

            // Conjunto de caracteres até o limitador
            int proximoLimitador = restoQrCode.IndexOf(idSeparator);
            // The value ends at the next group separator or, if there is none, at the next '(' of
            // a printed identifier; -1 means it runs to the end.
            if (proximoLimitador < 0)
            {
                proximoLimitador = restoQrCode.IndexOf('(');
            }

            switch (identificador)
            {
                case "01":  // GTIM
                    int TamanhoGtim = 14;
                    if (restoQrCode.Length >= TamanhoGtim)
                    {
                        Validado = true;
                        // Takes 14 characters unless a limiter comes sooner; a limiter at 13 gives
                        // a 13-character GTIN that the padding below turns back into 14.
                        Gtim = restoQrCode.Substring(0, proximoLimitador > 0 && proximoLimitador < TamanhoGtim ? proximoLimitador : TamanhoGtim);
                        restoQrCode = restoQrCode.Remove(0, Gtim.Length);
                    }
                    else
                    {
                        // Too short for a GTIN, so the label is not GS1 and the rest is dropped,
                        // which ends the loop.
                        Validado = false;
                        restoQrCode = "";
                    }

                    // Remover caracteres específicos e colocar padLeft
                    if (Gtim.Length > 0)
                    {
                        Gtim = Gtim.Replace(idSeparator.ToString(), "").Trim().PadLeft(14, '0');
                    }
                    break;
                case "10": // Lote/Partida            
                    // A limiter at index 0, or none at all, makes the lot take all remaining text.
                    if (proximoLimitador > 0)
                    {
                        Lote = restoQrCode.Substring(0, proximoLimitador);
                        restoQrCode = restoQrCode.Remove(0, Lote.Length);
                        return;
                    }
                    else
                    {
                        Lote = restoQrCode;
                        restoQrCode = string.Empty;
                        return;
                    }                    
                case "17": // Data Validade
                    int TamanhoValidade = 6;
                    if (restoQrCode.Length >= TamanhoValidade)
                    {
                        DataValidade = ExtrairData(restoQrCode.Substring(0, TamanhoValidade));

                        // Stays valid only if a GTIN was already accepted and Util.CheckDate
                        // accepts the date, so an expiry that comes before the GTIN clears the
                        // date and ends parsing.
                        Validado = Validado && Util.CheckDate(DataValidade);
                        if (Validado)
                        {
                            restoQrCode = restoQrCode.Remove(0, TamanhoValidade);
                        }
                        else
                        {
                            DataValidade = "";
                            restoQrCode = "";
                        }
                    }
                    break;
                case "11":  /*Production date*/
                case "15":  /* Best before date */
                    // Production and best-before dates are skipped as fixed six-character values.
                    if (restoQrCode.Length >=6)
                    {
                        restoQrCode = restoQrCode.Remove(0, 6);
                    }
                    break;
                case "90":
                case "37": 
                case "91": 
                case "30":
                case "92": /* Company internal */ 
                case "93":
                    // The values of these identifiers are skipped up to the limiter, or the rest
                    // is dropped when there is none.
                    if (proximoLimitador > 0)
                    {
                        string codigoFornecedor = "";
                        codigoFornecedor = restoQrCode.Substring(0, proximoLimitador);
                        restoQrCode = restoQrCode.Remove(0, codigoFornecedor.Length);
                        return;
                    }
                    else
                    {
                        restoQrCode = "";
                    }
                    break;
                default:
                    // Unknown identifier: only the identifier itself was consumed, so its value is
                    // read as the next identifier.
                    return;
            }
        }

        public override string GetEan()
        {
            return Gtim;
        }
    }
}
