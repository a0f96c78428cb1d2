/*
 * Wraps the server's PreEntradaGalrivan endpoints as static async calls. Each call builds a
 * relative path with query parameters and passes it, with App.UrlPrincipal and App.UrlPorta, to
 * Util.SendRequest. The text body that comes back is deserialized with Newtonsoft.Json into a
 * list, bool, string, int, decimal or object, and an empty body yields that type's default.
 * Methods inside the region catch every exception, pass its message to Util.ExibeMensagem and
 * return a fallback, while the methods after the region let errors reach the caller. Calls that
 * send codUsuario read App.Logado, so a user must be logged in before they run.
 */
using FenreNix;
using AppWms.Classes.Galrivan;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AppWms.Ws
{
    /// <summary>
    /// Has no fields, so each call is an independent request. The only inputs calls share are
    /// App.UrlPrincipal, App.UrlPorta and, for some, App.Logado.
    /// </summary>
    public class PreEntradaWs
    {
        #region Pré Entradas

        /// <summary>
        /// Fetches ListaPreEntradaConferenciaCegaPendente. An empty body and any failure both give
        /// an empty list, so a caller cannot tell "nothing pending" from an error.
        /// </summary>
        public static async Task<List<PreEntradaGalrivan>> ListaPreEntradaConferenciaCegaPendenteAsync()
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/ListaPreEntradaConferenciaCegaPendente", App.UrlPrincipal, App.UrlPorta);
                var dados = new List<PreEntradaGalrivan>();
                // Equals("") on a null body would throw NullReferenceException, which the catch
                // below turns into the empty-list fallback.
                if (!conteudo.Equals(""))
                {
                    // A body of JSON null makes DeserializeObject return null, so this method can
                    // return null despite the empty-list default.
                    dados = JsonConvert.DeserializeObject<List<PreEntradaGalrivan>>(conteudo);
                }
                return dados;
            }
            catch (Exception ex)
            {
                // After the message is handed to Util.ExibeMensagem with the title "Erro", the
                // method returns normally, so the awaiting caller sees only the fallback value.
                Util.ExibeMensagem("Erro", ex.Message);
                return new List<PreEntradaGalrivan>();
            }
        }

        /// <summary>
        /// Uses the same request, empty-body and fallback pattern as the method above, against
        /// ListaPreEntradaArmazenamentoPendente.
        /// </summary>
        public static async Task<List<PreEntradaGalrivan>> ListaPreEntradaArmazenamentoPendenteAsync()
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/ListaPreEntradaArmazenamentoPendente", App.UrlPrincipal, App.UrlPorta);
                var dados = new List<PreEntradaGalrivan>();
                if (!conteudo.Equals(""))
                {
                    dados = JsonConvert.DeserializeObject<List<PreEntradaGalrivan>>(conteudo);
                }
                return dados;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return new List<PreEntradaGalrivan>();
            }
        }

        /// <summary>
        /// Lists the products of one entry. codPreEntrada is written with int.ToString(), so an id
        /// of 57 sends "codPreEntrada=57".
        /// </summary>
        public static async Task<List<PreEntradaProdutoGalrivan>> ListaPreEntradaProdutoAsync(int codPreEntrada)
        {
            try
            {
                // The id goes straight into the query string; Util.SendRequest escapes the string
                // arguments that other methods of this class append.
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/ListaPreEntradaProduto?codPreEntrada=" + codPreEntrada.ToString(), App.UrlPrincipal, App.UrlPorta);
                var dados = new List<PreEntradaProdutoGalrivan>();
                if (!conteudo.Equals(""))
                {
                    dados = JsonConvert.DeserializeObject<List<PreEntradaProdutoGalrivan>>(conteudo);
                }
                return dados;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return new List<PreEntradaProdutoGalrivan>();
            }
        }

        /// <summary>
        /// Narrows the product list to one pallet. A null identificadorPallet concatenates as an
        /// empty string, so the request then ends in "identificadorPallet=" with no value.
        /// </summary>
        public static async Task<List<PreEntradaProdutoGalrivan>> ListaPreEntradaProdutoArmazenamentoAsync(int codPreEntrada, string identificadorPallet)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/ListaPreEntradaProdutoArmazenamento?codPreEntrada=" + codPreEntrada.ToString() + "&identificadorPallet=" + identificadorPallet, App.UrlPrincipal, App.UrlPorta);
                var dados = new List<PreEntradaProdutoGalrivan>();
                if (!conteudo.Equals(""))
                {
                    dados = JsonConvert.DeserializeObject<List<PreEntradaProdutoGalrivan>>(conteudo);
                }
                return dados;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return new List<PreEntradaProdutoGalrivan>();
            }
        }



        /// <summary>
        /// Returns the server's bool for the given EAN. A false from an empty body, an exception or
        /// a JSON null body looks the same to the caller as a false sent by the server.
        /// </summary>
        public static async Task<bool> VerificaProdutoExistentePreEntradaAsync(string ean)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/VerificaProdutoExistente?ean=" + ean, App.UrlPrincipal, App.UrlPorta);
                bool permitirConferirProduto = false;
                if (!conteudo.Equals(""))
                {
                    // The cast unboxes the object result. A body of JSON null gives null, the
                    // unboxing throws NullReferenceException, and the catch returns false.
                    permitirConferirProduto = (bool)JsonConvert.DeserializeObject(conteudo, typeof(bool));
                }
                return permitirConferirProduto;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends the entry, EAN and unit and returns the server's bool. Every failure path yields
        /// false, exactly like a server answer of false.
        /// </summary>
        public static async Task<bool> VerificaProdutoJaConferidoPreEntradaAsync(int codPreEntrada, string ean, string unidade)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/VerificaProdutoJaConferido?codPreEntrada=" + codPreEntrada.ToString() + "&ean=" + ean + "&unidade=" + unidade, App.UrlPrincipal, App.UrlPorta);
                bool permitirConferirProduto = false;
                if (!conteudo.Equals(""))
                {
                    permitirConferirProduto = (bool)JsonConvert.DeserializeObject(conteudo, typeof(bool));
                }
                return permitirConferirProduto;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Records one counted product line for the entry under the logged-in user. It returns true
        /// only when the server answers true; false covers a server refusal, an empty body and
        /// every exception.
        /// </summary>
        public static async Task<bool> InsereConferenciaProdutoPreEntradaAsync(int codPreEntrada, int idProduto, string ean, double quantidade, string lote, string validade, string identificadorPallet, bool pendenciaShelfLife)
        {
            try
            {
                // double.ToString() follows the current culture, so 2.5 may print as "2,5"; the
                // Replace turns it into "2.5". bool.ToString() gives "True", lowered to "true". A
                // null lote or validade throws at ToString(), and the catch returns false.
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/InsereConferenciaProduto?codPreEntrada=" + codPreEntrada.ToString() + "&idProduto=" + idProduto.ToString() + "&ean=" + ean + "&quantidade=" + quantidade.ToString().Replace(",", ".") + "&lote=" + lote.ToString() + "&validade=" + validade.ToString() + "&codUsuario=" + App.Logado.CodUsuario.ToString() + "&identificadorPallet=" + identificadorPallet + "&pendenciaShelfLife=" + pendenciaShelfLife.ToString().ToLower(), App.UrlPrincipal, App.UrlPorta);
                bool conferenciaInserida = false;
                if (!conteudo.Equals(""))
                {
                    conferenciaInserida = (bool)JsonConvert.DeserializeObject(conteudo, typeof(bool));
                }
                return conferenciaInserida;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The result is declared before the try so that the empty-body path and the catch path
        /// both fall through to the single return with false.
        /// </summary>
        public static async Task<bool> VerificaConferenciaCegaFinalizada(int codPreEntrada)
        {
            bool conferenciaFinalizada = false;

            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/VerificaConferenciaCegaFinalizada?codPreEntrada=" + codPreEntrada.ToString(), App.UrlPrincipal, App.UrlPorta);

                if (!conteudo.Equals(""))
                {
                    conferenciaFinalizada = (bool)JsonConvert.DeserializeObject(conteudo, typeof(bool));
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            return conferenciaFinalizada;
        }

        /// <summary>
        /// Has three outcomes: the server's text, an empty string when the body is empty, and a
        /// fixed Portuguese error text after an exception.
        /// </summary>
        public static async Task<string> FinalizarConferenciaCegaPreEntradaAsync(int codPreEntrada)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/FinalizarConferenciaCegaPreEntrada?codPreEntrada=" + codPreEntrada.ToString() + "&codUsuario=" + App.Logado.CodUsuario.ToString(), App.UrlPrincipal, App.UrlPorta);
                string msgFinalizarConferencia = "";
                if (!conteudo.Equals(""))
                {
                    // The body must be a JSON string literal; a quoted value such as "\"OK\""
                    // becomes OK after deserialization.
                    msgFinalizarConferencia = (string)JsonConvert.DeserializeObject(conteudo, typeof(string));
                }
                return msgFinalizarConferencia;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return "Houve um erro ao tentar Finalizar a Pré-Entrada";
            }
        }

        /// <summary>
        /// Unlike the other checks, this one defaults to true. An empty body or any exception
        /// therefore reports that storage is still pending.
        /// </summary>
        public static async Task<bool> VerificaPendenciaArmazenamento(int codPreEntrada)
        {
            // Starting at true means a network error shows the message and then returns true, so a
            // caller gating on "no pending items" stays blocked instead of proceeding.
            bool pendenciaArmazenamento = true;

            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/VerificaPendenciaArmazenamento?codPreEntrada=" + codPreEntrada.ToString(), App.UrlPrincipal, App.UrlPorta);

                if (!conteudo.Equals(""))
                {
                    pendenciaArmazenamento = (bool)JsonConvert.DeserializeObject(conteudo, typeof(bool));
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            return pendenciaArmazenamento;
        }

        /// <summary>
        /// Mirrors the blind-check finalization above for FinalizarArmazenamento, with the same
        /// fixed error text on exception and an empty string on an empty body.
        /// </summary>
        public static async Task<string> FinalizarArmazenamentoPreEntradaAsync(int codPreEntrada)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/FinalizarArmazenamento?codPreEntrada=" + codPreEntrada.ToString() + "&codUsuario=" + App.Logado.CodUsuario.ToString(), App.UrlPrincipal, App.UrlPorta);
                string msg = "";
                if (!conteudo.Equals(""))
                {
                    msg = (string)JsonConvert.DeserializeObject(conteudo, typeof(string));
                }
                return msg;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return "Houve um erro ao tentar Finalizar a Pré-Entrada";
            }
        }

        /// <summary>
        /// Asks whether the logged-in user may check this entry. Reading App.Logado.CodUsuario
        /// inside the try means a missing login also ends in false.
        /// </summary>
        public static async Task<bool> PermitirUsuarioConferencia(int codPreEntrada)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/PermitirUsuarioConferencia?codPreEntrada=" + codPreEntrada.ToString() + "&codUsuario=" + App.Logado.CodUsuario.ToString(), App.UrlPrincipal, App.UrlPorta);
                bool permitirConferirPreEntrada = false;
                if (!conteudo.Equals(""))
                {
                    permitirConferirPreEntrada = (bool)JsonConvert.DeserializeObject(conteudo, typeof(bool));
                }
                return permitirConferirPreEntrada;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the server's bool for the entry, with false for an empty body, a JSON null body
        /// or any exception.
        /// </summary>
        public static async Task<bool> VerificarAprovacaoShelfLifePreEntrada(int codPreEntrada)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/VerificarAprovacaoShelfLifePreEntrada?codPreEntrada=" + codPreEntrada.ToString(), App.UrlPrincipal, App.UrlPorta);
                bool permitirConferirPreEntrada = false;
                if (!conteudo.Equals(""))
                {
                    permitirConferirPreEntrada = (bool)JsonConvert.DeserializeObject(conteudo, typeof(bool));
                }
                return permitirConferirPreEntrada;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the same permission check as PermitirUsuarioConferencia, against the storage
        /// endpoint, sending the logged-in user's code.
        /// </summary>
        public static async Task<bool> PermitirUsuarioArmazenamento(int codPreEntrada)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/PermitirUsuarioArmazenamento?codPreEntrada=" + codPreEntrada.ToString() + "&codUsuario=" + App.Logado.CodUsuario.ToString(), App.UrlPrincipal, App.UrlPorta);
                bool permitirArmazenarPreEntrada = false;
                if (!conteudo.Equals(""))
                {
                    permitirArmazenarPreEntrada = (bool)JsonConvert.DeserializeObject(conteudo, typeof(bool));
                }
                return permitirArmazenarPreEntrada;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stores one product line at an address through the endpoint ending in Str and returns its
        /// text reply. An empty string comes back both for an empty body and after an exception, so
        /// callers see no difference between the two.
        /// </summary>
        public static async Task<string> GravaArmazenamentoProdutoEntradaAsync(int codPreEntrada, int idProduto, int idEnderecamento, string lote, string ean, DateTime dataValidade, double quantidade, string identificadorPallet)
        {
            try
            {
                // The date is sent as four-digit year, month and day joined by hyphens, regardless
                // of display culture. The quantity gets the same comma-to-dot swap as in
                // InsereConferenciaProdutoPreEntradaAsync.
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/GravaArmazenamentoProdutoEntradaStr?codPreEntrada=" + codPreEntrada.ToString() + "&idProduto=" + idProduto.ToString() + "&idEnderecamento=" + idEnderecamento.ToString() + "&codUsuario=" + App.Logado.CodUsuario.ToString() + "&lote=" + lote + "&ean=" + ean + "&dataValidade=" + dataValidade.ToString("yyyy-MM-dd") + "&quantidade=" + quantidade.ToString().Replace(",", ".") + "&identificadorPallet=" + identificadorPallet, App.UrlPrincipal, App.UrlPorta);
                string armazenado = "";
                if (!conteudo.Equals(""))
                {
                    armazenado = (string)JsonConvert.DeserializeObject(conteudo, typeof(string));
                }
                return armazenado;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Stores a whole pallet at one address, sending only the pallet identifier, the address id
        /// and the logged-in user. The empty-string fallback is the same as in the method above.
        /// </summary>
        public static async Task<string> GravaArmazenamentoProdutoEntradaPorPallet(int codPreEntrada, string identificadorPallet, int idEnderecamento)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/GravaArmazenamentoProdutoEntradaPorPalletStr?codPreEntrada=" + codPreEntrada.ToString() + "&identificadorPallet=" + identificadorPallet + "&idEnderecamento=" + idEnderecamento.ToString() + "&codUsuario=" + App.Logado.CodUsuario.ToString(), App.UrlPrincipal, App.UrlPorta);
                string armazenado = "";
                if (!conteudo.Equals(""))
                {
                    armazenado = (string)JsonConvert.DeserializeObject(conteudo, typeof(string));
                }
                return armazenado;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return "";
            }
        }

        /// <summary>
        /// The query keys are idPreEntrada and idEtiquetaPallet, unlike the codPreEntrada and
        /// identificadorPallet keys of the other methods. Zero is returned for an empty body and
        /// for any failure.
        /// </summary>
        public static async Task<decimal> RetornaQuantidadeDisponivelArmazenamento(int idPreEntrada, int idProduto, string lote, DateTime validade, string idEtiquetaPallet)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/RetornaQuantidadeDisponivelArmazenamento?idPreEntrada=" + idPreEntrada.ToString() + "&idProduto=" + idProduto.ToString() + "&lote=" + lote.ToString() + "&validade=" + validade.ToString("yyyy-MM-dd") + "&idEtiquetaPallet=" + idEtiquetaPallet, App.UrlPrincipal, App.UrlPorta);
                decimal quantidadeDisponivel = 0;

                if (!conteudo.Equals(""))
                {
                    // A JSON number body such as 12.5 becomes 12.5m. Deserializing straight to
                    // decimal keeps the server's digits without passing through double.
                    quantidadeDisponivel = (decimal)JsonConvert.DeserializeObject(conteudo, typeof(decimal));
                }
                return quantidadeDisponivel;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns the user code the server reports for the check. Zero stands for an empty body, a
        /// JSON null body or an exception alike.
        /// </summary>
        public static async Task<int> VerificaUsuarioPrincipalConferencia(int codPreEntrada)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/VerificaUsuarioPrincipalConferencia?codPreEntrada=" + codPreEntrada.ToString(), App.UrlPrincipal, App.UrlPorta);
                int codUsuario = 0;
                if (!conteudo.Equals(""))
                {
                    codUsuario = (int)JsonConvert.DeserializeObject(conteudo, typeof(int));
                }
                return codUsuario;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Does the same as the method above for the storage step, with the same zero fallback.
        /// </summary>
        public static async Task<int> VerificaUsuarioPrincipalArmazenamento(int codPreEntrada)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/VerificaUsuarioPrincipalArmazenamento?codPreEntrada=" + codPreEntrada.ToString(), App.UrlPrincipal, App.UrlPorta);
                int codUsuario = 0;
                if (!conteudo.Equals(""))
                {
                    codUsuario = (int)JsonConvert.DeserializeObject(conteudo, typeof(int));
                }
                return codUsuario;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Posts to the SalvarPendencia endpoint, sending the logged-in user as
        /// idUsuarioConferencia. It returns true only when the server confirms.
        /// </summary>
        public static async Task<bool> GeraPendenciaAnalista(int codPreEntrada, string descricao)
        {
            try
            {
                // The description text is escaped by Util.SendRequest, so free text with '&' or
                // '#' is sent whole.
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/SalvarPendencia?codPreEntrada=" + codPreEntrada.ToString() + "&descricao=" + descricao + "&idUsuarioConferencia=" + App.Logado.CodUsuario.ToString(), App.UrlPrincipal, App.UrlPorta);
                bool pendenciaInserida = false;
                if (!conteudo.Equals(""))
                {
                    pendenciaInserida = (bool)JsonConvert.DeserializeObject(conteudo, typeof(bool));
                }
                return pendenciaInserida;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the server's bool for whether this lot already exists for the product in the
        /// entry. Every failure path yields false.
        /// </summary>
        public static async Task<bool> VerificaLoteExistenteConferenciaCega(int codPreEntrada, int idProduto, string lote)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/VerificaLoteExistenteConferenciaCega?codPreEntrada=" + codPreEntrada.ToString() + "&idProduto=" + idProduto.ToString() + "&lote=" + lote, App.UrlPrincipal, App.UrlPorta);
                bool loteExistente = false;
                if (!conteudo.Equals(""))
                {
                    loteExistente = (bool)JsonConvert.DeserializeObject(conteudo, typeof(bool));
                }
                return loteExistente;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// As in VerificaConferenciaCegaFinalizada, the result starts at false outside the try, so
        /// an empty body and an exception both fall through to false.
        /// </summary>
        public static async Task<bool> VerificaIdentificadorPalletExistenteConferenciaCega(int codPreEntrada, string identificadorPallet)
        {
            bool loteIdentificadorPallet = false;

            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/VerificaIdentificadorPalletExistenteConferenciaCega?codPreEntrada=" + codPreEntrada.ToString() + "&identificadorPallet=" + identificadorPallet, App.UrlPrincipal, App.UrlPorta);

                if (!conteudo.Equals(""))
                {
                    loteIdentificadorPallet = (bool)JsonConvert.DeserializeObject(conteudo, typeof(bool));
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            return loteIdentificadorPallet;
        }

        /// <summary>
        /// Lists the lot and expiry lines of one product in the entry, using the same empty-list
        /// fallback as the other list methods.
        /// </summary>
        public static async Task<List<PreEntradaProdutoGalrivan>> ListaPreEntradaProdutoLoteValidadeArmazenamento(int codPreEntrada, int codProduto)
        {
            try
            {
                var conteudo = await Util.SendRequest($"PreEntradaGalrivan/ListaPreEntradaProdutoLoteValidadeArmazenamento?codPreEntrada=" + codPreEntrada.ToString() + "&codProduto=" + codProduto.ToString(), App.UrlPrincipal, App.UrlPorta);
                var dados = new List<PreEntradaProdutoGalrivan>();
                if (!conteudo.Equals(""))
                {
                    dados = JsonConvert.DeserializeObject<List<PreEntradaProdutoGalrivan>>(conteudo);
                }
                return dados;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return new List<PreEntradaProdutoGalrivan>();
            }
        }
        #endregion Pré Entradas

        /// <summary>
        /// This method and those below have no try/catch, so network and JSON errors reach the
        /// caller. An empty body yields a new default PreEntradaGalrivan, not null.
        /// </summary>
        public static async Task<PreEntradaGalrivan> DetalheAsync(int codPreEntrada)
        {
            var conteudo = await Util.SendRequest($"PreEntradaGalrivan/Detalhe?codPreEntrada=" + codPreEntrada.ToString(), App.UrlPrincipal, App.UrlPorta);
            var dados = new PreEntradaGalrivan();
            if (!conteudo.Equals(""))
            {
                // A body of JSON null replaces the default object with null, so callers may still
                // receive null here.
                dados = JsonConvert.DeserializeObject<PreEntradaGalrivan>(conteudo);
            }
            return dados;
        }

        public static async Task<List<ConferenciaProdutoEntradaGalrivan>> ListarConferenciasFeitasAsync(int codPreEntrada)
        {
            var conteudo = await Util.SendRequest($"PreEntradaGalrivan/ListarConferenciasFeitas?codPreEntrada=" + codPreEntrada.ToString(), App.UrlPrincipal, App.UrlPorta);
            var dados = new List<ConferenciaProdutoEntradaGalrivan>();
            if (!conteudo.Equals(""))
            {
                // A body starting with ERRO in any letter case, such as "Erro: ...", is thrown as
                // an Exception whose message is the whole body. The check runs before
                // deserializing because such text is not JSON.
                if (conteudo.ToUpper().StartsWith("ERRO"))
                {
                    throw new Exception(conteudo);
                }
                else
                {
                    dados = JsonConvert.DeserializeObject<List<ConferenciaProdutoEntradaGalrivan>>(conteudo);
                }
            }
            return dados;
        }

        /// <summary>
        /// Returns the server's text for the deletion, or an empty string for an empty body.
        /// Request and JSON errors propagate to the caller.
        /// </summary>
        public static async Task<string> ExcluirConferencia(int idConferencia)
        {
            var conteudo = await Util.SendRequest($"PreEntradaGalrivan/ExcluirConferencia?idConferencia=" + idConferencia.ToString(), App.UrlPrincipal, App.UrlPorta);
            string msg = "";
            if (!conteudo.Equals(""))
            {
                msg = (string)JsonConvert.DeserializeObject(conteudo, typeof(string));
            }
            return msg;
        }

        public static async Task<int> ObterIdEntradaVinculadaItemSaidaAsync(int idPreSaidaItem)
        {
            // The id is boxed and formatted into the query with string.Format instead of
            // concatenation.
            string str = await Util.SendRequest(string.Format("PreEntradaGalrivan/ObterIdEntradaVinculadaItemSaida?idPreSaidaItem={0}", (object)idPreSaidaItem), App.UrlPrincipal, App.UrlPorta);
            // There is no empty-body check here. A body of "\"15\"" deserializes to "15" and
            // converts to 15, a null string converts to 0, and non-numeric text throws
            // FormatException to the caller.
            return Convert.ToInt32(JsonConvert.DeserializeObject<string>(str));
        }
    }
}
