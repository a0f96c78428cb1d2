/*
 * Calls carrier (transportadora) endpoints with a new HttpClient instead of Util.SendRequest. Each
 * builds an absolute URL from App.UrlPrincipal. Any exception is swallowed and turned into a
 * default, an empty list or "", so callers see no errors.
 */
using FenreNix.Classes;
using AppWms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class TransportadoraWs
    {
        /// <summary>
        /// An instance method, unlike the static RetornaTipoOperacaoTransportadora, so it needs a
        /// TransportadoraWs object.
        /// </summary>
        public async Task<List<Motorista>> ObtemListaMotoristaPorTransportadoraRomaneioAsync(int idRomaneio)
        {
            try
            {
                var client = new HttpClient();
                string urlCompleta = $"http://{App.UrlPrincipal.Replace("http://", "")}/Transportadora/ObtemListaMotoristaPorTransportadoraRomaneio?idRomaneio={idRomaneio}";
                // The HTTP status code is not checked. An error body goes to deserialization, and
                // if that throws, an empty list is returned.
                var response = await client.GetAsync(Uri.EscapeUriString(urlCompleta));
                var result = await response.Content.ReadAsStringAsync();

                List<Motorista> listaBean = JsonConvert.DeserializeObject<List<Motorista>>(result);
                return listaBean;
            }
            catch (Exception)
            {
                return new List<Motorista>();
            }
        }


        public static async Task<string> RetornaTipoOperacaoTransportadora(int idTransportadora, int idDerrubada)
        {
            try
            {
                var client = new HttpClient();
                string urlCompleta = $"http://{App.UrlPrincipal.Replace("http://", "")}/Transportadora/RetornaTipoOperacaoTransportadora?idTransportadora={idTransportadora}&idDerrubada={idDerrubada}";
                var response = await client.GetAsync(Uri.EscapeUriString(urlCompleta));
                var result = await response.Content.ReadAsStringAsync();

                // The server is expected to return a JSON string literal. Deserializing removes
                // its quotes.
                string tipo = JsonConvert.DeserializeObject<string>(result);
                return tipo;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
