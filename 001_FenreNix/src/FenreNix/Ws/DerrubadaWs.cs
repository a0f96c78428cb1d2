/*
 * Wraps the Derrubada endpoints. These cover pending lists, per-id summaries, products filtered by
 * a galpao/rua/fileira/bloco/nivel address, status reads and updates, two settings, and start and
 * finish calls. Each method sends its query through Util.SendRequest with App.UrlPrincipal and
 * App.UrlPorta, and deserializes the reply only when it is not the empty string; otherwise it
 * keeps a preset default. Any exception is shown with Util.ExibeMensagem and turned into a
 * default: an empty list, false, 0, or null for SelecionaStatusEnderecamentoDerrubadaFull. So
 * false, 0 and empty lists stand for both a real negative answer and a failure.
 */
using FenreNix.Classes;
using FenreNix.Classes.Bribeza;
using AppWms.Classes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    /// <summary>
    /// Declared without an access modifier, so it is internal to its assembly; all its members are
    /// static and it holds no state.
    /// </summary>
    class DerrubadaWs
    {
        #region "Lista Derrubada"
        public static async Task<List<DerrubadaPendente>> ListaDerrubadaPendenteAsync()
        {
            try
            {
                string jsonList = await Util.SendRequest("Derrubada/ListaDerrubadaPendente", App.UrlPrincipal, App.UrlPorta);

                List<DerrubadaPendente> listaDerrubada = new List<DerrubadaPendente>();
                // An empty body means no data and keeps the empty list; a null body would throw on
                // Equals and end in the catch, which also gives an empty list.
                if (!(jsonList.Equals("")))
                {
                    // DeserializeObject throws on malformed JSON, which the catch turns into a
                    // message and an empty list.
                    listaDerrubada = JsonConvert.DeserializeObject<List<DerrubadaPendente>>(jsonList);
                }

                return listaDerrubada;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                // Error and no data both reach the caller as an empty list.
                return new List<DerrubadaPendente>();
            }
        }

        public static async Task<List<DerrubadaResumo>> ListaDerrubadaResumoAsync(int idDerrubada)
        {
            try
            {
                string jsonList = await Util.SendRequest("Derrubada/ListaDerrubadaResumo?idDerrubada=" + idDerrubada.ToString(), App.UrlPrincipal, App.UrlPorta);

                List<DerrubadaResumo> listaDerrubada = new List<DerrubadaResumo>();
                // Same empty-body check as the pending list; a JSON null reply would return null
                // instead of an empty list.
                if (!(jsonList.Equals("")))
                {
                    listaDerrubada = JsonConvert.DeserializeObject<List<DerrubadaResumo>>(jsonList);
                }

                return listaDerrubada;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return new List<DerrubadaResumo>();
            }
        }

        /// <summary>
        /// Narrows the products of one derrubada to the address given by the five parts.
        /// </summary>
        public static async Task<List<DerrubadaProduto>> ListaDerrubadaProdutoAsync(int idDerrubada, string galpao, string rua, string fileira, string bloco, string nivel)
        {
            try
            {
                // The five address parts are concatenated as given, and a null part is sent as an
                // empty value, for example &rua=&fileira= when rua is null.
                string jsonList = await Util.SendRequest("Derrubada/ListaDerrubadaProduto?idDerrubada=" + idDerrubada.ToString() + "&galpao=" + galpao + "&rua=" + rua + "&fileira=" + fileira + "&bloco=" + bloco + "&nivel=" + nivel, App.UrlPrincipal, App.UrlPorta);


                List<DerrubadaProduto> listaDerrubada = new List<DerrubadaProduto>();
                if (!(jsonList.Equals("")))
                {
                    listaDerrubada = JsonConvert.DeserializeObject<List<DerrubadaProduto>>(jsonList);
                }

                return listaDerrubada;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return new List<DerrubadaProduto>();
            }
        }
        #endregion

        /// <summary>
        /// imnpresso is an int sent as the impresso query value; the result is the server's
        /// boolean, or false when the body is empty.
        /// </summary>
        public static async Task<bool> AtualizarImpressaoDerrubada(int idDerrubada, int imnpresso)
        {
            try
            {
                string json = await Util.SendRequest("Derrubada/AtualizarImpressaoDerrubada?idDerrubada=" + idDerrubada.ToString() + "&impresso=" + imnpresso.ToString(), App.UrlPrincipal, App.UrlPorta);


                bool impresso = false;
                if (!(json.Equals("")))
                {
                    // Expects a bare true or false; any other JSON throws and ends as false with a
                    // message.
                    impresso = JsonConvert.DeserializeObject<bool>(json);
                }

                return impresso;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        public static async Task<bool> AtualizarStatusDerrubadaPreSaidaItem(int idPreSaidaItem, int idDerrubada, int status)
        {
            try
            {
                // Three ids and a numeric status are sent; the result is the server's boolean, or
                // false on an empty body or error.
                string json = await Util.SendRequest("Derrubada/AtualizarStatusDerrubadaPreSaidaItem?idPreSaidaItem=" + idPreSaidaItem.ToString() + "&idDerrubada=" + idDerrubada.ToString() + "&status=" + status.ToString(), App.UrlPrincipal, App.UrlPorta);

                bool impresso = false;
                if (!(json.Equals("")))
                {
                    impresso = JsonConvert.DeserializeObject<bool>(json);
                }

                return impresso;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        public static async Task<bool> SelecionaStatusDerrubadaPreSaidaItem(int idPreSaidaItem)
        {
            try
            {
                // Only the item id is sent; false covers both a false answer and any failure.
                string json = await Util.SendRequest("Derrubada/SelecionaStatusDerrubadaPreSaidaItem?idPreSaidaItem=" + idPreSaidaItem.ToString(), App.UrlPrincipal, App.UrlPorta);

                bool impresso = false;
                if (!(json.Equals("")))
                {
                    impresso = JsonConvert.DeserializeObject<bool>(json);
                }

                return impresso;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        public static async Task<bool> SelecionaStatusEnderecamentoDerrubada(int idDerrubada, string galpao, string rua, string fileira, string bloco, string nivel)
        {
            try
            {
                // Same address query as ListaDerrubadaProdutoAsync, but the reply is a single
                // boolean for that address.
                string json = await Util.SendRequest("Derrubada/SelecionaStatusEnderecamentoDerrubada?idDerrubada=" + idDerrubada.ToString() + "&galpao=" + galpao + "&rua=" + rua + "&fileira=" + fileira + "&bloco=" + bloco + "&nivel=" + nivel, App.UrlPrincipal, App.UrlPorta);
                bool impresso = false;
                if (!(json.Equals("")))
                {
                    impresso = JsonConvert.DeserializeObject<bool>(json);
                }

                return impresso;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        public static async Task<List<Enderecamento>> SelecionaStatusEnderecamentoDerrubadaFull(int idDerrubada)
        {
            try
            {
                string json = await Util.SendRequest("Derrubada/SelecionaStatusEnderecamentoDerrubadaFull?idDerrubada=" + idDerrubada.ToString(), App.UrlPrincipal, App.UrlPorta);
                // An empty body gives this empty list and only the catch returns null, so callers
                // must null-check before iterating.
                List<Enderecamento> impresso = new List<Enderecamento>();
                if (!(json.Equals("")))
                {
                    impresso = JsonConvert.DeserializeObject<List<Enderecamento>>(json);
                }

                return impresso;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return null;
            }
        }

        public static async Task<ulong> ProcuraCodDerrubadaPelaChaveAcesso(string chaveAcesso)
        {
            try
            {
                // A null chaveAcesso throws on ToString and is caught, which shows a message and
                // returns 0.
                string json = await Util.SendRequest("Derrubada/ProcuraCodDerrubadaPelaChaveAcesso?chaveAcesso=" + chaveAcesso.ToString(), App.UrlPrincipal, App.UrlPorta);
                // 0 is returned for an empty body and for any error, so it cannot be told apart
                // from a real code of 0.
                ulong codDerrubada = 0;
                if (!(json.Equals("")))
                {
                    codDerrubada = JsonConvert.DeserializeObject<ulong>(json);
                }

                return codDerrubada;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return 0;
            }
        }

        public static async Task<bool> ExigirBiparEnderecoDerrubadaSeparacao()
        {
            try
            {
                string json = await Util.SendRequest("Derrubada/ExigirBiparEnderecoDerrubadaSeparacao", App.UrlPrincipal, App.UrlPorta);
                // Defaults to false, so an empty body or an error makes this setting read as off.
                bool checkBiparEndJson = false;
                if (!(json.Equals("")))
                {
                    checkBiparEndJson = JsonConvert.DeserializeObject<bool>(json);
                }

                return checkBiparEndJson;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        public static async Task<bool> ExigirBiparEanDerrubadaSeparacao()
        {
            try
            {
                string json = await Util.SendRequest("Derrubada/ExigirBiparEanDerrubadaSeparacao", App.UrlPrincipal, App.UrlPorta);
                // Same default as the previous setting: false on an empty body or error.
                bool checkBiparEanJson = false;
                if (!(json.Equals("")))
                {
                    checkBiparEanJson = JsonConvert.DeserializeObject<bool>(json);
                }

                return checkBiparEanJson;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        public static async Task<bool> FinalizarSeparacaoDerrubadaApp(int idDerrubada, int idUsuario)
        {
            try
            {
                // Both ids go into the query; the logged-in user is not read from App here, so
                // callers pass idUsuario themselves.
                string json = await Util.SendRequest("Derrubada/FinalizarSeparacaoDerrubadaApp?idDerrubada=" + idDerrubada.ToString() + "&idUsuario=" + idUsuario.ToString(), App.UrlPrincipal, App.UrlPorta);
                bool retorno = false;
                if (!(json.Equals("")))
                {
                    retorno = JsonConvert.DeserializeObject<bool>(json);
                }

                return retorno;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                // A failure shows the message and reports the finish as not done.
                return false;
            }
        }

        public static async Task<bool> IniciarSeparacaoDerrubadaApp(int idDerrubada)
        {
            try
            {
                // Only idDerrubada is sent; true depends on the server's JSON answer, and false
                // also covers an empty body and any error.
                string json = await Util.SendRequest("Derrubada/IniciarSeparacaoDerrubadaApp?idDerrubada=" + idDerrubada.ToString(), App.UrlPrincipal, App.UrlPorta);
                bool retorno = false;
                if (!(json.Equals("")))
                {
                    retorno = JsonConvert.DeserializeObject<bool>(json);
                }

                return retorno;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }
                
    }
}
