/*
 * Models a warehouse storage location as a path of hall, street, row, block and level, plus a
 * barcode, storage category, owning client and block state. The constructor sets every string to
 * empty text and creates an empty sharing list, so the labels and checks can run on a fresh
 * instance without null handling. Callers vet a location with AptoUso for existence and block
 * state, and with PermitirUtilizacaoCliente for client ownership. Both checks report their failure
 * text through an out parameter.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using FenreNix;

namespace AppWms.Classes
{
	public class Enderecamento
	{
		public long Codigo { get; set; }
		public short CodigoGalpao { get; set; }
		public string Galpao { get; set; }
		public string Rua { get; set; }
		public string Fileira { get; set; }
		public string Bloco { get; set; }
		public string Nivel { get; set; }
		public string CodigoBarras { get; set; }
		public int CodCategoriaArmazenamento { get; set; }
		public string Categoria { get; set; }
		public int CodCliente { get; set; }
		/// <summary>
		/// Client codes allowed to use this location besides CodCliente. PermitirUtilizacaoCliente
		/// reads it only when CodCliente is positive and differs from the requesting client.
		/// </summary>
		public List<int> ListaCodClienteCompartilhamento { get; set; }
		public bool Bloqueado { get; set; }
		public string MotivoBloqueio { get; set; }
		public bool Picking { get; set; }
		/// <summary>
		/// Two-line label. For example, Galpao "G1", Rua "A", Fileira "2", Bloco "3", Nivel "4" and
		/// barcode "X" give "G1 &gt;&gt; A &gt;&gt; 2 &gt;&gt; 3 &gt;&gt; 4", then a new line with
		/// "C. Barras: X".
		/// </summary>
		public string EnderecamentoApres => $"{Galpao} >> {Rua} >> {Fileira} >> {Bloco} >> {Nivel}{Environment.NewLine}C. Barras: {CodigoBarras}";
		public string GalpaoApres => Galpao;
		public string RuaApres => Rua;
		public string FileiraApres => Fileira;
		public string BlocoApres => Bloco;
		public string NivelApres => Nivel;

		public Enderecamento()
		{
			Codigo = 0;
			CodigoGalpao = 0;
			Galpao = "";
			Rua = "";
			Fileira = "";
			Bloco = "";
			Nivel = "";
			CodigoBarras = "";
			CodCategoriaArmazenamento = 0;
			Categoria = "";
			CodCliente = 0;
			ListaCodClienteCompartilhamento = new List<int>();
			Bloqueado = false;
			MotivoBloqueio = "";
			Picking = false;
		}

		public string Descrever()
		{
			// The path is joined by '>' without spaces. When Util.IsUserAdmin returns true, the
			// numeric Codigo is appended in brackets, for example "G1>A>2>3>4 [15]".
			var descricao = Galpao + ">" + Rua + ">" + Fileira + ">" + Bloco + ">" + Nivel;
			if (Util.IsUserAdmin())
			{
				descricao += string.Format(" [{0}]", Codigo);
			}

			return descricao;
		}

		/// <summary>
		/// A location with no owner (CodCliente 0 or below) or owned by the same client passes. A
		/// location owned by another client passes only when the client is in its sharing list.
		/// </summary>
		public bool PermitirUtilizacaoCliente(int idClienteUtilizacao, out string validacao)
		{
			validacao = string.Empty;
			if (CodCliente > 0 && CodCliente != idClienteUtilizacao)
			{
				if (!ListaCodClienteCompartilhamento.Contains(idClienteUtilizacao))
				{
					validacao = "Este endereço pertence a outro cliente." + Environment.NewLine + "O cliente atual não é inquilino de utilização do endereço";
				}
			}

			// The result depends only on whether a message was set, so an empty message means the
			// client may use the location.
			return validacao == string.Empty;
		}

		/// <summary>
		/// Checks run in order and stop at the first failure. A Codigo of 0 or below reports the
		/// location as not found, and this takes precedence over the block state. A blocked
		/// location's message ends with MotivoBloqueio.
		/// </summary>
		public bool AptoUso(out string validacao)
		{
			validacao = string.Empty;
			if (Codigo <= 0)
			{
				validacao = "Endereço não localizado";
				return false;
			}

			if (Bloqueado)
			{
				validacao = "Endereço Bloqueado. Motivo: " + MotivoBloqueio;
				return false;
			}

			// Reached only when both checks pass, so the message is still empty here.
			return validacao == string.Empty;
		}
	}
}
