/*
 * Describes one product line of a pre-entry being checked: expected quantity, counted quantity,
 * lot, expiry, address and label data, with computed text and color for display. SituacaoApres and
 * CorSituacaoApres apply the same three-way comparison of the two quantities, so label and color
 * stay in step. ConferenciaProdutoEntradaGalrivan extends the line with a check id, a pallet and
 * visibility flags derived from the lot, expiry and EAN fields.
 */
using System;

namespace AppWms.Classes.Galrivan
{
    public class PreEntradaProdutoGalrivan
    {
        public int IdProduto { get; set; }
        public string CodProduto { get; set; }
        public string DescricaoProduto { get; set; }
        public string UnidadeMedidaPrincipal { get; set; }
        public double QuantidadePreEntrada { get; set; }
        public double QuantidadeConferida { get; set; }
        public string UsuarioConferencia { get; set; }
        public string DataHoraConferencia { get; set; }
        public string Ean { get; set; }
        public string Lote { get; set; }
        public DateTime Validade { get; set; }
        public string Enderecamento { get; set; }
        public int CodEnderecamento { get; set; }
        public bool ProdutoControladoPorLote { get; set; }
        public bool ProdutoControladoPorValidade { get; set; }
        public int QuantidadeShelfLife { get; set; }
        public double QuantidadeUnidadePrincipal { get; set; }
        public int CodCategoriaArmazenamento { get; set; }
        public string Categoria { get; set; }
        public string TipoEtiquetaPadrao { get; set; }
        public string Fornecedor { get; set; }
        public string Embalagem { get; set; }
        public bool PreencherDadosApp { get; set; }
        public string ProdutoApres => CodProduto + " - " + DescricaoProduto;
        public string EanApres => "EAN: " + Ean;
        /// <summary>
        /// Address text followed by its numeric code in brackets, for example "End.: G1&gt;A [15]".
        /// </summary>
        public string EnderecamentoApres => "End.: " + Enderecamento + " [" + CodEnderecamento.ToString() + "]";
        /// <summary>
        /// Comma-separated addresses become one per line, so "A,B" shows "Endereços:" followed by A
        /// and B on separate lines.
        /// </summary>
        public string EnderecamentoSemCodigoApres => "Endereços: " + Environment.NewLine + Enderecamento.Replace(",", Environment.NewLine);
        public string EanQuantidadeApres => "EAN: " + Ean + "   Qtde.: " + QuantidadePreEntrada.ToString();
        public string UnidadeApres => "UM: " + UnidadeMedidaPrincipal;
        public string SituacaoApres
        {
            get
            {
                // Exact double equality. A line where both quantities are 0 is reported as
                // Conferido.
                if (QuantidadePreEntrada == QuantidadeConferida)
                {
                    return "Situação: Conferido";
                }
                // Any positive count that differs from the expected quantity, whether short or
                // over, is a mismatch.
                if (QuantidadeConferida > 0)
                {
                    return "Situação: Qtde. Diferente";
                }

                return "Situação: Pendente";
            }
        }
        /// <summary>
        /// Green, red and gray match the Conferido, Qtde. Diferente and Pendente cases of
        /// SituacaoApres.
        /// </summary>
        public Xamarin.Forms.Color CorSituacaoApres
        {
            get
            {
                if (QuantidadePreEntrada == QuantidadeConferida)
                {
                    return Xamarin.Forms.Color.Green;
                }
                if (QuantidadeConferida > 0)
                {
                    return Xamarin.Forms.Color.Red;
                }

                return Xamarin.Forms.Color.Gray;
            }
        }

        /// <summary>
        /// Empty until a checking user is recorded.
        /// </summary>
        public string UsuarioApres => UsuarioConferencia != "" ? "Usuário Conf.: " + UsuarioConferencia + "    Data/Hora: " + DataHoraConferencia : "";

        /// <summary>
        /// Shows only the attributes the product is controlled by: both lot and expiry, either one
        /// alone, or nothing.
        /// </summary>
        public string LoteValidadeApres
        {
            get
            {
                if (ProdutoControladoPorLote && ProdutoControladoPorValidade)
                {
                    return "Lote: " + Lote + "   Validade: " + Validade.ToString("dd/MM/yyyy");
                }
                if (ProdutoControladoPorLote)
                {
                    return "Lote: " + Lote;
                }
                if (ProdutoControladoPorValidade)
                {
                    return "Validade: " + Validade.ToString("dd/MM/yyyy");
                }

                return "";
            }
        }

        public PreEntradaProdutoGalrivan()
        {
            IdProduto = 0;
            CodProduto = "";
            DescricaoProduto = "";
            UnidadeMedidaPrincipal = "";
            QuantidadePreEntrada = 0;
            QuantidadeConferida = 0;
            UsuarioConferencia = "";
            DataHoraConferencia = "";
            Ean = "";
            Lote = "";
            // The minimum DateTime marks an unset expiry, and the subclass tests Year > 1 to tell
            // it apart.
            Validade = DateTime.Parse("0001-01-01 00:00:00");
            Enderecamento = "";
            CodEnderecamento = 0;
            ProdutoControladoPorLote = false;
            ProdutoControladoPorValidade = false;
            QuantidadeShelfLife = 0;
            // The principal-unit quantity defaults to 1, while the other numbers start at 0.
            QuantidadeUnidadePrincipal = 1;
            CodCategoriaArmazenamento = 0;
            Categoria = "";
            TipoEtiquetaPadrao = "";
            Fornecedor = "";
            Embalagem = "";
            PreencherDadosApp = false;
        }
    }

    public class ConferenciaProdutoEntradaGalrivan : PreEntradaProdutoGalrivan
    {
        public int IdConferencia { get; set; }

        public string PalletConferencia { get; set; } = "";

		/// <summary>
		/// The lot shows only for lot-controlled products with non-blank lot text.
		/// </summary>
		public bool LoteVisivelApres => ProdutoControladoPorLote && !string.IsNullOrWhiteSpace(Lote);

        /// <summary>
        /// Year 1 is the default expiry, so only an assigned date makes it visible.
        /// </summary>
        public bool ValidadeVisivelApres => ProdutoControladoPorValidade && Validade.Year > 1;

        public bool EanVisivelApres => !string.IsNullOrWhiteSpace(Ean);

        public bool PalletVisivelApres => !string.IsNullOrWhiteSpace(PalletConferencia);
    }
}
