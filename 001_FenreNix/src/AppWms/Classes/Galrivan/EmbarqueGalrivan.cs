/*
 * Holds a loading record and the volumes read for it, with ready-made label text for list display.
 * EmbarqueGalrivan carries the client, carrier, driver, plate, timestamps, totals and an
 * expedition id, and lists its EmbarqueVolume items. Each volume points back through IdEmbarque,
 * and its situation label and color depend only on that id. Constructors give strings empty text
 * and lists empty collections, so a fresh instance's labels need no null checks.
 */
using System;
using System.Collections.Generic;

namespace AppWms.Classes.Galrivan
{
    public class EmbarqueGalrivan
    {
        public int IdEmbarque { get; set; }
        public int IdCliente { get; set; }
        public string NomeCliente { get; set; }
        public int IdTransportadora { get; set; }
        public string NomeTransportadora { get; set; }
        public string NomeMotorista { get; set; }
        public string PlacaVeiculo { get; set; }
        public DateTime DataHoraGeracao { get; set; }
        public DateTime DataHoraEmbarque { get; set; }
        public short QtdTotalPreSaida { get; set; }
        public short QtdTotalVolumes { get; set; }
        public int IdUsuarioEmbarque { get; set; }
        public string NomeUsuarioEmbarque { get; set; }
        public int IdExpedicao { get; set; }
        public List<EmbarqueVolume> ListaEmbarqueVolume { get; set; }
        /// <summary>
        /// Zero-padded to six digits, so IdEmbarque 42 shows "Embarque: 000042".
        /// </summary>
        public string EmbarqueApres => "Embarque: " + IdEmbarque.ToString("000000");
        /// <summary>
        /// ToString is called on NomeCliente, so it must be non-null when this label is read.
        /// </summary>
        public string ClienteApres => "Cliente: " + NomeCliente.ToString();
        /// <summary>
        /// Shows DataHoraGeracao, not DataHoraEmbarque, as day/month/year.
        /// </summary>
        public string DataEmbarqueApres => "Data: " + DataHoraGeracao.ToString("dd/MM/yyyy");

        public EmbarqueGalrivan()
        {
            IdEmbarque = 0;
            IdCliente = 0;
            NomeCliente = "";
            IdTransportadora = 0;
            NomeTransportadora = "";
            NomeMotorista = "";
            PlacaVeiculo = "";
            // The generation time starts at the local moment of construction, while the loading
            // time below starts at DateTime's minimum value.
            DataHoraGeracao = DateTime.Now;
            DataHoraEmbarque = DateTime.Parse("0001-01-01 00:00:00");
            QtdTotalPreSaida = 0;
            QtdTotalVolumes = 0;
            IdUsuarioEmbarque = 0;
            NomeUsuarioEmbarque = "";
            IdExpedicao = 0;
            ListaEmbarqueVolume = new List<EmbarqueVolume>();
        }
    }

    public class EmbarqueVolume
    {
        public int IdPreSaidaEmbarqueVolume { get; set; }
        public int IdEmbarque { get; set; }
        public DateTime DataHoraLeitura { get; set; }
        public string NumeroNfe { get; set; }
        public string Pedido { get; set; }
        public int NumeroVolume { get; set; }
        public int QuantidadeVolume { get; set; }
        public int IdUsuario { get; set; }
        public string NomeUsuario { get; set; }
        public string NomeDestinatario { get; set; }
        public string EnderecoDestinatario { get; set; }
        public string NumeroDestinatario { get; set; }
        public string BairroDestinatario { get; set; }
        public string CidadeDestinatario { get; set; }
        public string UfDestinatario { get; set; }
        /// <summary>
        /// For example, volume 2 of 5 with id 1234 gives "Volume: 2 / 5   Cód. Barras: 1234". The
        /// barcode text is IdPreSaidaEmbarqueVolume.
        /// </summary>
        public string VolumeApres => "Volume: " + NumeroVolume.ToString() + " / " + QuantidadeVolume.ToString() + "   Cód. Barras: " + IdPreSaidaEmbarqueVolume.ToString();
        /// <summary>
        /// ToString is called on NumeroNfe and Pedido, so both must be non-null when this label is
        /// read.
        /// </summary>
        public string NfePedidoApres => "NF/Controle: " + NumeroNfe.ToString() + "   Pedido: " + Pedido.ToString();
        /// <summary>
        /// An IdEmbarque of 0 reads as Pendente, and any other value reads as Ok.
        /// </summary>
        public string SituacaoApres => "Situação: " + (IdEmbarque == 0 ? "Pendente" : "Ok");
        /// <summary>
        /// Green only for a positive IdEmbarque and red otherwise. This uses System.Drawing.Color,
        /// not the Xamarin.Forms color type.
        /// </summary>
        public System.Drawing.Color CorApres => IdEmbarque > 0 ? System.Drawing.Color.Green : System.Drawing.Color.Red;

        public EmbarqueVolume()
        {
            IdPreSaidaEmbarqueVolume = 0;
            IdEmbarque = 0;
            // The read time defaults to the local moment of construction.
            DataHoraLeitura = DateTime.Now;
            NumeroNfe = "";
            Pedido = "";
            NumeroVolume = 0;
            QuantidadeVolume = 0;
            IdUsuario = 0;
            NomeUsuario = "";
            NomeDestinatario = "";
            EnderecoDestinatario = "";
            NumeroDestinatario = "";
            BairroDestinatario = "";
            CidadeDestinatario = "";
            UfDestinatario = "";
        }
    }
}
