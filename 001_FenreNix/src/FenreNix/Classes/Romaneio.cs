/*
 * Romaneio header with carrier, driver, creation time, expedition address and its RomaneioItem
 * list. The Apres properties format labelled text for display, and DataHora is stored as a string
 * and only parsed when read.
 */
using System.Collections.Generic;

namespace FenreNix.Classes
{
    public class Romaneio
    {
        public int Id { get; set; }
        public string NomeTransportadora { get; set; }
        public string CadastroTransportadora { get; set; }
        public string NomeMotorista { get; set; }
        public string DataHora { get; set; }
        public string EnderecoExpedicao { get; set; }
        public List<RomaneioItem> ListaItens { get; set; }
        public short QtdPreSaida { get; set; }

        public string RomaneioApres { get => "Romaneio: " + Id.ToString(); }
        public string QtdPreSaidaApres { get => "Qtd. de Pedidos: " + QtdPreSaida.ToString(); }
        public string TransportadoraApres { get => "Transportadora: " + NomeTransportadora; }
        public string DataHoraApres { 
            get {

                // DataHora is parsed with the current culture on every read, and text that cannot
                // be parsed throws FormatException. The constructor default "0001-01-01" parses to
                // DateTime.MinValue.
                var DataConvert = System.DateTime.Parse(DataHora);

                return "Data/Hora Criação: " + DataConvert.ToString("dd/MM/yyyy HH:mm") ; 
            
            } 
        }

        public Romaneio()
        {
            Id = 0;
            NomeTransportadora = "";
            CadastroTransportadora = "";
            NomeMotorista = "";
            DataHora = "0001-01-01";
            EnderecoExpedicao = "";
            QtdPreSaida = 0;
            // Starts as an empty list, so the items can be enumerated or added to without a null
            // check.
            ListaItens = new List<RomaneioItem>();
        }
    }
}
