/*
 * Sends stock-movement requests through Util.SendRequest and returns the server's parsed reply.
 * All methods are static and read the current client from App.ClienteOperacao.IdCliente, or the
 * user from App.Logado.CodUsuario. The three methods that return a string also return the
 * exception message on failure, so errors and server messages come back through one channel. The
 * list method instead shows the error and returns an empty list.
 */
using AppWms;
using AppWms.Classes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class MovimentacaoWs
    {
        /// <summary>
        /// Moves a quantity of one product, lot and expiry from one address to another for the
        /// current client.
        /// </summary>
        public static async Task<string> Movimentar(int idProduto,
                                                 int idEnderecoOrigem,
                                                 int idEnderecoDestino,
                                                 double quantidade,
                                                 string lote,
                                                 DateTime validade)
        {
            try
            {
                // The comma-to-dot Replace keeps the quantity readable whatever decimal separator
                // the device uses. validade is sent as yyyy-MM-dd, so its time part is dropped.
                string resposta = await Util.SendRequest("MovimentacaoGalrivan/Movimentar?idProduto=" + idProduto.ToString() + "&idEnderecamentoOrigem=" + idEnderecoOrigem.ToString() + "&idEnderecamentoDestino=" + idEnderecoDestino.ToString() + "&quantidade=" + quantidade.ToString().Replace(",", ".")
                + "&lote=" + lote + "&validade=" + validade.ToString("yyyy-MM-dd")
                + "&idCliente=" + App.ClienteOperacao.IdCliente.ToString(), App.UrlPrincipal, App.UrlPorta);
                // There is no empty-reply check here: the reply goes straight to the parser, and a
                // parse exception comes back as text through the catch.
                return JsonConvert.DeserializeObject<string>(resposta);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Moves a whole position between two addresses for the current client, with no product or
        /// quantity given.
        /// </summary>
        public static async Task<string> MovimentarPosicao(long idEnderecamentoOrigem, long idEnderecamentoDestino)
        {
            try
            {
                string resposta = await Util.SendRequest("MovimentacaoGalrivan/MovimentarPosicao?idCliente=" + App.ClienteOperacao.IdCliente.ToString() + "&idEnderecamentoOrigem=" + idEnderecamentoOrigem.ToString() + "&idEnderecamentoDestino=" + idEnderecamentoDestino.ToString(), App.UrlPrincipal, App.UrlPorta);
                return JsonConvert.DeserializeObject<string>(resposta);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static async Task<List<ProdutoMovimentacao>> ListaProdutoPorEnderecamentoGalrivan(int codigoEndereco)
        {
            List<ProdutoMovimentacao> listaProduto = new List<ProdutoMovimentacao>();

            try
            {
                string resposta = await Util.SendRequest("MovimentacaoGalrivan/ListaProdutoPorEnderecamentoGalrivan?codEnderecamento=" + codigoEndereco.ToString() + "&idCliente=" + App.ClienteOperacao.IdCliente.ToString(), App.UrlPrincipal, App.UrlPorta);
                // If the request or parsing throws, the list created above is returned, so the
                // caller gets an empty list after the error message.
                listaProduto = JsonConvert.DeserializeObject<List<ProdutoMovimentacao>>(resposta);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return listaProduto;
        }

        /// <summary>
        /// Saves a new address for an entry item from its five parts and the logged-in user id, and
        /// returns the server text or the exception message.
        /// </summary>
        public static async Task<string> SalvarNovoEnderecamento(long idEntradaItem, string galpao, string rua, string fileira, string bloco, string nivel)
        {
            try
            {
                // This endpoint uses the Movimentar route prefix, not MovimentacaoGalrivan. The address
                // parts go into the query unescaped.
                string resposta = await Util.SendRequest("Movimentar/SalvarNovoEnderecamento?idEntradaItem=" + idEntradaItem.ToString() + "&galpao=" + galpao + "&rua=" + rua + "&fileira=" + fileira + "&bloco=" + bloco + "&nivel=" + nivel + "&codUsuario=" + App.Logado.CodUsuario.ToString(), App.UrlPrincipal, App.UrlPorta);
                string retorno = JsonConvert.DeserializeObject<string>(resposta);
                return retorno;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
