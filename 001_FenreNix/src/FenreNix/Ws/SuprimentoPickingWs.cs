/*
 * Wraps the server calls for picking replenishment (suprimento) tasks. The methods follow two
 * styles. Lista, Iniciar, DefinirRealizado and GeraRessuprimentoPickingAutomatico catch every
 * exception, show it and return a default. The later methods read a ResponseDTO envelope and throw
 * its Mensagem when OcorreuExcecao is set, leaving handling to the caller. Detalhe and
 * OrigemContemSaldoDisponivel have neither: they deserialize a bare reply and let failures
 * propagate. The user id comes from App.Logado.CodUsuario or from Util.GetUserId(), depending on
 * the method.
 */
using FenreNix.Models;
using FenreNix.Models.DTOsProcedimentos;
using AppWms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class SuprimentoPickingWs
    {
        public static async Task<List<SuprimentoPicking>> Lista()
        {
            List<SuprimentoPicking> listaProduto = new List<SuprimentoPicking>();
            try
            {
                string uri = $"SuprimentoPicking/ListaPendente?idUsuario={App.Logado.CodUsuario.ToString()}";
                var response = await Util.SendRequest(uri, App.UrlPrincipal, App.UrlPorta);
                // If deserialization throws, the initial empty list is kept. An empty or "null"
                // body deserializes to null, and that null is returned as is.
                listaProduto = JsonConvert.DeserializeObject<List<SuprimentoPicking>>(response);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return listaProduto;
        }

        public static async Task<bool> Iniciar(int idSuprimento)
        {
            bool retorno = false;
            try
            {
                string uri = $"SuprimentoPicking/Iniciar?idUsuario={App.Logado.CodUsuario.ToString()}&idSuprimento={idSuprimento.ToString()}";
                var response = await Util.SendRequest(uri, App.UrlPrincipal, App.UrlPorta);
                // Returns false both when the server answers false and when any error occurs, so
                // callers cannot tell these apart.
                retorno = JsonConvert.DeserializeObject<bool>(response);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return retorno;
        }

        public static async Task<bool> DefinirRealizado(int idSuprimento, string tipoRessuprimento = "", double quantidadeTotal = 0)
        {
            bool retorno = false;
            try
            {
                // quantidadeTotal uses the invariant culture so the decimal separator is always a
                // dot. For example, 2.5 is sent as "2.5" even on a pt-BR device that would write
                // "2,5". The defaults "" and 0 are sent when omitted.
                string uri = $"SuprimentoPicking/DefinirRealizado?idUsuario={App.Logado.CodUsuario.ToString()}&idSuprimento={idSuprimento.ToString()}&tipoRessuprimento={tipoRessuprimento}&quantidadeTotal={quantidadeTotal.ToString(CultureInfo.InvariantCulture)}";
                var response = await Util.SendRequest(uri, App.UrlPrincipal, App.UrlPorta);
                retorno = JsonConvert.DeserializeObject<bool>(response);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return retorno;
        }

        public static async Task<ResponseDTO> GeraRessuprimentoPickingAutomatico(int codCliente, int codProduto, int codGalpaoItemPicking, string loteFiltro, DateTime dataValidadeFiltro, double quantidadeNecessaria)
        {
            // On any failure a freshly constructed ResponseDTO is returned after the message is
            // shown, so callers must inspect its fields instead of expecting an exception.
            ResponseDTO retorno = new ResponseDTO();
            try
            {
                // The date is sent as yyyy-MM-dd and the quantity in invariant culture. For
                // example, 12.5 becomes "12.5". quantidadeNecessaria goes out under the parameter
                // name quantidade.
                string uri = $"SuprimentoPicking/GeraRessuprimentoPickingAutomatico?codCliente={codCliente.ToString()}&codProduto={codProduto.ToString()}&codGalpaoItemPicking={codGalpaoItemPicking.ToString()}&loteFiltro={loteFiltro}&dataValidadeFiltro={dataValidadeFiltro.ToString("yyyy-MM-dd")}&quantidade={quantidadeNecessaria.ToString(CultureInfo.InvariantCulture)}&idUsuario={App.Logado.CodUsuario.ToString()}";
                var response = await Util.SendRequest(uri, App.UrlPrincipal, App.UrlPorta);
                retorno = JsonConvert.DeserializeObject<ResponseDTO>(response);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return retorno;
        }

        public static async Task<SuprimentoPicking> Detalhe(int idSuprimento)
        {
            // No catch and no envelope: the reply is deserialized straight into SuprimentoPicking,
            // and failures reach the caller.
            var response = await Util.SendRequest($"SuprimentoPicking/Detalhe?idSuprimento={idSuprimento}", App.UrlPrincipal, App.UrlPorta);
            return JsonConvert.DeserializeObject<SuprimentoPicking>(response);
        }

        public static async Task RegistrarBipagemOrigemColeta(int idSuprimento)
        {
            string urlMethod = $"SuprimentoPicking/RegistrarBipagemOrigemColeta?idSuprimento={idSuprimento}&idUsuario={Util.GetUserId()}";
            var requestResult = await Util.SendRequest(urlMethod, App.UrlPrincipal, App.UrlPorta);
            var responseDto = JsonConvert.DeserializeObject<ResponseDTO>(requestResult);

            if (responseDto.OcorreuExcecao)
                throw new Exception(responseDto.Mensagem);
        }

        public static async Task RegistrarBipagemProduto(int idSuprimento, double qtdExecutada)
        {
            // qtdExecutada is formatted in the current culture and then any comma is swapped for a
            // dot. So 1,5 under pt-BR is sent as "1.5", which matches the invariant form used by
            // DefinirRealizado.
            string urlMethod = $"SuprimentoPicking/RegistrarBipagemProduto?" +
                $"idSuprimento={idSuprimento}&" +
                $"qtdExecutada={qtdExecutada.ToString().Replace(",", ".")}&" +
                $"idUsuario={Util.GetUserId()}";
            var requestResult = await Util.SendRequest(urlMethod, App.UrlPrincipal, App.UrlPorta);
            var responseDto = JsonConvert.DeserializeObject<ResponseDTO>(requestResult);

            if (responseDto.OcorreuExcecao)
                throw new Exception(responseDto.Mensagem);
        }

        public static async Task RegistrarBipagemDestino(int idSuprimento, string tipoRessuprimento)
        {
            // tipoRessuprimento is inserted into the query text exactly as given.
            string urlMethod = $"SuprimentoPicking/RegistrarBipagemDestino?" +
                $"idSuprimento={idSuprimento}&" +
                $"tipoRessuprimento={tipoRessuprimento}&" +
                $"idUsuario={Util.GetUserId()}";
            var requestResult = await Util.SendRequest(urlMethod, App.UrlPrincipal, App.UrlPorta);
            var responseDto = JsonConvert.DeserializeObject<ResponseDTO>(requestResult);

            if (responseDto.OcorreuExcecao)
                throw new Exception(responseDto.Mensagem);
        }

        public static async Task<int> ObterIdSuprimentoPendenteUsuario(int idUsuario)
        {
            string urlMethod = $"SuprimentoPicking/ObterIdSuprimentoPendenteUsuario?idUsuario={Util.GetUserId()}";
            var requestResult = await Util.SendRequest(urlMethod, App.UrlPrincipal, App.UrlPorta);
            var responseDto = JsonConvert.DeserializeObject<ResponseDTO>(requestResult);

            if (responseDto.OcorreuExcecao)
                throw new Exception(responseDto.Mensagem);

            // Convert.ToInt32 turns a null Dados into 0 and converts a numeric or numeric-text
            // value.
            return Convert.ToInt32(responseDto.Dados);
        }

        public static async Task<bool> ExigirCountback(int idSuprimento)
        {
            string urlMethod = $"SuprimentoPicking/ExigirCountback?idSuprimento={idSuprimento}";
            var requestResult = await Util.SendRequest(urlMethod, App.UrlPrincipal, App.UrlPorta);
            var responseDto = JsonConvert.DeserializeObject<ResponseDTO>(requestResult);

            if (responseDto.OcorreuExcecao)
                throw new Exception(responseDto.Mensagem);

            // A null Dados becomes false.
            return Convert.ToBoolean(responseDto.Dados);
        }

        public static async Task<bool> OrigemContemSaldoDisponivel(int idRessuprimento, int codEnderecoOrigem, int idProduto)
        {
            // codEnderecoOrigem is sent under the server parameter name idEnderecamento. The reply
            // is a bare JSON boolean, not a ResponseDTO, so there is no error-flag check.
            var requestResult = await Util.SendRequest($"SuprimentoPicking/OrigemContemSaldoDisponivel?idRessuprimento={idRessuprimento}&idEnderecamento={codEnderecoOrigem}&idProduto={idProduto}", App.UrlPrincipal, App.UrlPorta);
            var responseDto = JsonConvert.DeserializeObject<bool>(requestResult);

            return responseDto;
        }
    }
}
