/*
 * Client calls for label printers and label printing. ListaImpressoraEtiqueta fetches the printers
 * and ListarNomesImpressoraEtiqueta turns them into display strings. Each Imprimir method builds a
 * query from the label data and printer id, sends it through Util.SendRequest and returns the
 * server's reply deserialized as a string, or "" when the body is empty. Every print method except
 * ImprimirEtiquetaPreCarga catches exceptions and returns the exception message in place of the
 * reply. GeraCodigoBarrasProduto instead shows the error and returns false.
 */
using AppWms.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class ImpressoraEtiquetaWs
    {
        /// <summary>
        /// Any failure, including bad JSON, returns an empty list without showing a message. An
        /// empty body also gives an empty list.
        /// </summary>
        public static async Task<List<ImpressoraEtiqueta>> ListaImpressoraEtiqueta()
        {
            try
            {
                string json = await Util.SendRequest("ImpressoraEtiqueta/Lista", App.UrlPrincipal, App.UrlPorta);
                List<ImpressoraEtiqueta> listaImpressora = new List<ImpressoraEtiqueta>();

                if (!json.Equals(""))
                {
                    listaImpressora = JsonConvert.DeserializeObject<List<ImpressoraEtiqueta>>(json);
                }
                return listaImpressora;
            }
            catch (Exception)
            {
                return new List<ImpressoraEtiqueta>();
            }
        }

        public static async Task<List<string>> ListarNomesImpressoraEtiqueta()
        {
            List<ImpressoraEtiqueta> listaImpressora = await ListaImpressoraEtiqueta();
            List<string> listaRetorno = new List<string>();

            // Guards against a null list, which DeserializeObject returns for a JSON null body.
            if (listaImpressora != null)
            {
                foreach (ImpressoraEtiqueta etiqueta in listaImpressora)
                {
                    listaRetorno.Add(etiqueta.AdicionarNomeComId());
                }
            }

            return listaRetorno;
        }

        /// <summary>
        /// Sends one request per copy and returns the first non-empty reply, skipping any remaining
        /// copies. A qtdImpressora of 0 sends nothing and returns "". A null codProduto fails at
        /// ToString inside the try, and its message is returned.
        /// </summary>
        public static async Task<string> ImprimirEtiquetaProdutoCadastroGalrivan(string codProduto, string descricao, string cliente, string codigoBarras, ushort idImpressora, uint qtdImpressora)
        {
            string retorno = "";
            try
            {
                // With qtdImpressora 3, if the second reply deserializes to a non-empty string,
                // the third label is never requested.
                for (int i = 0; i < qtdImpressora; i++)
                {
                    string url = $"ImpressoraEtiqueta/ImprimirEtiquetaProdutoCadastroGalrivan?codProduto={codProduto.ToString()}&descricao={descricao}&cliente={cliente}&codigoBarras={codigoBarras}&idImpressora={idImpressora.ToString()}";
                    string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);

                    if (!response.Equals(""))
                    {
                        retorno = JsonConvert.DeserializeObject<string>(response);

                        if (!retorno.Equals(""))
                        {
                            return retorno;
                        }
                    }
                }
                return retorno;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// A single request carries qtdEtiquetas, so every copy is requested at once. The reply
        /// comes back deserialized, or "" when the body is empty.
        /// </summary>
        public static async Task<string> ImprimirEtiquetaPalletGalrivan(int codPreEntrada, string nomeFornecedor, string nomeCliente, string nf, string dataEntrada, string identificador, ushort idImpressora, ushort qtdEtiqueta, string tamanhoEtiqueta, string nfFornecedor)
        {
            string retorno = "";
            try
            {
                // The text fields are escaped by Util.SendRequest, so spaces, & or # in supplier
                // or client names keep the query intact.
                string url = $"ImpressoraEtiqueta/ImprimirEtiquetaPalletGalrivan?codPreEntrada={codPreEntrada.ToString()}&nomeFornecedor={nomeFornecedor}&nomeCliente={nomeCliente}&nf={nf}&dataEntrada={dataEntrada}&identificador={identificador}&qtdEtiquetas={qtdEtiqueta.ToString()}&idImpressora={idImpressora.ToString()}&tamanhoEtiqueta=" + tamanhoEtiqueta + "&nfFornecedor=" + nfFornecedor;
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);

                if (!response.Equals(""))
                {
                    retorno = JsonConvert.DeserializeObject<string>(response);
                }

                return retorno;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        public static async Task<string> ImprimirEtiquetaPalletPreSaidaConferenciaCegaGalrivan(int codPreSaida, ushort idImpressora, string identificador = "")
        {
            string retorno = "";
            try
            {
                string parametros = $"?codPreSaida={codPreSaida}";
                parametros += $"&idImpressora={idImpressora}";

                // identificador is optional. A null, empty or whitespace value leaves the key out
                // of the query entirely, so the server receives only codPreSaida and idImpressora.
                if (!string.IsNullOrWhiteSpace(identificador))
                    parametros += $"&identificador={identificador}";

                string response = await Util.SendRequest("ImpressoraEtiqueta/ImprimirEtiquetaPalletPreSaidaConferenciaCegaGalrivan" + parametros, App.UrlPrincipal, App.UrlPorta);

                if (!response.Equals(""))
                {
                    retorno = JsonConvert.DeserializeObject<string>(response);
                }

                return retorno;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Unlike the loop in ImprimirEtiquetaProdutoCadastroGalrivan, the number of copies goes to the
        /// server in a single request as qtdEtiqueta.
        /// </summary>
        public static async Task<string> ImprimirEtiquetaProdutoQrCodeGalrivan(string codProduto, string descricao, string cliente, string codigoBarras, string nf, string lote, string dataValidade, string dataEntrada, int codEntrada, int idProduto, ushort idImpressora, string tipoEtiqueta, string fornecedor, string embalagem, uint qtdImpressao = 1)
        {
            string retorno = "";
            
            try
            {
                // The query renames several inputs: descricao goes as descricaoProduto, cliente as
                // nomeCliente, codigoBarras as ean, fornecedor as fabricante, and qtdImpressao as
                // qtdEtiqueta.
                string response = await Util.SendRequest($"ImpressoraEtiqueta/ImprimirEtiquetaProdutoQrCodeGalrivan?codProduto={codProduto.ToString()}&descricaoProduto={descricao}&nomeCliente={cliente}&ean={codigoBarras}&nf={nf}&lote={lote}&dataValidade={dataValidade}&dataEntrada={dataEntrada}&codEntrada={codEntrada.ToString()}&idProduto={idProduto.ToString()}&tipoEtiqueta={tipoEtiqueta}&fabricante={fornecedor}&embalagem={embalagem}&qtdEtiqueta={qtdImpressao.ToString()}&idImpressora={idImpressora.ToString()}", App.UrlPrincipal, App.UrlPorta);

                if (!response.Equals(""))
                {
                    retorno = JsonConvert.DeserializeObject<string>(response);

                    if (!retorno.Equals(""))
                    {
                        return retorno;
                    }
                }
                return retorno;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Asks the server to generate a barcode for product idProduto. It returns true only when
        /// the reply parses as true; an empty reply gives false, and an error is shown and also
        /// gives false.
        /// </summary>
        public static async Task<bool> GeraCodigoBarrasProduto(int idProduto)
        {
            bool gerou = false;

            try
            {
                string response = await Util.SendRequest("ImpressoraEtiqueta/GeraCodigoBarrasProduto?idProduto=" + idProduto.ToString(), App.UrlPrincipal, App.UrlPorta);

                if (!response.Equals(""))
                {
                    gerou = JsonConvert.DeserializeObject<bool>(response);
                }

            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", e.Message);
            }
            return gerou;
        }

        /// <summary>
        /// Prints the shipping labels of pre-exit codPreSaida on printer idImpressora. Reply and
        /// error handling match ImprimirEtiquetaPalletGalrivan.
        /// </summary>
        public static async Task<string> ImprimirEtiquetasExpedicaoGalrivan(int codPreSaida, ushort idImpressora)
        {
            string retorno = "";
            try
            {
                string url = $"ImpressoraEtiqueta/ImprimirEtiquetasExpedicaoGalrivan?codPreSaida={codPreSaida.ToString()}&idImpressora={idImpressora.ToString()}";
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);

                if (!response.Equals(""))
                {
                    retorno = JsonConvert.DeserializeObject<string>(response);
                }

                return retorno;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Has no try/catch, so request or parsing failures reach the caller instead of coming back
        /// as text. Only pItem.Codigo is taken from the item, which must therefore be non-null.
        /// </summary>
        public static async Task<string> ImprimirEtiquetaPreCarga(string dimensaoEtiqueta, string nomeCliente, ushort idImpressora, Classes.PreCargaItem pItem, uint qtdEtiquetas)
        {
            string retorno = "";

            // QRCODE is appended to the given dimension, so a dimensaoEtiqueta of "X" is sent as
            // "XQRCODE".
            string parametros = $"?dimensaoEtiqueta={dimensaoEtiqueta}QRCODE";
            parametros += $"&nomeCliente={nomeCliente}";
            parametros += $"&idImpressora={idImpressora}";
            parametros += $"&qtdEtiquetas={qtdEtiquetas}";
            parametros += $"&pItemCodigo={pItem.Codigo}";
            string response = await Util.SendRequest("ImpressoraEtiqueta/ImprimirEtiquetaPreCarga" + parametros, App.UrlPrincipal, App.UrlPorta);

            if (!response.Equals(""))
            {
                retorno = JsonConvert.DeserializeObject<string>(response);
            }

            return retorno;
        }
    }
}
