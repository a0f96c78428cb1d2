/*
 * Wraps the server's warehouse-address endpoints. Each method builds a relative path with a query
 * string, sends it through Util.SendRequest with App.UrlPrincipal and App.UrlPorta, and turns the
 * reply into objects or text. The static lookups that return a list or an Enderecamento catch
 * every exception, show it under "Erro" and return the empty default they started with. Three of
 * the Validar methods throw when the reply contains "ERRO" in any letter case.
 * ListaEnderecoExpedicao is the only instance, synchronous method, and it lets failures reach the
 * caller.
 */
using FenreNix.Models.DTOsProcedimentos;
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class EnderecamentoWs
    {
        /// <summary>
        /// Fetches the products stored at address codigoEndereco. On a failed request or unreadable
        /// JSON the error is shown and the list created first is returned, so a failure looks the
        /// same as an address with no products.
        /// </summary>
        public static async Task<List<Produto>> ListaProdutoPorEnderecamentoGalrivan(int codigoEndereco)
        {
            List<Produto> listaProduto = new List<Produto>();

            try
            {
                string url = $"EntradaGalrivan/ListaProdutoPorEnderecamentoGalrivan?codEnderecamento={codigoEndereco.ToString()}";
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);
                listaProduto = JsonConvert.DeserializeObject<List<Produto>>(response);
            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", e.Message);
            }
            return listaProduto;
        }

        /// <summary>
        /// Sends codGalpao=0 with empty rua, fileira, bloco and nivel, the same filter keys that
        /// ListaEnderecoExpedicao fills from its arguments. Errors are shown and give an empty
        /// list.
        /// </summary>
        public static async Task<List<Enderecamento>> Lista()
        {
            List<Enderecamento> listaEnderecamento = new List<Enderecamento>();

            try
            {
                string url = "Enderecamento/Lista?codGalpao=0&rua=&fileira=&bloco=&nivel=";
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);
                listaEnderecamento = JsonConvert.DeserializeObject<List<Enderecamento>>(response);
            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", e.Message);
            }
            return listaEnderecamento;
        }

        /// <summary>
        /// A failed call returns a new Enderecamento with default fields rather than null.
        /// </summary>
        public static async Task<Enderecamento> Detalhe(int codEnderecamento)
        {
            Enderecamento enderecamento = new Enderecamento();

            try
            {
                string url = $"Enderecamento/Detalhe?codEnderecamento={codEnderecamento.ToString()}";
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);
                enderecamento = JsonConvert.DeserializeObject<Enderecamento>(response);
            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", e.Message);
            }
            return enderecamento;
        }


        /// <summary>
        /// Blocks until the reply arrives. An error reply is shown as an alert, and an empty list
        /// is reported as no shipping address registered. Both cases return a fresh empty list.
        /// </summary>
        public List<Enderecamento> ListaEnderecoExpedicao(int codGalpao, string rua, string fileira, string bloco, string nivel, bool verificarQtd)
        {
            List<Enderecamento> listaEnderecamento = new List<Enderecamento>();

            try
            {
                string url = "Enderecamento/ListaEnderecoExpedicao?codGalpao=" + codGalpao.ToString();

                // Each filter key is sent even when blank. An empty or null rua still adds
                // "&rua=", so the query always carries all four keys in this order.
                if (rua == "")
                    url += "&rua=";
                else
                    url += "&rua=" + rua;

                if (fileira == "")
                    url += "&fileira=";
                else
                    url += "&fileira=" + fileira;

                if (bloco == "")
                    url += "&bloco=";
                else
                    url += "&bloco=" + bloco;

                if (nivel == "")
                    url += "&nivel=";
                else
                    url += "&nivel=" + nivel;

                // bool.ToString gives "True" or "False", for example "&verificarQtd=True".
                url += "&verificarQtd=" + verificarQtd.ToString();

                var response = "";

                // The Task wraps the async request, and task.Wait() holds this method until
                // response has been assigned, which lets a non-async method return the parsed
                // list.
                Task task = new Task(() =>
                {
                    response = Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta).Result;
                });
                task.Start();
                task.Wait();

                // The error reply is read as a JSON string. For example, "\"Erro=>X\"" is found at
                // index 1, deserializes to Erro=>X, and the alert shows X once the marker is
                // removed.
                if (response.IndexOf("Erro=") > 0)
                {
                    string erro = JsonConvert.DeserializeObject<string>(response);
                    Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));

                    return new List<Enderecamento>();
                }

                listaEnderecamento = JsonConvert.DeserializeObject<List<Enderecamento>>(response);

                if (listaEnderecamento.Count == 0)
                {
                    Util.ExibeMensagem("Expedição", "Não existe nenhum endereço de expedição cadastrado!");
                    return new List<Enderecamento>();
                }

                return listaEnderecamento;
            }
            catch
            {
                // Rethrows unchanged, so a failed request or bad JSON reaches the caller, unlike
                // the static lookups in this class.
                throw;
            }
        }

        /// <summary>
        /// Looks up an address by its barcode text. A null codigoBarras fails at ToString inside
        /// the try and is shown like any other error, returning an empty Enderecamento.
        /// </summary>
        public static async Task<Enderecamento> DetalhePorCodigoBarras(string codigoBarras)
        {
            Enderecamento enderecamento = new Enderecamento();

            try
            {
                string url = $"Enderecamento/DetalhePorCodigoBarras?codigoBarras={codigoBarras.ToString()}";
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);
                enderecamento = JsonConvert.DeserializeObject<Enderecamento>(response);
            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", e.Message);
            }
            return enderecamento;
        }

        /// <summary>
        /// Throws the raw reply when it contains "ERRO" in any letter case. Otherwise it returns
        /// the reply with every double quote removed, so "\"X\"" comes back as X. Request failures
        /// are not caught here.
        /// </summary>
        public static async Task<string> ValidarCompatibilidadeCategoriaArmazenamento(int codCategArmazProduto, int codCategArmazEndereco)
        {
            string result = await Util.SendRequest($"Enderecamento/ValidarCompatibilidadeCategoriaArmazenamento?codCategArmazProduto={codCategArmazProduto}&codCategArmazEndereco={codCategArmazEndereco}", App.UrlPrincipal, App.UrlPorta);
            if (result.ToUpper().Contains("ERRO"))
            {
                throw new Exception(result);
            }
            return result.Replace("\"", "");
        }

        /// <summary>
        /// Removes quotes but makes no "ERRO" check, so an error text comes back as an ordinary
        /// result for the caller to inspect.
        /// </summary>
        public static async Task<string> ValidarCompatibilidadeCategArmazPosicaoCompleta(int idEndereco)
        {
            string result = await Util.SendRequest($"Enderecamento/ValidarCompatibilidadeCategArmazPosicaoCompleta?idEndereco={idEndereco}", App.UrlPrincipal, App.UrlPorta);
            return result.Replace("\"", "");
        }

        public static async Task<string> ValidarCategoriasArmazenamentoPreEntrada(int codPreEntrada, int codEnderecoDestino, string identificadorPallet)
        {
            string parametros = $"?codPreEntrada={codPreEntrada}";
            parametros += $"&codEnderecoDestino={codEnderecoDestino}";
            // The pallet identifier is escaped by Util.SendRequest, & and # included.
            parametros += $"&identificadorPallet={identificadorPallet}";

            string result = await Util.SendRequest("Enderecamento/ValidarCategoriasArmazenamentoPreEntrada" + parametros, App.UrlPrincipal, App.UrlPorta);
            if (result.ToUpper().Contains("ERRO"))
            {
                throw new Exception(result);
            }
            return result.Replace("\"", "");
        }

        /// <summary>
        /// Uses the same reply contract as ValidarCompatibilidadeCategoriaArmazenamento: a reply
        /// containing "ERRO" is thrown, anything else is returned unquoted.
        /// </summary>
        public static async Task<string> ValidarUsoEnderecoArmazenamento(int idEnderecamento)
        {
            string parametros = $"?idEnderecamento={idEnderecamento}";

            string result = await Util.SendRequest("Enderecamento/ValidarUsoEnderecoArmazenamento" + parametros, App.UrlPrincipal, App.UrlPorta);
            if (result.ToUpper().Contains("ERRO"))
            {
                throw new Exception(result);
            }
            return result.Replace("\"", "");
        }

        /// <summary>
        /// Reads the reply as a ResponseDTO and throws its Mensagem when OcorreuExcecao is set;
        /// otherwise it returns Mensagem. validade is sent as yyyy-MM-dd, and App.Logado.CodUsuario
        /// is read while the URL is built.
        /// </summary>
        public static async Task<string> ResolverReatribuirSaldoInexistente(int codEnderecamento, int idProduto, int codCliente, string lote, DateTime validade)
        {
            var responseDTO = JsonConvert.DeserializeObject<ResponseDTO>(await Util.SendRequest($"Enderecamento/ResolverReatribuirSaldoInexistente?codEnderecamento={codEnderecamento}&idProduto={idProduto}&codCliente={codCliente}&lote={lote}&validade={validade.ToString("yyyy-MM-dd")}&idUsuario={App.Logado.CodUsuario}", App.UrlPrincipal, App.UrlPorta));
            if (responseDTO.OcorreuExcecao)
            {
                throw new Exception(responseDTO.Mensagem);
            }
            return responseDTO.Mensagem;
        }
    }
}
