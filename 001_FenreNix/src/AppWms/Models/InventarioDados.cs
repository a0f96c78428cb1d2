/*
 * Plain data carriers for inventory counting: a position to count with its status, an inventory
 * header with its clients and items, a client entry, and one counted item with its stock balance
 * and three counting rounds. The *Apres properties build labelled strings for display and hold no
 * logic of their own. The one exception is StatusApres, which derives the status from whether a
 * start time is set.
 */
using System;
using System.Collections.Generic;
using FenreNix;

namespace AppWms.Models
{
	public class InventarioPosicaoGalrivan
	{
		public uint IdPosicao { get; set; } = 0;
		public string Endereco { get; set; } = "";
		public string DataHoraInicio { get; set; } = "";
		public uint IdEnderecamento { get; set; } = 0;
		public ushort Contagem { get; set; } = 1;

		public string EnderecoApres
		{
			get
			{
				return "Endereço: " + Endereco;
			}
		}

		public string StatusApres
		{
			get
			{
				// An empty DataHoraInicio means the position has not been started: "" gives
				// "Status: Pendente", and any other text gives "Status: Em Execução".
				return "Status: " + (DataHoraInicio == "" ? "Pendente" : "Em Execução");
			}
		}
	}


    public class InventarioGalrivan
    {

		public uint IdInventario { get; set; } = 0;
		public string DataAbertura { get; set; } = "";
		public bool ComAjuste { get; set; } = false;
        public bool PorProduto { get; set; } = false;
        /// <summary>
        /// Kept separately from ListaCliente; ClienteApres shows only this string.
        /// </summary>
        public string NomesClienteAgrupado { get; set; } = "";
		/// <summary>
		/// Starts as an empty list, unlike ListaItens, which stays null until assigned.
		/// </summary>
		public List<ClienteInventarioGalrivan> ListaCliente { get; set; } = new List<ClienteInventarioGalrivan>();
		public List<ItensInventarioGalrivan> ListaItens { get; set; }
		
		
		public string InventarioApres
		{
			get
			{
				return "Nº: " + IdInventario;				
			}
		}

		public string DataAberturaApres
		{
			get
			{
				return "Data Abertura: " + DataAbertura;
			}
		}

		public string ClienteApres
		{
			get
			{
				return "Clientes: " + NomesClienteAgrupado;
			}
		}

    }

	public class ClienteInventarioGalrivan
	{
		public uint IdCliente { get; set; }
		public string NomeCliente { get; set; }
	}

    public class ItensInventarioGalrivan
    {
        public uint Codigo { get; set; }
        public uint CodCliente { get; set; }
        public string NomeCliente { get; set; }
        public uint CodEnderecamento { get; set; }
        public string Endereco { get; set; }
        public int IdProduto { get; set; }
        public string CodigoProduto { get; set; }
        public string DescricaoProduto { get; set; }
        public string Lote { get; set; }
        public DateTime Validade { get; set; }
        public double Saldo { get; set; }
        public double QuantidadeFisica { get; set; }
        public double Quantidade1Contagem { get; set; }
        public double Quantidade2Contagem { get; set; }
        public double Quantidade3Contagem { get; set; }
        /// <summary>
        /// Three counting rounds, each with a QuantidadeNContagem field and a
        /// QuantidadeRegistroNContagem field.
        /// </summary>
        public double QuantidadeRegistro1Contagem { get; set; }
        public double QuantidadeRegistro2Contagem { get; set; }
        public double QuantidadeRegistro3Contagem { get; set; }
        public double SaldoAposMovimentacoes { get; set; }
        public string Observacao { get; set; }

        /// <summary>
        /// Gives every text field an empty string and every number zero, so no member starts null.
        /// </summary>
        public ItensInventarioGalrivan()
        {
            Codigo = 0;
            CodCliente = 0;
            NomeCliente = "";
            CodEnderecamento = 0;
            Endereco = "";
            IdProduto = 0;
            CodigoProduto = "";
            DescricaoProduto = "";
            Lote = "";
            // Set to 0001-01-01, the same value as DateTime.MinValue, because a DateTime cannot be
            // null.
            Validade = DateTime.Parse("0001-01-01");
            Saldo = 0;
            QuantidadeFisica = 0;
            Quantidade1Contagem = 0;
            Quantidade2Contagem = 0;
            Quantidade3Contagem = 0;
            QuantidadeRegistro1Contagem = 0;
            QuantidadeRegistro2Contagem = 0;
            QuantidadeRegistro3Contagem = 0;
            SaldoAposMovimentacoes = 0;
            Observacao = "";
        }
    }


}
