/*
 * Groups static async calls for product data on the server. Each method builds a relative URI with
 * a query string and sends it through Util.SendRequest to App.UrlPrincipal and App.UrlPorta. It
 * then deserializes the JSON reply with Newtonsoft. An empty reply leaves the initial default: a
 * new object or an empty list. Several methods treat any reply containing "Analise" as a
 * JSON-encoded error text instead of data. Error handling differs by method:
 * DetalhePorCodigoBarrasAsync, DetalhePorIdAsync, ListarProdutosSelecaoAsync and ImagemProduto let
 * exceptions reach the caller. The other list methods show a message and return an empty list.
 */
using FenreNix.Classes.Galrivan;
using AppWms;
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using AppWms.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class ProdutoWs
    {
        /// <summary>
        /// idProduto defaults to 0 and is always sent. An empty reply returns a new, unfilled
        /// PreEntradaProdutoGalrivan. An error reply becomes an exception carrying the server's
        /// text. Any other failure propagates unchanged.
        /// </summary>
        public static async Task<PreEntradaProdutoGalrivan> DetalhePorCodigoBarrasAsync(string codigoBarrasEanDun14, int idCliente, int idProduto = 0)
        {
            PreEntradaProdutoGalrivan preEntradaProdutoGalrivan = new PreEntradaProdutoGalrivan();
            try
            {
                string uriCompleta = "PreEntradaGalrivan/DetalhePorCodigoBarras?codigoBarrasEanDun14=" + codigoBarrasEanDun14 + "&idCliente=" + idCliente + "&idProduto=" + idProduto;
                string response = await Util.SendRequest(uriCompleta, App.UrlPrincipal, App.UrlPorta);
                if (!response.Equals(""))
                {
                    // The test is a plain substring check on the raw body. Any body containing
                    // that text takes the error branch.
                    if (response.Contains("Analise"))
                    {
                        // The error body is a JSON string literal, so deserializing it as string
                        // strips the quotes and escapes before the text is used as the message.
                        string resposta = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(response);
                        throw new Exception(resposta);
                    }
                    else
                    {
                        preEntradaProdutoGalrivan = Newtonsoft.Json.JsonConvert.DeserializeObject<PreEntradaProdutoGalrivan>(response);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return preEntradaProdutoGalrivan;
        }

        /// <summary>
        /// Has no error-text check and no catch. Request or deserialization failures reach the
        /// caller, and an empty reply returns a new, unfilled object.
        /// </summary>
        public static async Task<PreEntradaProdutoGalrivan> DetalhePorIdAsync(int idProduto)
        {
            PreEntradaProdutoGalrivan preEntradaProdutoGalrivan = new PreEntradaProdutoGalrivan();
            string uriCompleta = "Produto/DetalheGalrivan?idProduto=" + idProduto;
            string response = await Util.SendRequest(uriCompleta, App.UrlPrincipal, App.UrlPorta);
            if (!response.Equals(""))
            {
                preEntradaProdutoGalrivan = Newtonsoft.Json.JsonConvert.DeserializeObject<PreEntradaProdutoGalrivan>(response);
            }
            return preEntradaProdutoGalrivan;
        }

        /// <summary>
        /// Reads App.ClienteOperacao.IdCliente, so an operating client must be selected before
        /// calling. Errors are shown here and an empty list is returned. A caller therefore cannot
        /// tell a failure apart from a client with no products.
        /// </summary>
        public static async Task<List<Produto>> ListaAsync()
        {
            List<Produto> lista = new List<Produto>();
            try
            {
                string uri = "Produto/Lista?idCliente=" + App.ClienteOperacao.IdCliente.ToString();
                string response = await Util.SendRequest(uri, App.UrlPrincipal, App.UrlPorta);
                if (!response.Equals(""))
                {
                    if (response.Contains("Analise"))
                    {
                        string resposta = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(response);
                        Util.ExibeMensagem("Erro", resposta);
                        return lista;
                    }
                    else
                    {
                        lista = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Produto>>(response);
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            return lista;
        }

        /// <summary>
        /// Same pattern as ListaAsync, but scoped to one product's barcodes and needing no client
        /// selection.
        /// </summary>
        public static async Task<List<ProdutoCodigoBarrasGalrivan>> ListaCodigoBarrasProdutoAsync(int idProduto)
        {
            List<ProdutoCodigoBarrasGalrivan> lista = new List<ProdutoCodigoBarrasGalrivan>();
            try
            {
                string uri = "Produto/ListaCodigoBarrasProduto?idProduto=" + idProduto;
                string response = await Util.SendRequest(uri, App.UrlPrincipal, App.UrlPorta);
                if (!response.Equals(""))
                {
                    if (response.Contains("Analise"))
                    {
                        string resposta = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(response);
                        Util.ExibeMensagem("Erro", resposta);
                        return lista;
                    }
                    else
                    {
                        lista = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ProdutoCodigoBarrasGalrivan>>(response);
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            return lista;
        }

        public static async Task<List<Produto>> ListaSaldoProdutoEnderecamentoGalrivanAsync(int idProduto)
        {
            List<Produto> lista = new List<Produto>();
            try
            {
                // Sends both the product id and the current operating client's id. The reply is
                // deserialized as Produto entries, one per balance row the server returns.
                string uri = $"EntradaGalrivan/ListaSaldoProdutoEnderecamentoGalrivan?idProduto={idProduto.ToString()}&idCliente={App.ClienteOperacao.IdCliente.ToString()}";
                string response = await Util.SendRequest(uri, App.UrlPrincipal, App.UrlPorta);
                if (!response.Equals(""))
                {
                    if (response.Contains("Analise"))
                    {
                        string resposta = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(response);
                        Util.ExibeMensagem("Erro", resposta);
                        return lista;
                    }
                    else
                    {
                        lista = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Produto>>(response);
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            return lista;
        }

        /// <summary>
        /// All four filters are always sent. An empty string produces an empty parameter such as
        /// "&amp;ean=". There is no error-text check, so a non-list reply fails deserialization and
        /// throws to the caller.
        /// </summary>
        public static async Task<List<PreEntradaProdutoGalrivan>> ListarProdutosSelecaoAsync(int idCliente, string codProduto, string descricaoProduto, string ean)
        {
            List<PreEntradaProdutoGalrivan> lista = new List<PreEntradaProdutoGalrivan>();

            string parametros = $"?idCliente={idCliente}";
            parametros += "&codProduto=" + codProduto;
            parametros += "&descricaoProduto=" + descricaoProduto;
            parametros += "&ean=" + ean;

            string uri = "Produto/ListarProdutosSelecao" + parametros;
            string response = await Util.SendRequest(uri, App.UrlPrincipal, App.UrlPorta);
            if (response != "")
            {
                lista = Newtonsoft.Json.JsonConvert.DeserializeObject<List<PreEntradaProdutoGalrivan>>(response);
            }
            return lista;
        }

        /// <summary>
        /// The reply body is Base64 text decoded into bytes. Convert.FromBase64String throws
        /// FormatException on anything that is not valid Base64, and that exception reaches the
        /// caller. The returned stream starts at position 0, and the caller owns it.
        /// </summary>
        public static async Task<MemoryStream> ImagemProduto(int idProduto)
        {
            try
            {
                string img = await Util.SendRequest($"Produto/ImagemProdutoBase64?idProduto={idProduto.ToString()}", App.UrlPrincipal, App.UrlPorta);
                return new MemoryStream(System.Convert.FromBase64String(img));
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
