/*
 * Wraps the inventory-counting endpoints of the InventarioGalrivan route as async methods. Each
 * method builds a query string, sends it through Util.SendRequest with App.UrlPrincipal and
 * App.UrlPorta, and parses the JSON reply with Json.NET. The class holds no fields, so each call
 * stands alone; the shared state is the static App data, mainly App.Logado.CodUsuario, which
 * several calls send as idUsuario. Every method catches any exception, shows its message through
 * Util.ExibeMensagem and returns the value it started with. Callers therefore get an empty list,
 * empty string, false or zero (or true for the two check methods) instead of an exception, and an
 * empty reply gives the same result without parsing.
 */
using AppWms;
using AppWms.Classes;
using AppWms.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    /// <summary>
    /// Stateless client, so a new instance can be created wherever it is needed without affecting
    /// other callers.
    /// </summary>
    public class InventarioWs
    {
        /// <summary>
        /// Asks for the inventories of the logged-in user. App.Logado must be set, because reading
        /// CodUsuario on a null App.Logado throws inside the try, which ends with an error message
        /// and an empty list.
        /// </summary>
        public async Task<List<InventarioGalrivan>> Lista()
        {
            List<InventarioGalrivan> lista = new List<InventarioGalrivan>();

            try
            {
                string resposta = await Util.SendRequest("InventarioGalrivan/Lista?idUsuario=" + App.Logado.CodUsuario.ToString(), App.UrlPrincipal, App.UrlPorta);
                // An empty reply leaves nothing to parse, so the empty list created above is
                // returned.
                if (!resposta.Equals(""))
                {
                    lista = JsonConvert.DeserializeObject<List<InventarioGalrivan>>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            return lista;
        }

        /// <summary>
        /// Lists the positions still to be counted for one inventory and client, and also sends the
        /// logged-in user's id.
        /// </summary>
        public async Task<List<InventarioPosicaoGalrivan>> ListaEnderecamentoPendentes(uint idInventario, uint idCliente)
        {
            List<InventarioPosicaoGalrivan> lista = new List<InventarioPosicaoGalrivan>();

            try
            {
                string resposta = await Util.SendRequest("InventarioGalrivan/ListaEnderecamentoPendentes?idUsuario=" + App.Logado.CodUsuario.ToString() + "&idInventario=" + idInventario.ToString() + "&idCliente=" + idCliente.ToString(), App.UrlPrincipal, App.UrlPorta);
                if (!resposta.Equals(""))
                {
                    lista = JsonConvert.DeserializeObject<List<InventarioPosicaoGalrivan>>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            return lista;
        }

        /// <summary>
        /// Starts counting one position and returns the server's text reply; an empty reply or a
        /// failure gives an empty string.
        /// </summary>
        public async Task<string> IniciarExecucaoEnderecamento(uint idInventario, uint idPosicaoGalrivan)
        {
            string retorno = "";

            try
            {
                string resposta = await Util.SendRequest("InventarioGalrivan/IniciarExecucaoEnderecamento?idUsuario=" + App.Logado.CodUsuario.ToString() + "&idPosicaoGalrivan=" + idPosicaoGalrivan.ToString() + "&idInventario=" + idInventario.ToString(), App.UrlPrincipal, App.UrlPorta);
                if (!resposta.Equals(""))
                {
                    // The reply is a JSON string literal, so it is deserialized rather than used
                    // raw, which removes its surrounding quotes.
                    retorno = JsonConvert.DeserializeObject<string>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return retorno;
        }

        /// <summary>
        /// Lists the products to count at one position; unlike the start and finish calls, this
        /// request sends no idUsuario.
        /// </summary>
        public async Task<List<Produto>> ProdutoContagem(uint idInventario, uint idPosicaoGalrivan, uint idCliente)
        {
            List<Produto> lista = new List<Produto>();

            try
            {
                string resposta = await Util.SendRequest("InventarioGalrivan/ProdutoContagem?idInventario=" + idInventario.ToString() + "&idPosicaoGalrivan=" + idPosicaoGalrivan.ToString() + "&idCliente=" + idCliente.ToString(), App.UrlPrincipal, App.UrlPorta);
                if (!resposta.Equals(""))
                {
                    lista = JsonConvert.DeserializeObject<List<Produto>>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return lista;
        }

        public async Task<List<Produto>> ListaTipoProdutoInventario(uint idInventario, uint idCliente)
        {
            List<Produto> lista = new List<Produto>();

            try
            {
                string resposta = await Util.SendRequest("InventarioGalrivan/ListaTipoProdutoInventario?idInventario=" + idInventario.ToString() + "&idCliente=" + idCliente.ToString(), App.UrlPrincipal, App.UrlPorta);
                if (!resposta.Equals(""))
                {
                    lista = JsonConvert.DeserializeObject<List<Produto>>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return lista;
        }

        /// <summary>
        /// Lists the products already counted for one position, identified only by its id.
        /// </summary>
        public async Task<List<Produto>> ListaProdutoContado(uint idPosicaoGalrivan)
        {
            List<Produto> lista = new List<Produto>();

            try
            {
                string resposta = await Util.SendRequest("InventarioGalrivan/ListaProdutoContado?idPosicaoGalrivan=" + idPosicaoGalrivan.ToString(), App.UrlPrincipal, App.UrlPorta);
                if (!resposta.Equals(""))
                {
                    lista = JsonConvert.DeserializeObject<List<Produto>>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return lista;
        }

        /// <summary>
        /// Deletes one counted entry by its own id, not the position id. False comes back for a
        /// refusal, an empty reply or an error alike, so false alone does not tell them apart.
        /// </summary>
        public async Task<bool> ExcluirProdutoContado(uint idPosicaoContGalrivan)
        {
            bool retorno = false;

            try
            {
                string resposta = await Util.SendRequest("InventarioGalrivan/ExcluirProdutoContado?idPosicaoContGalrivan=" + idPosicaoContGalrivan.ToString(), App.UrlPrincipal, App.UrlPorta);
                if (!resposta.Equals(""))
                {
                    retorno = JsonConvert.DeserializeObject<bool>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return retorno;
        }

        /// <summary>
        /// Saves one counted product line and returns the server's text reply, or an empty string
        /// on an empty reply or error.
        /// </summary>
        public async Task<string> SalvarContagem(uint idInventario, uint idPosicaoGalrivan, int idProduto, string lote, string validade, double quantidade)
        {
            string salvou = "";

            try
            {
                // quantidade.ToString() follows the device culture, so under a comma-decimal
                // culture 12.5 becomes "12,5"; the Replace turns it back into "12.5" for the
                // query. lote and validade go in exactly as given, so validade must already be in
                // the form the server reads.
                string resposta = await Util.SendRequest("InventarioGalrivan/SalvarContagem?idInventario=" + idInventario.ToString() + "&idPosicaoGalrivan=" + idPosicaoGalrivan.ToString() + "&idProduto=" + idProduto.ToString() + "&lote=" + lote + "&dataValidade=" + validade + "&quantidade=" + quantidade.ToString().Replace(",", ".") + "&idUsuario=" + App.Logado.CodUsuario.ToString(), App.UrlPrincipal, App.UrlPorta);
                if (!resposta.Equals(""))
                {
                    salvou = JsonConvert.DeserializeObject<string>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            return salvou;
        }

        /// <summary>
        /// Closes the count of one position for the logged-in user and returns the server's text
        /// reply.
        /// </summary>
        public async Task<string> FinalizarExecucaoEnderecamento(uint idInventario, uint idPosicaoGalrivan)
        {
            string finalizou = "";

            try
            {
                string resposta = await Util.SendRequest("InventarioGalrivan/FinalizarExecucaoEnderecamento?idInventario=" + idInventario.ToString() + "&idPosicaoGalrivan=" + idPosicaoGalrivan.ToString() + "&idUsuario=" + App.Logado.CodUsuario.ToString(), App.UrlPrincipal, App.UrlPorta);
                if (!resposta.Equals(""))
                {
                    finalizou = JsonConvert.DeserializeObject<string>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            return finalizou;
        }

        public async Task<bool> VerificaInventarioAbertoCliente(int idCliente, int idProduto, int idEndereco)
        {
            // Starts at true, so an empty reply or any failure reports an open inventory; a caller
            // that blocks work on true will also block on errors.
            bool inventarioAberto = true;

            try
            {
                string resposta = await Util.SendRequest("InventarioGalrivan/VerificaInventarioAbertoCliente?idCliente=" + idCliente.ToString() + "&idProduto=" + idProduto.ToString() + "&idEndereco=" + idEndereco.ToString(), App.UrlPrincipal, App.UrlPorta);
                if (!resposta.Equals(""))
                {
                    inventarioAberto = JsonConvert.DeserializeObject<bool>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            return inventarioAberto;
        }

        /// <summary>
        /// Returns the server's text reply for the inserted item.
        /// </summary>
        public async Task<string> InserirItemInventario(ulong idInventario, ItensInventarioGalrivan item)
        {
            string resultadoInsercao = "";
            
            try
            {
                string itemSerializado = JsonConvert.SerializeObject(item);
                // The whole item is sent as JSON inside the query string, escaped by
                // Util.SendRequest.
                string resposta = await Util.SendRequest($"InventarioGalrivan/InserirItemInventario?idInventario={idInventario}&item={itemSerializado}", App.UrlPrincipal, App.UrlPorta);
                // IsNullOrEmpty also covers a null reply, which then skips parsing and returns an
                // empty string instead of throwing.
                if (!string.IsNullOrEmpty(resposta))
                {
                    resultadoInsercao = JsonConvert.DeserializeObject<string>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return resultadoInsercao;
        }

        public async Task<double> VerificaSaldoItemEnderecoLoteValidade(uint idCLiente, int idProduto, string validade, string lote, uint idEndereco)
        {
            double saldo = 0;

            try
            {
                // validade and lote are concatenated as given, while the numeric ids are
                // interpolated. A result of 0 comes from an empty reply or an error as well as
                // from a real zero balance.
                string resposta = await Util.SendRequest($"InventarioGalrivan/VerificaSaldoItemEnderecoLoteValidade?idCliente={idCLiente}" +
                    $"&idProduto={idProduto}&validade=" + validade + "&lote=" + lote + 
                    $"&idEndereco={idEndereco}", App.UrlPrincipal, App.UrlPorta);
                if (!resposta.Equals(""))
                {
                    saldo = JsonConvert.DeserializeObject<double>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return saldo;
        }

        /// <summary>
        /// Looks up the position id for one address in an inventory. bool.ToString writes
        /// finalizada as True or False, and contagem is written as a plain number. The local named
        /// saldo holds that id, which is 0 when nothing comes back or the call fails.
        /// </summary>
        public async Task<uint> RetornaCodigoPosicao(uint idInventario, uint idEndereco, bool finalizada, short contagem)
        {
            uint saldo = 0;

            try
            {
                string resposta = await Util.SendRequest($"InventarioGalrivan/RetornaCodigoPosicao?idInventario={idInventario}" +
                    $"&idEndereco={idEndereco}" +
                    $"&finalizada={finalizada}" +
                    $"&contagem={contagem}", App.UrlPrincipal, App.UrlPorta);
                if (!resposta.Equals(""))
                {
                    saldo = JsonConvert.DeserializeObject<uint>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return saldo;
        }

        public async Task<bool> VerificaPreSaidaPendente(uint idCliente, int idProduto, uint idEndereco)
        {
            // Follows the same default-to-true rule as VerificaInventarioAbertoCliente, so empty
            // replies and errors report a pending pre-exit. This method takes uint client and
            // address ids, where that one takes int.
            bool inventarioAberto = true;

            try
            {
                string resposta = await Util.SendRequest("InventarioGalrivan/VerificaPreSaidaPendente?idCliente=" + idCliente.ToString() + "&idProduto=" + idProduto.ToString() + "&idEndereco=" + idEndereco.ToString(), App.UrlPrincipal, App.UrlPorta);
                if (!resposta.Equals(""))
                {
                    inventarioAberto = JsonConvert.DeserializeObject<bool>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            return inventarioAberto;
        }

        public async Task<string> AdicionarProdutoForcado(uint idInventario, int idUsuario, ItensInventarioGalrivan item)
        {
            string resultadoInsercao = "";

            try
            {
                string itemSerializado = JsonConvert.SerializeObject(item);
                // Unlike InserirItemInventario, the item JSON goes in the body of
                // Util.PostRequest, and no base URL or port is passed. idUsuario comes from the
                // caller rather than from App.Logado.
                string resposta = await Util.PostRequest($"InventarioGalrivan/AdicionarProdutoForcado?idInventario={idInventario}" +
                    $"&idUsuario={idUsuario}",
                    itemSerializado);
                if (!string.IsNullOrEmpty(resposta))
                {
                    resultadoInsercao = JsonConvert.DeserializeObject<string>(resposta);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            return resultadoInsercao;
        }
    }
}
