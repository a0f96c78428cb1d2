/*
 * Adds to Produto a movement label whose numbers use the default ToString, unlike Produto's fixed
 * formats.
 */
namespace AppWms.Classes
{
	public class ProdutoMovimentacao : Produto
	{
		public string SaldoReservacoQtdMovimentacaoApres => "Saldo: " + Quantidade.ToString() + "  Reservado: " + QuantidadePreSaidaPendente.ToString() + "  Qtde. Mov.: " + (Quantidade - QuantidadePreSaidaPendente).ToString();
	}
}
