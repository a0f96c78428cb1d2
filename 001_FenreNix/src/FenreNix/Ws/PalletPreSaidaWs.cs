/*
 * Client calls for pallet checks during pre-exit separation and blind conference, all static and
 * sent through Util.SendRequest. Nothing here catches exceptions, so transport and parse errors
 * reach the caller. The string and bool methods also turn any reply containing ERRO, in any letter
 * case, into a thrown Exception that carries the raw reply. The last two methods read a
 * ResponseDTO envelope instead, and only ListaProdutosPalletConferencia checks its Sucesso flag.
 */
using FenreNix.Models.DTOsProcedimentos;
using AppWms.Classes.Galrivan;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class PalletPreSaidaWs
    {
        /// <summary>
        /// Returns false for an empty reply; true needs a non-empty reply that parses as a JSON
        /// true.
        /// </summary>
        public static async Task<bool> FinalizacaoPalletHabilitada(int codPreSaida)
        {
            string resposta = await Util.SendRequest($"PalletPreSaida/FinalizacaoPalletHabilitada?codPreSaida={codPreSaida}", App.UrlPrincipal, App.UrlPorta);
            bool retorno = false;

            if (!resposta.Equals(""))
            {
                // This is a case-insensitive substring test on the raw reply, so "erro", "Erro"
                // and "ERRO" all throw. It runs before parsing, so the exception message is the
                // unparsed text, quotes included.
                if (resposta.ToUpper().Contains("ERRO"))
                {
                    throw new Exception(resposta);
                }
                retorno = JsonConvert.DeserializeObject<bool>(resposta);
            }

            return retorno;
        }

        /// <summary>
        /// bool.ToString writes recontagem as True or False in the query.
        /// </summary>
        public static async Task<string> PermitirUtilizarPalletConferenciaCega(string identificadorPallet, int codPreSaida, bool recontagem)
        {
            string resposta = await Util.SendRequest($"PalletPreSaida/PermitirUtilizarPalletConferenciaCega?identificador={identificadorPallet}&codPreSaida={codPreSaida}&recontagem={recontagem}", App.UrlPrincipal, App.UrlPorta);
            string retorno = "";

            if (!resposta.Equals(""))
            {
                if (resposta.ToUpper().Contains("ERRO"))
                {
                    throw new Exception(resposta);
                }
                retorno = JsonConvert.DeserializeObject<string>(resposta);
            }

            return retorno;
        }

        /// <summary>
        /// Checks whether a pallet may be used in separation for one pre-exit, with the same ERRO
        /// and empty-reply rules as the other string calls.
        /// </summary>
        public static async Task<string> PermitirUtilizarPalletSeparacao(string identificadorPallet, int codPresaida)
        {
            string resposta = await Util.SendRequest($"PalletPreSaida/PermitirUtilizarPalletSeparacao?identificador={identificadorPallet}&codPresaida={codPresaida}", App.UrlPrincipal, App.UrlPorta);
            string retorno = "";

            if (!resposta.Equals(""))
            {
                if (resposta.ToUpper().Contains("ERRO"))
                {
                    throw new Exception(resposta);
                }
                retorno = JsonConvert.DeserializeObject<string>(resposta);
            }

            return retorno;
        }

        public static async Task<string> FinalizarPalletSeparacao(string identificadorPallet)
        {
            // The user id comes from App.Logado, so a logged-in user is needed.
            string resposta = await Util.SendRequest($"PalletPreSaida/FinalizarPalletSeparacao?identificadorPallet={identificadorPallet}&idUsuario={App.Logado.CodUsuario}", App.UrlPrincipal, App.UrlPorta);
            string retorno = "";

            if (!resposta.Equals(""))
            {
                if (resposta.ToUpper().Contains("ERRO"))
                {
                    throw new Exception(resposta);
                }
                retorno = JsonConvert.DeserializeObject<string>(resposta);
            }

            return retorno;
        }

        public static async Task<string> FinalizarPalletConferencia(string identificadorPallet, bool recontagem)
        {
            // Sends the logged-in user and the recount flag with the pallet id.
            string resposta = await Util.SendRequest($"PalletPreSaida/FinalizarPalletConferencia?identificadorPallet={identificadorPallet}&idUsuario={App.Logado.CodUsuario}&recontagem={recontagem}", App.UrlPrincipal, App.UrlPorta);
            string retorno = "";

            if (!resposta.Equals(""))
            {
                if (resposta.ToUpper().Contains("ERRO"))
                {
                    throw new Exception(resposta);
                }
                retorno = JsonConvert.DeserializeObject<string>(resposta);
            }

            return retorno;
        }

        public static async Task<ResponseDTO> ExcluirContagemProdutoDivergente(string identificadorPallet)
        {
            string resposta = await Util.SendRequest($"PalletPreSaida/ExcluirContagemProdutoDivergente?identificadorPallet={identificadorPallet}", App.UrlPrincipal, App.UrlPorta);
            // Returns the envelope as parsed, without checking Sucesso or an empty reply; the
            // caller reads Sucesso and Mensagem.
            return JsonConvert.DeserializeObject<ResponseDTO>(resposta);
        }

        public static async Task<List<PreSaidaProdutoGalrivan>> ListaProdutosPalletConferencia(string identificadorPallet)
        {
            string resposta = await Util.SendRequest($"PalletPreSaida/ListaProdutosPalletConferencia?identificadorPallet={identificadorPallet}", App.UrlPrincipal, App.UrlPorta);

            ResponseDTO retorno = JsonConvert.DeserializeObject<ResponseDTO>(resposta);
            // When Sucesso is false, the message is shown here and an empty list is returned, so
            // the caller does not need to show it again.
            if (!retorno.Sucesso)
            {
                Util.ExibeMensagem("Erro", retorno.Mensagem);
                return new List<PreSaidaProdutoGalrivan>();
            }

            // Dados is turned back into text with ToString and parsed a second time as the product
            // list.
            return JsonConvert.DeserializeObject<List<PreSaidaProdutoGalrivan>>(retorno.Dados.ToString());
        }
    }
}
