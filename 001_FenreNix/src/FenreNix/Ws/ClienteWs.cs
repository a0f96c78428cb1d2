/*
 * Runs client queries against the server: each method sends a Cliente/ path with its ids through
 * Util.SendRequest, using App.UrlPrincipal and App.UrlPorta, and deserializes the JSON reply. All
 * methods except PermiteGerarSaidaRealViaApp catch any error, show it with Util.ExibeMensagem and
 * return a preset default. PermiteGerarSaidaRealViaApp instead unwraps a ResponseDTO and throws,
 * so its callers must catch.
 */
using FenreNix.Classes;
using FenreNix.Models.DTOsProcedimentos;
using AppWms.Classes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace FenreNix.Ws
{
    public class ClienteWs
    {
        #region "Consulta"

        public static async System.Threading.Tasks.Task<List<Cliente>> Lista()
        {
            // On failure the empty list is returned, but a JSON null reply replaces it with null.
            List<Cliente> listaProduto = new List<Cliente>();

            try
            {
                listaProduto = JsonConvert.DeserializeObject<List<Cliente>>(await Util.SendRequest("Cliente/Lista", App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return listaProduto;
        }

        public static async System.Threading.Tasks.Task<Cliente> Detalhe(int idCliente)
        {
            Cliente cliente = new Cliente();

            try
            {
                cliente = JsonConvert.DeserializeObject<Cliente>(await Util.SendRequest("Cliente/Detalhe?idCliente=" + idCliente.ToString() + "&cadastro=", App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return cliente;
        }

        public static async System.Threading.Tasks.Task<bool> VerificaClienteEnderecamentoRestrito(int idCliente)
        {
            // Defaults to true, so a failed request reports the client as restricted rather than
            // open.
            bool restrito = true;

            try
            {
                restrito = JsonConvert.DeserializeObject<bool>(await Util.SendRequest("Cliente/VerificaClienteEnderecamentoRestrito?idCliente=" + idCliente.ToString(), App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return restrito;
        }

        public static async System.Threading.Tasks.Task<bool> VerificaEnderecoPertencenteCliente(int idCliente, int codEnderecamento)
        {
            // Same default as above: an error leaves the answer true.
            bool restrito = true;

            try
            {
                restrito = JsonConvert.DeserializeObject<bool>(await Util.SendRequest("Cliente/VerificaEnderecoPertencenteCliente?idCliente=" + idCliente.ToString() + "&codEnderecamento=" + codEnderecamento.ToString(), App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return restrito;
        }

        public static async System.Threading.Tasks.Task<bool> PermiteGerarSaidaRealViaApp(int idCliente)
        {
            var url = $"Cliente/PermiteGerarSaidaRealViaApp?idCliente={idCliente}";
            var response = await Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta);
            var returnDTO = JsonConvert.DeserializeObject<ResponseDTO>(response);
            // A server-side error flagged in the DTO becomes an exception carrying the server's
            // message; nothing is shown to the user here.
            if (returnDTO.OcorreuExcecao)
            {
                throw new Exception(returnDTO.Mensagem);
            }

            // Convert.ToBoolean accepts a boxed bool or a "True"/"False" string in Dados, and
            // gives false when Dados is null.
            return Convert.ToBoolean(returnDTO.Dados);
        }      

        #endregion
    }
}
