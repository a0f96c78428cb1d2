/*
 * Holds a client's identity and per-client warehouse settings, and exposes display strings plus
 * flags derived from the two blind-check mode strings. The flags compare against fixed uppercase
 * texts, so the mode strings must match those texts exactly to take effect.
 */
namespace AppWms.Classes
{
    public class Cliente
    {
        public int IdCliente { get; set; }
        public string Nome { get; set; }
        public string Cadastro { get; set; }
        public string ModoConferenciaCegaEntrada { get; set; } = "EXIBIR LISTA DE PRODUTOS";
        public string ModoConferenciaCegaSaida { get; set; } = "EXIBIR LISTA DE PRODUTOS";
        public string NomeApres { get { return "Nome: " + Nome; } }
        public string ClienteApres { get { return Nome; } }
        public string CadastroApres { get { return "Cpf/Cnpj: " + FenreNix.Util.FormataCpfCnpj(Cadastro); } }

        /// <summary>
        /// The comparison is exact and case-sensitive. With the default "EXIBIR LISTA DE PRODUTOS"
        /// all three flags are false, and only "OCULTAR LOTE/VALIDADE" in the exit mode sets the
        /// lot/expiry flag.
        /// </summary>
        public bool OcultarListaProdutosConferenciaEntrada { get { return ModoConferenciaCegaEntrada == "OCULTAR LISTA DE PRODUTOS"; } }
        public bool OcultarListaProdutosConferenciaSaida { get { return ModoConferenciaCegaSaida == "OCULTAR LISTA DE PRODUTOS"; } }
        public bool OcultarLoteValidadeProdutosConferenciaSaida { get { return ModoConferenciaCegaSaida == "OCULTAR LOTE/VALIDADE"; } }

		public bool UtilizacaoCategorizacaoEnderecoClienteAtivado { get; set; }
        public bool BloquearArmazenamentoDivergenciaCategoriaProdutoPosicao { get; set; }
        public bool PermitirSeparacaoProdutoIncompleto { get; set; }
        public string TipoEtiquetaPadrao { get; set; }

        /// <summary>
        /// Starts with Id 0 and an empty Nome and label type; Cadastro is not set here and stays
        /// null.
        /// </summary>
        public Cliente()
        {
            IdCliente = 0;
            Nome = "";
			UtilizacaoCategorizacaoEnderecoClienteAtivado = false;
            BloquearArmazenamentoDivergenciaCategoriaProdutoPosicao = false;
            PermitirSeparacaoProdutoIncompleto = false;
            TipoEtiquetaPadrao = "";
        }

    }
}
