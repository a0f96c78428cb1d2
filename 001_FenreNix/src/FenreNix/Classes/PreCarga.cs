/*
 * Holds a record's codes, status, client name, timestamp and item list, and formats the timestamp
 * for display.
 */
using System;
using System.Collections.Generic;

namespace FenreNix.Classes
{
    public class PreCarga
    {
        public int EmpCodigo { get; set; }
        public int Codigo { get; set; }
        public int CodigoCliente { get; set; }
        public string Status { get; set; } = "";
        public string NomeCliente { get; set; } = "";
        public DateTime DataHora { get; set; }
        public string DataHoraApres
        {
            get
            {
                // Only the hour is checked, so 00:45 shows as the date alone and its minutes are
                // dropped, while 08:30 shows as dd/MM/yyyy HH:mm.
                if (DataHora.Hour > 0)
                    return DataHora.ToString("dd/MM/yyyy HH:mm");
                return DataHora.ToString("dd/MM/yyyy");
            }
        }
        public List<PreCargaItem> ListaItens = new List<PreCargaItem>();
    }
}
