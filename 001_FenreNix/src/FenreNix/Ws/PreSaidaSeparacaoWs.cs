/*
 * Wraps the server endpoints for the separation of a pre-exit. These cover listing pending
 * pre-exits and their products, checking the main user, permission, shelf-life approval,
 * addresses, product presence and quantity overflow, recording and deleting separated items,
 * starting picking and finishing. Each method sends a relative path through Util.SendRequest to
 * App.UrlPrincipal on App.UrlPorta and parses the text reply with Json.NET. Defaults on an empty
 * reply differ per method: the overflow and divergence checks start at true, while the others
 * start at false, 0, "" or an empty list. InsereSeparacaoProdutoAsync and
 * PermitirUsuarioFinalizarSeparacaoAsync have no catch and throw server errors to the caller.
 * IniciarSeparacaoProdutoPickingAsync and FinalizarSeparacaoAsync catch errors without showing
 * them.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Collections.Generic;
using AppWms.Classes.Galrivan;
using FenreNix.Models.DTOsProcedimentos;
using FenreNix.Classes.Galrivan;
using System.Linq;

namespace FenreNix.Ws
{
    public class PreSaidaSeparacaoWs
    {
        /// <summary>
        /// Both parameters default to 0 and are always sent, so a call without arguments sends
        /// idPreSaida=0&amp;codUsuario=0. An empty reply or a failure gives an empty list.
        /// </summary>
        public static async Task<List<PreSaidaGalrivan>> ListaPreSaidaPendenteSepacaoAsync(int idPreSaida = 0, int codUsuario = 0)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/ListaPreSaidaPendenteSepacao?idPreSaida=" + idPreSaida + "&codUsuario=" + codUsuario, App.UrlPrincipal, App.UrlPorta);

                var model = new List<PreSaidaGalrivan>();

                if (!response.Equals(""))
                {
                    model = JsonConvert.DeserializeObject<List<PreSaidaGalrivan>>(response);
                }
                return model;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return new List<PreSaidaGalrivan>();
            }
        }

        /// <summary>
        /// Returns the main user code for the separation, or 0 for an empty reply or any error.
        /// </summary>
        public static async Task<int> VerificaUsuarioPrincipalSeparacaoAsync(int codPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/VerificaUsuarioPrincipalSeparacao?codPreSaida=" + codPreSaida, App.UrlPrincipal, App.UrlPorta);

                int codUsuarioPrincipal = 0;

                if (!response.Equals(""))
                {
                    codUsuarioPrincipal = JsonConvert.DeserializeObject<int>(response);
                }

                return codUsuarioPrincipal;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns the server's permission flag for the logged user. False also covers empty
        /// replies and exceptions.
        /// </summary>
        public static async Task<bool> PermitirUsuarioSeparacaoAsync(int codPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/PermitirUsuarioSeparacao?codPreSaida=" + codPreSaida + "&codUsuario=" + App.Logado.CodUsuario, App.UrlPrincipal, App.UrlPorta);

                bool notExistsErrorPermitirUsuarioSeparacao = false;

                if (!response.Equals(""))
                {
                    notExistsErrorPermitirUsuarioSeparacao = JsonConvert.DeserializeObject<bool>(response);
                }

                return notExistsErrorPermitirUsuarioSeparacao;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the server's shelf-life approval flag for the pre-exit. An empty reply or an
        /// error gives false, the same value as not approved.
        /// </summary>
        public static async Task<bool> VerificarAprovacaoShelfLifePreSaidaAsync(int codPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/VerificarAprovacaoShelfLifePreSaida?codPreSaida=" + codPreSaida, App.UrlPrincipal, App.UrlPorta);

                bool aprovadoShelfLife = false;

                if (!response.Equals(""))
                {
                    aprovadoShelfLife = JsonConvert.DeserializeObject<bool>(response);
                }

                return aprovadoShelfLife;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Lists products of the pre-exit for separation for the logged user. It differs from the
        /// next method only in the endpoint it calls.
        /// </summary>
        public static async Task<List<PreSaidaProdutoGalrivan>> ListaPreSaidaProdutoSeparacaoAsync(int codPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/ListaPreSaidaProdutoSeparacao?codPreSaida=" + codPreSaida + "&codUsuario=" + App.Logado.CodUsuario, App.UrlPrincipal, App.UrlPorta);

                var model = new List<PreSaidaProdutoGalrivan>();

                if (!response.Equals(""))
                {
                    model = JsonConvert.DeserializeObject<List<PreSaidaProdutoGalrivan>>(response);
                }
                return model;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return new List<PreSaidaProdutoGalrivan>();
            }
        }

        /// <summary>
        /// Lists the products already separated in the pre-exit for the logged user. Empty replies
        /// and errors give an empty list.
        /// </summary>
        public static async Task<List<PreSaidaProdutoGalrivan>> ListaPreSaidaProdutoSeparadoAsync(int codPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/ListaPreSaidaProdutoSeparado?codPreSaida=" + codPreSaida + "&codUsuario=" + App.Logado.CodUsuario, App.UrlPrincipal, App.UrlPorta);

                var model = new List<PreSaidaProdutoGalrivan>();

                if (!response.Equals(""))
                {
                    model = JsonConvert.DeserializeObject<List<PreSaidaProdutoGalrivan>>(response);
                }
                return model;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return new List<PreSaidaProdutoGalrivan>();
            }
        }

        /// <summary>
        /// Deletes one separated item by its id and returns the server's flag. An empty reply gives
        /// false.
        /// </summary>
        public static async Task<bool> ExcluirProdutoSeparado(int codPreSaidaProdSeparacao)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/ExcluirProdutoSeparado?codPreSaidaProdSeparacao=" + codPreSaidaProdSeparacao, App.UrlPrincipal, App.UrlPorta);

                var excluiu = false;

                if (!response.Equals(""))
                {
                    excluiu = JsonConvert.DeserializeObject<bool>(response);
                }
                return excluiu;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Returns the server's overflow flag for this product, lot, validity and quantity in the
        /// pre-exit. The flag starts at true, so an empty reply and an error both report overflow.
        /// Only an explicit false from the server returns false.
        /// </summary>
        public static async Task<bool> VerificaEstouroProdutoSeparacaoAsync(int idPreSaida, int idProduto, string lote, string validade, double quantidade)
        {
            try
            {
                // Quantity is formatted with the current culture and then has its commas turned
                // into dots. For example, 1234.5 under a comma-decimal culture becomes "1234,5"
                // and is sent as "1234.5".
                var response = await Util.SendRequest("PreSaidaGalrivan/VerificaEstouroProdutoSeparacao?idPreSaida=" + idPreSaida +
                    "&idProduto=" + idProduto + "&lote=" + lote + "&validade=" + validade + "&quantidade=" + quantidade.ToString().Replace(",", "."), App.UrlPrincipal, App.UrlPorta);

                bool estouraQuantidade = true;

                if (!response.Equals(""))
                {
                    estouraQuantidade = JsonConvert.DeserializeObject<bool>(response);
                }
                return estouraQuantidade;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Returns the server's divergence flag between separated balance and pre-exit. It also
        /// starts at true, so an empty reply or a failed call reports a divergence.
        /// </summary>
        public static async Task<bool> VerificaDivergenciaSaldoSeparacaoXPreSaida(int idPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/VerificaDivergenciaSaldoSeparacaoXPreSaida?idPreSaida=" + idPreSaida, App.UrlPrincipal, App.UrlPorta);

                bool temDivergencia = true;

                if (!response.Equals(""))
                {
                    temDivergencia = JsonConvert.DeserializeObject<bool>(response);
                }
                return temDivergencia;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Returns the server's flag for whether the address code exists for the pre-exit. An empty
        /// reply gives false.
        /// </summary>
        public static async Task<bool> VerificaEnderecoExistenteAsync(int codPreSaida, int codEnderecamento)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/VerificaEnderecoExistente?codPreSaida=" + codPreSaida + "&codEnderecamento=" + codEnderecamento, App.UrlPrincipal, App.UrlPorta);

                bool existe = false;

                if (!response.Equals(""))
                {
                    existe = JsonConvert.DeserializeObject<bool>(response);
                }
                return existe;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Returns the integer the server gives for the EAN at that address in the pre-exit, or 0
        /// on an empty reply or an error. The EAN is concatenated into the query as given.
        /// </summary>
        public static async Task<int> VerificaProdutoExistenteEnderecoAsync(int codPreSaida, string ean, int codEnderecamento)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/VerificaProdutoExistenteEndereco?codPreSaida=" + codPreSaida
                    + "&ean=" + ean + "&codEnderecamento=" + codEnderecamento, App.UrlPrincipal, App.UrlPorta);

                int existe = 0;

                if (!response.Equals(""))
                {
                    existe = JsonConvert.DeserializeObject<int>(response);
                }
                return existe;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Records one separated product taken from an address, for the logged user. The reply is a
        /// ResponseDTO rather than a bare value: a server-side exception is raised here and Sucesso
        /// is returned otherwise. There is no catch, so transport errors and parse failures also
        /// reach the caller.
        /// </summary>
        public static async Task<bool> InsereSeparacaoProdutoAsync(int codPreSaida, int idProduto, string ean, double quantidade, string lote, string validade, string identificadorPallet, int idEnderecamento)
        {
            // quantidade goes through the same comma-to-dot conversion as in the overflow check
            // above.
            var response = await Util.SendRequest("PreSaidaGalrivan/InsereSeparacaoProduto?codPreSaida=" + codPreSaida + "&idProduto="
                + idProduto + "&ean=" + ean + "&quantidade=" + quantidade.ToString().Replace(",", ".") + "&lote=" + lote + "&validade=" + validade
                + "&codUsuario=" + App.Logado.CodUsuario + "&identificadorPallet=" + identificadorPallet
                + "&idEnderecamento=" + idEnderecamento, App.UrlPrincipal, App.UrlPorta);

            var dtoResponse = JsonConvert.DeserializeObject<ResponseDTO>(response);

            // When OcorreuExcecao is set, its Mensagem becomes the exception text. A false result
            // therefore means the server reported neither an exception nor success.
            if (dtoResponse.OcorreuExcecao)
            {
                throw new Exception(dtoResponse.Mensagem);
            }

            return dtoResponse.Sucesso;
        }

        /// <summary>
        /// Finishes the separation with an unsigned volume count, so a negative count cannot be
        /// passed. Returns the server's message, or "" for an empty reply.
        /// </summary>
        public static async Task<string> FinalizarSeparacaoAsync(int codPreSaida, uint qtdVolumes)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/FinalizarSeparacao?codPreSaida=" + codPreSaida + "&codUsuario=" + App.Logado.CodUsuario + "&qtdVolumes=" + qtdVolumes, App.UrlPrincipal, App.UrlPorta);

                var consistenciaFinalizaInvetario = "";

                if (!response.Equals(""))
                {
                    consistenciaFinalizaInvetario = JsonConvert.DeserializeObject<string>(response);
                }
                return consistenciaFinalizaInvetario;
            }
            catch (Exception ex)
            {
                // The error is not shown; ex.Message is returned in place of a server message.
                return ex.Message;
            }
        }

        /// <summary>
        /// Starts picking for one pre-exit item and returns the server's flag. Any exception is
        /// caught without a message and gives false.
        /// </summary>
        public static async Task<bool> IniciarSeparacaoProdutoPickingAsync(int idPreSaidaItem)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/IniciarSeparacaoProdutoPicking?idPreSaidaItem=" + idPreSaidaItem, App.UrlPrincipal, App.UrlPorta);

                bool exportouWS = false;

                if (!response.Equals(""))
                {
                    exportouWS = JsonConvert.DeserializeObject<bool>(response);
                }
                return exportouWS;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks whether the logged user may finish the separation. It has no catch and returns ""
        /// for an empty reply; otherwise it parses the reply as a JSON string.
        /// </summary>
        public static async Task<string> PermitirUsuarioFinalizarSeparacaoAsync(int codPreSaida)
        {
            var response = await Util.SendRequest("PreSaidaGalrivan/PermitirUsuarioFinalizarSeparacao?codPreSaida=" + codPreSaida + "&codUsuario=" + App.Logado.CodUsuario, App.UrlPrincipal, App.UrlPorta);

            var errors = "";
            if (!response.Equals(""))
            {
                // The case-sensitive test runs on the raw reply, so "ERRO: x" is thrown with that
                // whole text, while a reply using "erro" in lower case is parsed as JSON.
                if (response.Contains("ERRO"))
                {
                    throw new Exception(response);
                }

                errors = JsonConvert.DeserializeObject<string>(response);
            }
            return errors;
        }
    }
}
