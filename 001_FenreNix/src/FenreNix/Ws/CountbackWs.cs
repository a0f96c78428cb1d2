/*
 * Client for the countback calls: each method builds a Countback/ query, sends it through
 * Util.SendRequest with App.UrlPrincipal and App.UrlPorta, and deserializes the JSON answer. Gerar
 * and BuscaCountbackPendente read the user id from App.Logado at call time, so a user must be
 * logged in first; without one, the read throws inside the try. Every method catches its errors,
 * shows them with Util.ExibeMensagem and returns a default: false for the boolean calls, and a new
 * Countback or an empty list for the reads.
 */
using FenreNix.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class CountbackWs
    {
        public static async System.Threading.Tasks.Task<bool> Gerar(int idCliente, int idProduto, string origem, int idEndereco)
        {
            // Stays false unless the server's JSON answer is true, so a failure looks the same as
            // a refusal.
            var retorno = false;
            try
            {
                var parametros = $"idUsuario=" + App.Logado.CodUsuario;
                parametros += $"&idCliente=" + idCliente;
                parametros += $"&idProduto=" + idProduto;
                // Origem is escaped by Util.SendRequest, '&' and spaces included.
                parametros += "&origem=" + origem;
                parametros += $"&idEndereco=" + idEndereco;

                // The reply must be a bare JSON true or false; anything else throws in
                // DeserializeObject and is reported as false with a message.
                retorno = JsonConvert.DeserializeObject<bool>(await Util.SendRequest("Countback/Gerar?" + parametros, App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return retorno;
        }

        public static async System.Threading.Tasks.Task<Countback> BuscaCountbackPendente()
        {
            // A failed lookup returns this blank Countback, while a JSON null reply yields null.
            var retorno = new Countback();
            try
            {
                retorno = JsonConvert.DeserializeObject<Countback>(await Util.SendRequest($"Countback/BuscaCountbackPendente?idUsuario={App.Logado.CodUsuario}", App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return retorno;
        }

        public static async System.Threading.Tasks.Task<List<CountbackContagem>> BuscaCountbackContagens(int idCountback)
        {
            var retorno = new List<CountbackContagem>();
            try
            {
                retorno = JsonConvert.DeserializeObject<List<CountbackContagem>>(await Util.SendRequest($"Countback/BuscaCountbackContagens?idCountback={idCountback}", App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return retorno;
        }

        /// <summary>
        /// Only four fields of contagem are sent as query values, not the object as JSON;
        /// CodigoCountback ties the count to its countback.
        /// </summary>
        public static async Task<bool> AdicionarContagem(CountbackContagem contagem)
        {
            var retorno = false;
            try
            {
                var parametros = $"idCountback=" + contagem.CodigoCountback;
                // InvariantCulture fixes the decimal point, so a quantity of two and a half on a
                // device with a comma-decimal culture is sent as 2.5, not 2,5.
                parametros += $"&qtdContado=" + contagem.QtdContado.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Lote and DataValidade use their default string forms and are appended without
                // further formatting.
                parametros += "&lote=" + contagem.Lote;
                parametros += "&dataValidade=" + contagem.DataValidade;

                retorno = JsonConvert.DeserializeObject<bool>(await Util.SendRequest("Countback/AdicionarContagem?" + parametros, App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return retorno;
        }

        public static async Task<bool> ExcluirContagem(int idCountbackContagem)
        {
            var retorno = false;
            try
            {
                retorno = JsonConvert.DeserializeObject<bool>(await Util.SendRequest($"Countback/ExcluirContagem?idCountbackContagem={idCountbackContagem}", App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return retorno;
        }

        public static async Task<bool> ValidarContagem(int idCountbackContagem)
        {
            var retorno = false;
            try
            {
                // The contagem id is sent under the query key idCountback.
                var parametros = $"idCountback=" + idCountbackContagem;
                retorno = JsonConvert.DeserializeObject<bool>(await Util.SendRequest("Countback/ValidarContagem?" + parametros, App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return retorno;
        }

        public static async Task<bool> Finalizar(int idCountback, bool divergencia)
        {
            var retorno = false;
            try
            {
                // A bool interpolates as True or False, for example divergencia=True.
                retorno = JsonConvert.DeserializeObject<bool>(await Util.SendRequest($"Countback/Finalizar?idCountback={idCountback}&divergencia={divergencia}", App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return retorno;
        }

    }
}
