/*
 * Converts a pre-entry into a real entry on the server for the logged-in user. The reply is read
 * as a JSON string: an empty string means success, and any other text is thrown as an exception.
 */
using AppWms.Classes.Galrivan;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class EntradaMaterialWs
    {
        public static async Task GerarEntradaReal(int codPreEntrada)
        {
            string parametros = $"?codUsuario={App.Logado.CodUsuario}";
            parametros += $"&codPreEntrada={codPreEntrada}";

            string result = await Util.SendRequest("EntradaMaterial/GerarEntradaReal" + parametros, App.UrlPrincipal, App.UrlPorta);
            result = JsonConvert.DeserializeObject<string>(result);
            if (result.Equals(""))
            {
                return;
            }
            throw new Exception(result);
        }
    }
}
