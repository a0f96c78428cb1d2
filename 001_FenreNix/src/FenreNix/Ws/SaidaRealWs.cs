/*
 * Asks the server about a pre-saída and turns it into a real exit. Both calls read a ResponseDTO
 * envelope. When OcorreuExcecao is set they throw with its Mensagem; otherwise they use Dados.
 */
using FenreNix.Models.DTOsProcedimentos;
using AppWms;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class SaidaRealWs
    {

        public static async Task<bool> VerificarExigenciaConferenciaCega(int idPreSaida)
        {
            string urlMethod = string.Format("Saida/VerificarExigenciaConferenciaCega?idPreSaida={0}", idPreSaida);
            var requestResult = await Util.SendRequest(urlMethod, App.UrlPrincipal, App.UrlPorta);
            var responseDto = JsonConvert.DeserializeObject<ResponseDTO>(requestResult);

            if (responseDto.OcorreuExcecao)
                throw new Exception(responseDto.Mensagem);

            // Convert.ToBoolean turns a null Dados into false and accepts a boolean or
            // "True"/"False" text.
            return Convert.ToBoolean(responseDto.Dados);
        }

        public static async Task<string> EfetivarSaidaReal(int idPreSaida)
        {
            // Sends the logged-in user's code, so App.Logado must be set before calling.
            string urlMethod = string.Format("Saida/GerarSaidaReal?idPreSaida={0}&idUsuario={1}", idPreSaida, App.Logado.CodUsuario);
            var requestResult = await Util.SendRequest(urlMethod, App.UrlPrincipal, App.UrlPorta);
            var responseDto = JsonConvert.DeserializeObject<ResponseDTO>(requestResult);

            if (responseDto.OcorreuExcecao)
                throw new Exception(responseDto.Mensagem);

            // Joins the server message and Dados with a space. A null Dados becomes an empty
            // string, leaving a trailing space.
            string message = responseDto.Mensagem + " " + Convert.ToString(responseDto.Dados);

            return message;
        }
    }
}
