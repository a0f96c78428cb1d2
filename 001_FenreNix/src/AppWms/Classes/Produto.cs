/*
 * Models a product as held in stock, including codes, EAN, dimensions, balance, reserved quantity,
 * lot, expiry, location path, client and category. The labels and one visibility flag treat a
 * Validade with year 1 as no expiry, and a null or empty Lote as no lot. The constructor sets
 * strings to empty text and Validade to the minimum date, so those checks stay false until real
 * values are assigned.
 */
using System;

namespace AppWms.Classes
{
	public class Produto
	{
		public int Codigo { get; set; }
		public string CodigoProduto { get; set; }
		public string Descricao { get; set; }
		public string CodigoBarras { get; set; }
		public string EAN { get; set; }
		public string OrdemVenda { get; set; }
		public string NumeroItem { get; set; }
		public int Comprimento { get; set; }
		public int Largura { get; set; }
		public double Quantidade { get; set; }
		public double PesoBrutoKg { get; set; }
		public long CodigoRomaneioIbem { get; set; }
		public string Volumes { get; set; }
		public string Lote { get; set; }
		public string Galpao { get; set; }
		public string Rua { get; set; }
		public string Fileira { get; set; }
		public string Bloco { get; set; }
		public string Nivel { get; set; }
		public string NumeroSerie { get; set; }
		public long IdEntradaItem { get; set; }
		public DateTime Validade { get; set; }
		public string NfEntrada { get; set; }
		public double QuantidadePreSaidaPendente { get; set; }
		public string Cliente { get; set; }
		public int IdCliente { get; set; }
		public string UnidadeMedida { get; set; }
		public bool Contado { get; set; }
		public int CodCategoriaArmazenamento { get; set; }
		public string Categoria { get; set; }
		public string Embalagem { get; set; }
		public string Fornecedor { get; set; }
		/// <summary>
		/// Unsigned 16-bit, so values range from 0 to 65535.
		/// </summary>
		public ushort QuantidadeUnidadePrincipal { get; set; }
		public string Referencia { get; set; }

		public string ProdutoApres => "Produto: " + CodigoProduto + " - " + Descricao;
		public string EanApres => "EAN's: " + EAN;
		public string LoteValidadeApres
		{
			get
			{
				// The unit always leads. Lot and expiry are appended when present, for example
				// "UM: UN    Lote: L1" followed by the expiry as dd/MM/yyyy.
				string lbl = "UM: " + UnidadeMedida;
				if (Validade.Year > 1 && Lote != null && Lote != "")
				{
					lbl += "    Lote: " + Lote + "    Validade: " + Validade.ToString("dd/MM/yyyy");
				}
				else if (Validade.Year > 1)
				{
					lbl += "    Validade: " + Validade.ToString("dd/MM/yyyy");
				}
				else if (Lote != null && Lote != "")
				{
					lbl += "    Lote: " + Lote;
				}
				return lbl;
			}
		}
		public string LoteValidadeSemUnidApres
		{
			get
			{
				string lbl = "";
				if (Validade.Year > 1 && Lote != null && Lote != "")
				{
					lbl += "    Lote: " + Lote + "    Validade: " + Validade.ToString("dd/MM/yyyy");
				}
				else if (Validade.Year > 1)
				{
					lbl += "    Validade: " + Validade.ToString("dd/MM/yyyy");
				}
				else if (Lote != null && Lote != "")
				{
					lbl += "    Lote: " + Lote;
				}
				// Same choice without the unit. Trim drops the leading spaces, so a lot alone
				// gives "Lote: L1".
				return lbl.Trim();
			}
		}
		/// <summary>
		/// The format keeps at least one integer digit and at most two decimals, so 3.456 shows
		/// 3.46, 2.50 shows 2.5 and 0 shows 0.
		/// </summary>
		public string SaldoReservacoNfApres => "Saldo: " + Quantidade.ToString("#########0.##") + "  Reservado: " + QuantidadePreSaidaPendente.ToString("#########0.##") + "  NF Ent.: " + NfEntrada;
		/// <summary>
		/// The movable quantity is balance minus reserved, so 10 and 4 show "Qtd. Mov.: 6".
		/// </summary>
		public string SaldoReservacoMoviApres => "Saldo: " + Quantidade.ToString("#########0.##") + "  Reservado: " + QuantidadePreSaidaPendente.ToString("#########0.##") + "  Qtd. Mov.: " + (Quantidade - QuantidadePreSaidaPendente).ToString("#########0.##");
		public string ClienteApres => "Cliente: " + Cliente;
		public string EnderecoApres => "End.: " + Galpao + ">" + Rua + ">" + Fileira + ">" + Bloco + ">" + Nivel;
		/// <summary>
		/// Up to four decimals here, unlike the two used in the balance labels.
		/// </summary>
		public string QuantidadeApres => "Quantidade: " + Quantidade.ToString("#########0.####");
		/// <summary>
		/// True when a lot is present, or when there is no lot but the expiry year is above 1.
		/// </summary>
		public bool LoteValidadeVisibleApress
		{
			get
			{
				if (string.IsNullOrEmpty(Lote))
				{
					return Validade.Year > 1;
				}
				else
				{
					return true;
				}
			}
		}

		public Produto()
		{
			Codigo = 0;
			CodigoProduto = "";
			Descricao = "";
			CodigoBarras = "";
			OrdemVenda = "";
			NumeroItem = "";
			Comprimento = 0;
			Largura = 0;
			Quantidade = 0;
			PesoBrutoKg = 0;
			CodigoRomaneioIbem = 0;
			Volumes = "";
			Lote = "";
			Galpao = "";
			Rua = "";
			Fileira = "";
			Bloco = "";
			Nivel = "";
			NumeroSerie = "";
			IdEntradaItem = 0;
			// The minimum date makes every Year > 1 check treat the expiry as unset.
			Validade = DateTime.Parse("0001-01-01");
			NfEntrada = "";
			QuantidadePreSaidaPendente = 0;
			Cliente = "";
			EAN = "";
			Contado = false;
			CodCategoriaArmazenamento = 0;
			Categoria = "";
			Embalagem = "";
			Fornecedor = "";
			QuantidadeUnidadePrincipal = 0;
			Referencia = "";
		}
	}
}
