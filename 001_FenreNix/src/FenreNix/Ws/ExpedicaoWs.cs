/*
 * Client calls for shipments and their volumes. Each method builds a query on an ExpedicaoGalrivan
 * route, sends it through Util.SendRequest and parses the JSON reply. Every method catches its own
 * exceptions, shows them under "Erro" and returns a fallback: an empty list or object, 0, false,
 * null, or the exception message for the two insert methods. Gravar and both insert methods read
 * App.Logado.CodUsuario while building their URL; Excluir and RemoveVolumeExpedicao send no user
 * code.
 */
using AppWms.Classes.Galrivan;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class ExpedicaoWs
    {
        /// <summary>
        /// Fetches pending shipments. On failure the error is shown and the empty list created
        /// first is returned.
        /// </summary>
        public static async Task<List<ExpedicaoGalrivan>> ListaPendente()
        {
            List<ExpedicaoGalrivan> listaExpedicao = new List<ExpedicaoGalrivan>();
            try
            {
                string url = "ExpedicaoGalrivan/ListaPendente";
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);
                listaExpedicao = JsonConvert.DeserializeObject<List<ExpedicaoGalrivan>>(response);
            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", e.Message);
            }
            return listaExpedicao;
        }

        /// <summary>
        /// A failed call yields a new ExpedicaoGalrivan with default fields rather than null.
        /// </summary>
        public static async Task<ExpedicaoGalrivan> Detalhe(int codExpedicao)
        {
            ExpedicaoGalrivan expedicao = new ExpedicaoGalrivan();
            try
            {
                string url = $"ExpedicaoGalrivan/Detalhe?codExpedicao={codExpedicao.ToString()}";
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);
                expedicao = JsonConvert.DeserializeObject<ExpedicaoGalrivan>(response);
            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", e.Message);
            }
            return expedicao;
        }

        /// <summary>
        /// Sends the header fields of expedicao, with DataPrevisaoEmbarque formatted as yyyy-MM-dd,
        /// and returns the integer the server replies with. It returns 0 when the call or parsing
        /// fails.
        /// </summary>
        public static async Task<int> Gravar(ExpedicaoGalrivan expedicao)
        {
            int resultado = 0;

            try
            {
                string url = $"ExpedicaoGalrivan/Gravar?IdExpedicao={expedicao.IdExpedicao.ToString()}&IdCliente={expedicao.IdCliente.ToString()}&DataPrevisaoEmbarque={expedicao.DataPrevisaoEmbarque.ToString("yyyy-MM-dd")}&idUsuario={App.Logado.CodUsuario.ToString()}";
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);
                resultado = JsonConvert.DeserializeObject<int>(response);
            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", e.Message);
            }
            return resultado;
        }

        /// <summary>
        /// Returns true only when the reply parses as JSON true; an error leaves it false.
        /// </summary>
        public static async Task<bool> Excluir(int codExpedicao)
        {
            bool excluiu = false;

            try
            {
                string url = $"ExpedicaoGalrivan/Excluir?codExpedicao={codExpedicao.ToString()}";
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);
                excluiu = JsonConvert.DeserializeObject<bool>(response);
            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", e.Message);
            }
            return excluiu;
        }

        /// <summary>
        /// Returns the server's string reply. On failure it shows the exception and also returns
        /// its Message, so callers receive error text in the same form as a server reply.
        /// </summary>
        public static async Task<string> InsereVolumeExpedicao(int codExpedicao, int codCliente, int codBarrasVolume)
        {
            try
            {
                string url = $"ExpedicaoGalrivan/InsereVolumeExpedicao?codExpedicao={codExpedicao.ToString()}&codCliente={codCliente.ToString()}&codBarrasVolume={codBarrasVolume.ToString()}&codUsuario={App.Logado.CodUsuario.ToString()}";
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);
                return JsonConvert.DeserializeObject<string>(response);
            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", e.Message);
                return e.Message;
            }
        }

        /// <summary>
        /// Handles the reply exactly as InsereVolumeExpedicao does, but the request is identified
        /// by codPreSaida instead of client and volume barcode.
        /// </summary>
        public static async Task<string> InsereVolumeExpedicaoViaPreSaida(int codExpedicao, int codPreSaida)
        {
            try
            {
                string url = $"ExpedicaoGalrivan/InsereVolumeExpedicaoViaPreSaida?codExpedicao={codExpedicao.ToString()}&codPreSaida={codPreSaida.ToString()}&codUsuario={App.Logado.CodUsuario.ToString()}";
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);
                return JsonConvert.DeserializeObject<string>(response);
            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", e.Message);
                return e.Message;
            }
        }

        /// <summary>
        /// Sends no user code, unlike the insert methods. It returns false on failure or when the
        /// reply parses to false.
        /// </summary>
        public static async Task<bool> RemoveVolumeExpedicao(int codExpedicao, int codCliente, int codBarrasVolume)
        {
            bool sucesso = false;

            try
            {
                string url = $"ExpedicaoGalrivan/RemoveVolumeExpedicao?codExpedicao={codExpedicao.ToString()}&codCliente={codCliente.ToString()}&codBarrasVolume={codBarrasVolume.ToString()}";
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);
                sucesso = JsonConvert.DeserializeObject<bool>(response);
            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", e.Message);
            }
            return sucesso;
        }

        /// <summary>
        /// Returns null, not an empty object, when the request or parsing fails, so callers must
        /// check for null before using the volume.
        /// </summary>
        public static async Task<ExpedicaoVolume> DetalheVolume(int codigoBarrasVolume)
        {
            try
            {
                string url = $"ExpedicaoGalrivan/DetalheVolume?codigoBarrasVolume={codigoBarrasVolume.ToString()}";
                string response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);
                return JsonConvert.DeserializeObject<ExpedicaoVolume>(response);
            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", e.Message);
                return null;
            }
        }
    }
}
