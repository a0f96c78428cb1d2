/*
 * Client for the EmbarqueGalrivan endpoints. These cover details and pending lists, saving an
 * embarque, adding and removing volumes by barcode, listing volumes not yet added, finishing with
 * carrier, driver and vehicle, deleting, and carrier, driver and vehicle lookups. Each call goes
 * through Util.SendRequest with App.UrlPrincipal and App.UrlPorta and deserializes the JSON reply.
 * Gravar, InsereVolumeEmbarque and Finalizar add the logged-in user's code from App.Logado. Errors
 * are shown with Util.ExibeMensagem and replaced by a default: a new object or empty list for
 * Detalhe and ListaPendente, 0, false, null for the lookup lists, or the exception text for the
 * string calls.
 */
using FenreNix.Classes;
using AppWms.Classes.Galrivan;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class EmbarqueWs
    {
        #region "ConsultaEmbarque"
        /// <summary>
        /// On failure a default EmbarqueGalrivan is returned and a message is shown.
        /// </summary>
        public static async Task<EmbarqueGalrivan> Detalhe(int codEmbarque)
        {
            // A JSON null reply still yields null.
            EmbarqueGalrivan embarque = new EmbarqueGalrivan();

            try
            {
                embarque = JsonConvert.DeserializeObject<EmbarqueGalrivan>(await Util.SendRequest("EmbarqueGalrivan/Detalhe?codEmbarque=" + codEmbarque.ToString(), App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return embarque;
        }

        public static async Task<List<EmbarqueGalrivan>> ListaPendente()
        {
            // An empty list on failure; a JSON null reply gives null instead.
            List<EmbarqueGalrivan> listaEmbarque = new List<EmbarqueGalrivan>();

            try
            {
                listaEmbarque = JsonConvert.DeserializeObject<List<EmbarqueGalrivan>>(await Util.SendRequest("EmbarqueGalrivan/ListaPendente", App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return listaEmbarque;
        }

        public static async Task<int> Gravar(EmbarqueGalrivan embarque)
        {
            try
            {
                // Only the three ids of embarque and the user code are sent, not the whole object;
                // any error returns 0, which callers can test for.
                return JsonConvert.DeserializeObject<int>(await Util.SendRequest("EmbarqueGalrivan/Gravar?IdEmbarque=" + embarque.IdEmbarque.ToString() + "&IdCliente=" + embarque.IdCliente.ToString() + "&IdExpedicao=" + embarque.IdExpedicao.ToString() + "&idUsuario=" + App.Logado.CodUsuario.ToString(), App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// The volume is identified by the embarque, client and expedicao codes together with its
        /// barcode and the current user.
        /// </summary>
        public static async Task<string> InsereVolumeEmbarque(int codEmbarque, int codCliente, int codExpedicao, int codBarrasVolume)
        {
            try
            {
                // The reply is deserialized as a JSON string, so the server must send a quoted
                // string; a bare word would throw and be shown as an error.
                return JsonConvert.DeserializeObject<string>(await Util.SendRequest("EmbarqueGalrivan/InsereVolumeEmbarque?codEmbarque=" + codEmbarque.ToString() + "&codCliente="+codCliente.ToString()+"&codExpedicao="+codExpedicao.ToString()+"&codBarrasVolume=" + codBarrasVolume.ToString()+ "&codUsuario=" + App.Logado.CodUsuario.ToString(), App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                // Errors come back as ordinary text, so a caller receiving a string cannot tell an
                // error from a server reply by type; the message has also already been shown here.
                return ex.Message;
            }
        }

        public static async Task<bool> RemoveVolumeEmbarque(int codEmbarque, int codBarrasVolume)
        {
            try
            {
                // The volume barcode travels as the decimal form of its int value.
                return JsonConvert.DeserializeObject<bool>(await Util.SendRequest("EmbarqueGalrivan/RemoveVolumeEmbarque?codEmbarque=" + codEmbarque.ToString() + "&codBarrasVolume=" + codBarrasVolume.ToString(), App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        public static async Task<string> RetornaVolumeNaoAdicionados(int codExpedicao)
        {
            try
            {
                // Same string contract as InsereVolumeEmbarque: a JSON string on success, the
                // exception message on failure.
                return JsonConvert.DeserializeObject<string>(await Util.SendRequest("EmbarqueGalrivan/RetornaVolumeNaoAdicionados?codExpedicao=" + codExpedicao.ToString(), App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return ex.Message;
            }
        }

        public static async Task<bool> Finalizar(int codEmbarque, int idTransportadora, string nomeTransportadora, string nomeMotorista, string placaVeiculo)
        {
            try
            {
                // Carrier name, driver name and plate are escaped by Util.SendRequest, '&' and
                // spaces included.
                return JsonConvert.DeserializeObject<bool>(await Util.SendRequest("EmbarqueGalrivan/Finalizar?codEmbarque=" + codEmbarque.ToString() + "&idTransportadora="+idTransportadora.ToString()+"&nomeTransportadora=" + nomeTransportadora + "&nomeMotorista="+nomeMotorista+"&placaVeiculo="+placaVeiculo + "&idUsuario=" + App.Logado.CodUsuario.ToString(), App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                // false reaches the caller without saying whether the server refused or the
                // request failed; the message box is the only sign of an error.
                return false;
            }
        }

        public static async Task<bool> Excluir(int codEmbarque)
        {
            try
            {
                // Sends only codEmbarque; false covers both a false answer and any error.
                return JsonConvert.DeserializeObject<bool>(await Util.SendRequest("EmbarqueGalrivan/Excluir?codEmbarque=" + codEmbarque.ToString(), App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        public static async Task<List<Item>> ListaTransportadora()
        {
            try
            {
                // Returns null on failure, so callers must null-check before iterating.
                return JsonConvert.DeserializeObject<List<Item>>(await Util.SendRequest("EmbarqueGalrivan/ListaTransportadora", App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return null;
            }
        }

        public static async Task<List<Item>> ListaMotorista(int idTransportadora)
        {
            try
            {
                // Filtered by idTransportadora, and null on failure like the carrier list.
                return JsonConvert.DeserializeObject<List<Item>>(await Util.SendRequest("EmbarqueGalrivan/ListaMotorista?idTransportadora="+ idTransportadora.ToString(), App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return null;
            }
        }

        public static async Task<List<Item>> ListaVeiculo(int idTransportadora)
        {
            try
            {
                // Same shape as ListaMotorista, keyed by the same carrier id.
                return JsonConvert.DeserializeObject<List<Item>>(await Util.SendRequest("EmbarqueGalrivan/ListaVeiculo?idTransportadora=" + idTransportadora.ToString(), App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return null;
            }
        }
        #endregion
    }
}
