/*
 * Holds an expedition record with its volumes and display labels. ExpedicaoGalrivan groups
 * ExpedicaoVolume items under one client, with a planned loading date, a volume total and an
 * IdEmbarque link. Constructors give strings empty text, dates the local current time and the list
 * an empty collection, so the labels concatenate without null checks on a fresh instance.
 */
using System;
using System.Collections.Generic;

namespace AppWms.Classes.Galrivan
{
    public class ExpedicaoGalrivan
    {
        public int IdExpedicao { get; set; }
        public int IdCliente { get; set; }
        public string NomeCliente { get; set; }
        public DateTime DataHoraGeracao { get; set; }
        public DateTime DataPrevisaoEmbarque { get; set; }
        public int QtdTotalVolumes { get; set; }
        public int IdUsuario { get; set; }
        public string NomeUsuario { get; set; }
        public int IdEmbarque { get; set; }
        public List<ExpedicaoVolume> ListaExpedicaoVolume { get; set; }
        /// <summary>
        /// Six-digit zero padding, so IdExpedicao 7 shows "Expedição: 000007".
        /// </summary>
        public string ExpedicaoApres => "Expedição: " + IdExpedicao.ToString("000000");
        /// <summary>
        /// ToString on NomeCliente requires it to be non-null.
        /// </summary>
        public string ClienteApres => "Cliente: " + NomeCliente.ToString();
        /// <summary>
        /// Day/month/year of the planned date. It defaults to construction time, so an unset
        /// forecast shows the current day.
        /// </summary>
        public string DataPrevisaoEmbarqueApres => "Previsão Embarque: " + DataPrevisaoEmbarque.ToString("dd/MM/yyyy");

        public ExpedicaoGalrivan()
        {
            IdExpedicao = 0;
            IdCliente = 0;
            NomeCliente = "";
            DataHoraGeracao = DateTime.Now;
            DataPrevisaoEmbarque = DateTime.Now;
            QtdTotalVolumes = 0;
            IdUsuario = 0;
            NomeUsuario = "";
            IdEmbarque = 0;
            ListaExpedicaoVolume = new List<ExpedicaoVolume>();
        }
    }

    /// <summary>
    /// One volume read for an expedition. Unlike EmbarqueVolume, it has no loading id and carries
    /// its own IdCliente.
    /// </summary>
    public class ExpedicaoVolume
    {
        public int IdPreSaidaExpedicaoVolume { get; set; }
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
        public int IdCliente { get; set; }
        /// <summary>
        /// Same layout as the loading volume label: volume number over total, then
        /// IdPreSaidaExpedicaoVolume as the barcode text.
        /// </summary>
        public string VolumeApres => "Volume: " + NumeroVolume.ToString() + " / " + QuantidadeVolume.ToString() + "   Cód. Barras: " + IdPreSaidaExpedicaoVolume.ToString();
        public string NfePedidoApres => "NF/Controle: " + NumeroNfe.ToString() + "   Pedido: " + Pedido.ToString();


        public ExpedicaoVolume()
        {
            IdPreSaidaExpedicaoVolume = 0;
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
            IdCliente = 0;
        }
    }
}
