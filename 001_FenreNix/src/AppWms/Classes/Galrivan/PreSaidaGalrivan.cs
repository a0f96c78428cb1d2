/*
 * Holds one pre-shipment header as a plain data object: order and invoice identifiers, customer,
 * order type, status, four workflow flags and the list of its items. Read-only properties prefix
 * single values with a Portuguese label so screens can bind to ready-made text. The constructor
 * sets every string to empty, every number to zero, every flag to false and the item list to an
 * empty list, so a new instance shows labels with blank values.
 */
using System.Collections.Generic;
using FenreNix.Classes.Galrivan;

namespace AppWms.Classes.Galrivan
{
    public class PreSaidaGalrivan
    {
        public int SaidaCodigo { get; set; }
        public string Nf { get; set; }
        public string DataSaida { get; set; }
        public string Cliente { get; set; }
        public int IdCliente { get; set; }

        public string Pedido { get; set; }
        public string TipoPedido { get; set; }
        public int CodTipoPedido { get; set; }

        public string Status { get; set; }

        public bool ComSeparacao { get; set; }
        public bool ComConferenciaCega { get; set; }
        public bool ComExpedicao { get; set; }
        public bool EtiquetaPallet { get; set; }
        /// <summary>
        /// Item lines of this pre-shipment; the constructor creates an empty list so callers can
        /// add to it without allocating one.
        /// </summary>
        public List<PreSaidaGalrivanItem> Itens { get; set; }

        public string NfPreSaidaApres
        {
            get
            {
                // Joins two fields on one line with two spaces between them, e.g. Nf "123" and
                // Pedido "45" give "NF: 123  Pedido: 45".
                return "NF: " + this.Nf + "  Pedido: " + this.Pedido.ToString();
            }
        }
        public string SaidaApres
        {
            get
            {
                // The integer code is turned into text here, so a new, unsaved instance shows
                // "Pré-Saída: 0".
                return "Pré-Saída: " + this.SaidaCodigo.ToString();
            }
        }

        public string DataApres
        {
            get
            {
                return "Data da Saída: " + this.DataSaida;
            }
        }

        public string ClienteApres
        {
            get
            {
                return "Cliente: " + this.Cliente;
            }
        }

        public PreSaidaGalrivan()
        {
            this.SaidaCodigo = 0;
            this.Nf = "";
            this.DataSaida = "";
            this.Cliente = "";
            this.IdCliente = 0;         
            this.Pedido = "";
            this.TipoPedido = "";
            this.CodTipoPedido = 0;
            this.Status = "";
            this.ComSeparacao = false;
            ComConferenciaCega = false;
            ComExpedicao = false;
            EtiquetaPallet = false;
            // Itens starts as an empty list rather than null, so counting or looping over it needs
            // no null check.
            this.Itens = new List<PreSaidaGalrivanItem>();
        }
    }
}
