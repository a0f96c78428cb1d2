/*
 * Holds the identification data of one stock item, with three labels for display. The data covers
 * entry, invoice, product, values, location path, status, serial number and balance. The
 * constructor fills every string with empty text and sets DataEntrada to the local time of
 * construction. The class has internal access, so it is usable only within this assembly.
 */
using System;
using Xamarin.Forms;

namespace AppWms.Classes
{
	class IdentificacaoItem
	{
		public long Codigo { get; set; }
		public long Numero { get; set; }
		public DateTime DataEntrada { get; set; }
		public string NomeCliente { get; set; }
		public string NumeroNf { get; set; }
		public string CodigoProduto { get; set; }
		public string DescricaoProduto { get; set; }
		public string Ean { get; set; }
		public int Quantidade { get; set; }
		public decimal ValorUnitario { get; set; }
		public decimal ValorTotal { get; set; }
		public string Galpao { get; set; }
		public string Rua { get; set; }
		public string Fileira { get; set; }
		public string Bloco { get; set; }
		public string Nivel { get; set; }
		public string Status { get; set; }
		public string NumeroSerie { get; set; }
		public double Saldo { get; set; }
		public string Observacao { get; set; }

		public string ClienteApres => "Cliente: " + NomeCliente;
		public string ProdutoApres => "Produto: " + CodigoProduto + "-" + DescricaoProduto;
		/// <summary>
		/// Quantity is an integer here, so 12 with EAN "ABC" shows "Qtde.: 12    EAN: ABC".
		/// </summary>
		public string QuantidadeEanApres => "Qtde.: " + Quantidade.ToString() + "    EAN: " + Ean;

		public IdentificacaoItem()
		{
			Codigo = 0;
			Numero = 0;
			DataEntrada = DateTime.Now;
			NomeCliente = "";
			NumeroNf = "";
			CodigoProduto = "";
			DescricaoProduto = "";
			Quantidade = 0;
			ValorUnitario = 0;
			ValorTotal = 0;
			Galpao = "";
			Rua = "";
			Fileira = "";
			Bloco = "";
			Nivel = "";
			Status = "";
			NumeroSerie = "";
			Saldo = 0;
			Observacao = "";
			Ean = "";
		}
	}
}
