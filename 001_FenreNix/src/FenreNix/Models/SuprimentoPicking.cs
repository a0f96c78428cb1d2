/*
 * Models one picking-replenishment task that moves a product quantity from an origin address to a
 * destination picking address, together with the display strings a list shows for it. It also
 * carries the client and product flags that decide whether a countback is required, the resolved
 * addresses, and the time stamps and executed quantity recorded while the task is carried out.
 */
using AppWms.Classes;
using System;
using Xamarin.Forms;

namespace FenreNix.Models
{
    public class SuprimentoPicking
    {
        /// <summary>
        /// Strings start empty and numbers at zero; ListaEan, UnidadeMedida, both Enderecamento
        /// references and the DateTime fields keep their defaults.
        /// </summary>
        public SuprimentoPicking()
        {
            Codigo = 0;
            CodEnderecoOrigem = 0;
            CodEnderecoDestino = 0;
            EnderecoOrigem = "";
            EnderecoDestino = "";
            CodCliente = 0;
            NomeCliente = "";
            IdProduto = 0;
            CodProduto = "";
            DescricaoProduto = "";
            Lote = "";
            DataValidade = "";
            Quantidade = 0;
            CodUsuarioSuprimento = 0;
        }

        #region Propriedades

        public int Codigo { get; set; }
        public int CodEnderecoOrigem { get; set; }
        public int CodEnderecoDestino { get; set; }
        public string EnderecoOrigem { get; set; }
        public string EnderecoDestino { get; set; }
        public int CodCliente { get; set; }
        public string NomeCliente { get; set; }
        public int IdProduto { get; set; }
        public string CodProduto { get; set; }
        public string DescricaoProduto { get; set; }
        public string Lote { get; set; }
        public string DataValidade { get; set; }
        public double Quantidade { get; set; }
        public string StatusFinalizacao { get; set; } = string.Empty;
        public int CodUsuarioSuprimento { get; set; }
        public string ListaEan { get; set; }
        public string UnidadeMedida { get; set; }

        public bool ClienteExigirCountBack { get; set; }
        public bool ClientePermitirRessuprimentoParcialPicking { get; set; }
        public bool ProdutoNaoExigirCountBack { get; set; }

        public Enderecamento EnderecamentoOrigem { get; set; }
        public Enderecamento EnderecamentoDestinoPicking { get; set; }

        public DateTime DataHoraBipagemOrigemColeta { get; set; }
        public DateTime DataHoraBipagemProduto { get; set; }
        public DateTime DataHoraBipagemDestino { get; set; }
        public double QuantidadeExecutada { get; set; }

        #endregion

        #region Props. Apresentação

        public string NumeroApres
        {
            get
            {
                // Pads the code to six digits, e.g. 42 gives "Número: 000042".
                return "Número: " + Codigo.ToString("000000");
            }
        }

        public string ClienteApres
        {
            get
            {
                return "Cliente: " + NomeCliente;
            }
        }

        public string OrigemApres
        {
            get
            {
                return "Origem: " + EnderecoOrigem;
            }
        }

        public string DestinoApres
        {
            get
            {
                return "Destino: " + EnderecoDestino;
            }
        }

        public string QuantidadeApres
        {
            get
            {
                // Uses the current culture's default number format.
                return "Quantidade: " + Quantidade.ToString();
            }
        }

        public string ProdutoApres
        {
            get
            {
                return "Prod.: " + CodProduto + " - " + DescricaoProduto;
            }
        }

        public string LoteValidadeApres
        {
            get
            {
                string str = "";

                // A year of 1 or less, as in DateTime's default, is treated as no expiry and is
                // blanked on the object itself; text that DateTime.Parse cannot read throws.
                if (!string.IsNullOrEmpty(DataValidade))
                    if (DateTime.Parse(DataValidade).Year <= 1)
                        DataValidade = "";

                // Unlike the countback version, the date is always written as dd/MM/yyyy
                // regardless of culture.
                if (!string.IsNullOrEmpty(Lote) && !string.IsNullOrEmpty(DataValidade))
                    str = str + "    Lote: " + Lote + "    Validade: " + DateTime.Parse(DataValidade).ToString("dd/MM/yyyy");
                else if (!string.IsNullOrEmpty(DataValidade))
                    str = str + "    Validade: " + DateTime.Parse(DataValidade).ToString("dd/MM/yyyy");
                else if (Lote != null && Lote != "")
                    str = str + "    Lote: " + Lote;

                return str.Trim();
            }
        }

        public string SituacaoApres
        {
            get
            {
                // Any assigned user, meaning a code above zero, marks the task as in progress.
                if (CodUsuarioSuprimento > 0)
                    return "Em Execução";
                else
                    return "Aguardando";
            }
        }
        #endregion

        #region Métodos

        /// <summary>
        /// Required only when the client demands countbacks and the product is not exempt: true and
        /// false gives true, while true and true, or false with anything, gives false.
        /// </summary>
        internal bool ExigirCountback()
        {
            return ClienteExigirCountBack && !ProdutoNaoExigirCountBack;
        }

        #endregion
    }
}
