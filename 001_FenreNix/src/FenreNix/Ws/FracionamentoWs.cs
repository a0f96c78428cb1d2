/*
 * Client for the splitting workflow on the Fracionamento routes. It lists pending splits and the
 * pending movement and storage items of one split, posts chosen items to a destination address,
 * and finalizes movement or release. Lists are read with Util.SendRequest, saves are posted as
 * JSON bodies with Util.PostRequest, and no method catches exceptions. An empty reply passes
 * through as an empty result, and a reply containing "ERRO" in any case becomes an exception. List
 * replies that start with "[" are exempt from that test. Any other reply is parsed.
 */
using FenreNix.Classes.Galrivan;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class FracionamentoWs
    {
        /// <summary>
        /// An empty response gives an empty list. Text that is not a JSON array and contains "ERRO"
        /// in any letter case is raised as the error message; anything else is parsed as JSON.
        /// </summary>
        public static async Task<List<Fracionamento>> ListarPendentes()
        {
            string json = await Util.SendRequest($"Fracionamento/ListarPendentes?codigo=0", App.UrlPrincipal, App.UrlPorta);
            List<Fracionamento> lst = new List<Fracionamento>();

            if (!json.Equals(""))
            {
                // A JSON array is a valid list, so only a response that is not an array is
                // checked for "erro".
                if (!json.TrimStart().StartsWith("[") && json.ToUpper().Contains("ERRO"))
                {
                    throw new Exception(json);
                }
                lst = JsonConvert.DeserializeObject<List<Fracionamento>>(json);
            }
            return lst;
        }

        /// <summary>
        /// Applies the same reply rules as ListarPendentes to the movement items of split codigo.
        /// An empty reply gives an empty list, and request failures reach the caller.
        /// </summary>
        public static async Task<List<FracionamentoProdutoMovimentacao>> ListarPendenciasMovimentacao(int codigo)
        {
            string json = await Util.SendRequest($"Fracionamento/ListarPendenciasMovimentacao?codFracionamento={codigo}", App.UrlPrincipal, App.UrlPorta);
            List<FracionamentoProdutoMovimentacao> lst = new List<FracionamentoProdutoMovimentacao>();

            if (!json.Equals(""))
            {
                // After TrimStart, " [{...}]" skips the test and is parsed, while "Erro: X" is
                // thrown as-is.
                if (!json.TrimStart().StartsWith("[") && json.ToUpper().Contains("ERRO"))
                {
                    throw new Exception(json);
                }
                lst = JsonConvert.DeserializeObject<List<FracionamentoProdutoMovimentacao>>(json);
            }
            return lst;
        }

        /// <summary>
        /// Storage counterpart of ListarPendenciasMovimentacao, with identical reply handling and
        /// the same codFracionamento query key.
        /// </summary>
        public static async Task<List<FracionamentoProdutoArmazenamento>> ListarPendenciasArmazenamento(int codigo)
        {
            string json = await Util.SendRequest($"Fracionamento/ListarPendenciasArmazenamento?codFracionamento={codigo}", App.UrlPrincipal, App.UrlPorta);
            List<FracionamentoProdutoArmazenamento> lst = new List<FracionamentoProdutoArmazenamento>();

            if (!json.Equals(""))
            {
                if (!json.TrimStart().StartsWith("[") && json.ToUpper().Contains("ERRO"))
                {
                    throw new Exception(json);
                }
                lst = JsonConvert.DeserializeObject<List<FracionamentoProdutoArmazenamento>>(json);
            }
            return lst;
        }

        /// <summary>
        /// Serializes listaAvancar as the request body and puts the split code, destination address
        /// and user code in the query. fracionamento must be non-null because its Codigo is read
        /// first. An empty reply is returned as "".
        /// </summary>
        public static async Task<string> SalvarMovimentacoes(Fracionamento fracionamento, int codEnderecoDestino, List<FracionamentoProdutoMovimentacao> listaAvancar)
        {
            string json = JsonConvert.SerializeObject(listaAvancar);
            string retorno = await Util.PostRequest(
                $"Fracionamento/SalvarMovimentacoes?codFracionamento={fracionamento.Codigo}" +
                $"&codEnderecoDestino={codEnderecoDestino}" +
                $"&codUsuario={App.Logado.CodUsuario}",
                json);
            if (!retorno.Equals(""))
            {
                // Tests the raw reply before parsing, with no array exemption, so an error sent as
                // a quoted JSON string is still caught. A normal "\"X\"" is returned as X.
                if (retorno.ToUpper().Contains("ERRO"))
                {
                    throw new Exception(retorno);
                }
                retorno = JsonConvert.DeserializeObject<string>(retorno);
            }
            return retorno;
        }

        /// <summary>
        /// Follows the same flow as SalvarMovimentacoes but posts storage items to the
        /// SalvarArmazenamentos route. Reply checks and return values are identical.
        /// </summary>
        public static async Task<string> SalvarArmazenamentos(Fracionamento fracionamento, int codEnderecoDestino, List<FracionamentoProdutoArmazenamento> listaAvancar)
        {
            string json = JsonConvert.SerializeObject(listaAvancar);
            string retorno = await Util.PostRequest(
                $"Fracionamento/SalvarArmazenamentos?codFracionamento={fracionamento.Codigo}" +
                $"&codEnderecoDestino={codEnderecoDestino}" +
                $"&codUsuario={App.Logado.CodUsuario}",
                json);
            if (!retorno.Equals(""))
            {
                if (retorno.ToUpper().Contains("ERRO"))
                {
                    throw new Exception(retorno);
                }
                retorno = JsonConvert.DeserializeObject<string>(retorno);
            }
            return retorno;
        }

        /// <summary>
        /// Sent as a GET with the split and user codes. The reply is handled like the save
        /// methods', so the caller gets the server's unquoted message, or "" when the body was
        /// empty.
        /// </summary>
        public static async Task<string> FinalizarMovimentacao(int codigo)
        {
            string retorno = await Util.SendRequest(
                $"Fracionamento/FinalizarMovimentacao?codFracionamento={codigo}" +
                $"&codUsuario={App.Logado.CodUsuario}",
                App.UrlPrincipal, App.UrlPorta);
            if (!retorno.Equals(""))
            {
                if (retorno.ToUpper().Contains("ERRO"))
                {
                    throw new Exception(retorno);
                }
                retorno = JsonConvert.DeserializeObject<string>(retorno);
            }
            return retorno;
        }

        /// <summary>
        /// Uses the same request shape and reply handling as FinalizarMovimentacao, on the
        /// FinalizarLiberacao route.
        /// </summary>
        public static async Task<string> FinalizarLiberacao(int codigo)
        {
            string retorno = await Util.SendRequest(
                $"Fracionamento/FinalizarLiberacao?codFracionamento={codigo}" +
                $"&codUsuario={App.Logado.CodUsuario}",
                App.UrlPrincipal, App.UrlPorta);
            if (!retorno.Equals(""))
            {
                if (retorno.ToUpper().Contains("ERRO"))
                {
                    throw new Exception(retorno);
                }
                retorno = JsonConvert.DeserializeObject<string>(retorno);
            }
            return retorno;
        }

    }
}
