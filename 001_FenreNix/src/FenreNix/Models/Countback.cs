/*
 * Data models for a countback. Countback holds one count of a client's product at an address,
 * compares the counted balance with the system balance, and owns a list of CountbackContagem
 * records. Each CountbackContagem is an individual count with its quantity, lot and expiry, and it
 * also builds the display strings for a list row.
 */
using FenreNix.Ws;
using AppWms.Classes;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace FenreNix.Models
{
    public class Countback
    {
        /// <summary>
        /// Strings default to empty and numbers to zero; Enderecamento and Contagens stay null
        /// until the caller sets them.
        /// </summary>
        public Countback()
        {
            Codigo = 0;
            CodUsuario = 0;
            CodCliente = 0;
            NomeCliente = string.Empty;
            CodProduto = 0;
            DescricaoProduto = string.Empty;
            UnidadeMedidaProduto = string.Empty;
            Lotes = string.Empty;
            Validades = string.Empty;
            ListaEan = string.Empty;
            Origem = string.Empty;
            CodEndereco = 0;
            SaldoContado = 0;
            SaldoSistema = 0;
        }

        public int Codigo { get; set; }
        public int CodUsuario { get; set; }
        public int CodCliente { get; set; }
        public string NomeCliente { get; set; }
        public int CodProduto { get; set; }
        public string DescricaoProduto { get; set; }
        public string UnidadeMedidaProduto { get; set; }
        public string Lotes { get; set; }
        public string Validades { get; set; }
        public string ListaEan { get; set; }
        public string Origem { get; set; }
        public int CodEndereco { get; set; }
        public Enderecamento Enderecamento { get; set; }
        public double SaldoContado { get; set; }        
        public double SaldoSistema { get; set; }
        public double QtdContado { get; set; }

        /// <summary>
        /// Null after construction, so callers must assign a list before adding counts.
        /// </summary>
        public List<CountbackContagem> Contagens { get; set; }
    }

    public class CountbackContagem
    {
        public CountbackContagem()
        {
            Codigo = 0;
            CodigoCountback = 0;
            DataHoraContagem = string.Empty;
            QtdContado = 0;
            Lote = string.Empty;
            DataValidade = string.Empty;
        }

        public int Codigo { get; set; }
        public int CodigoCountback { get; set; }
        public string DataHoraContagem { get; set; }
        public double QtdContado { get; set; }
        public string Lote { get; set; }
        public string DataValidade { get; set; }

        /// <summary>
        /// Uses the current culture's default number format, e.g. 2.5 shows as "2.5" or "2,5"
        /// depending on culture.
        /// </summary>
        public string QtdContadoApres
        {
            get
            {
                return "Quantidade: " + QtdContado.ToString();
            }
        }

        public string DataHoraContagemApres
        {
            get
            {
                return "Data e Hora Contagem: " + DataHoraContagem;
            }
        }

        /// <summary>
        /// Builds "Lote: X    Validade: d", either part alone, or an empty string when both are
        /// missing; d is the current culture's short date.
        /// </summary>
        public string LoteValidadeApres
        {
            get
            {
                string str = "";

                // A date whose year is 1 or less, such as the DateTime default, counts as no date
                // and is cleared on the object itself, not only in the output. Text that
                // Convert.ToDateTime cannot read throws.
                if (!string.IsNullOrEmpty(DataValidade))
                    if (Convert.ToDateTime(DataValidade).Year <= 1)
                        DataValidade = "";

                if (!string.IsNullOrEmpty(Lote) && !string.IsNullOrEmpty(DataValidade))
                    str += string.Format("    Lote: {0}    Validade: {1:d}", Lote, Convert.ToDateTime(DataValidade));
                else if (!string.IsNullOrEmpty(DataValidade))
                    str += string.Format("    Validade: {0:d}", Convert.ToDateTime(DataValidade));
                else if (Lote != null && Lote != "")
                    str += "    Lote: " + Lote;

                // Trim drops the four leading spaces of whichever format was chosen.
                return str.Trim();
            }
        }
    }
}
