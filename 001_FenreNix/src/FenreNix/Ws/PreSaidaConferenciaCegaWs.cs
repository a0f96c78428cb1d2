/*
 * Wraps the server endpoints for the blind conference of a pre-exit as static async calls. Each
 * method builds a relative path with query parameters, sends it through Util.SendRequest to
 * App.UrlPrincipal on App.UrlPorta, and turns the text reply into a typed value with Json.NET. The
 * first seven methods keep a neutral default (empty list, 0, false or "") when the reply is empty.
 * They also catch any exception, show it with Util.ExibeMensagem and return a default, so the
 * caller never sees the exception itself. The last four have no catch and let transport and
 * parsing errors reach the caller; three of them also throw on a reply containing "ERRO". Every
 * call that sends App.Logado.CodUsuario needs a logged-in user, because that property is read
 * while the path is built.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Collections.Generic;
using AppWms.Classes.Galrivan;
using FenreNix.Models.DTOsProcedimentos;
using FenreNix.Classes.Galrivan;

namespace FenreNix.Ws
{
    public class PreSaidaConferenciaCegaWs
    {
        /// <summary>
        /// Fetches the pre-exits awaiting blind conference. An empty reply and a failed call both
        /// give an empty list, so the caller sees the same result in both cases.
        /// </summary>
        public static async Task<List<PreSaidaGalrivan>> ListaPreSaidaPendenteConferenciaCegaAsync()
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/ListaPreSaidaPendenteConferenciaCega", App.UrlPrincipal, App.UrlPorta);

                var model = new List<PreSaidaGalrivan>();

                // A null reply would throw on Equals here and end in the catch below, like any
                // other failure.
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
        /// Lists the products of one pre-exit for conference, sending the logged user's code with
        /// it. If App.Logado is null, reading CodUsuario throws inside the try, and the method
        /// returns an empty list after showing the error.
        /// </summary>
        public static async Task<List<PreSaidaProdutoGalrivan>> ListaPreSaidaProdutoConferenciaCegaAsync(int codPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/ListaPreSaidaProdutoConferenciaCega?codPreSaida=" + codPreSaida + "&codUsuario=" + App.Logado.CodUsuario, App.UrlPrincipal, App.UrlPorta);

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
        /// Returns the main user code the server reports for this conference. The value is 0 both
        /// for an empty reply and for any failure, so the value alone cannot tell those cases
        /// apart.
        /// </summary>
        public static async Task<int> VerificaUsuarioPrincipalConferenciaCegaAsync(int codPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/VerificaUsuarioPrincipalConferenciaCega?codPreSaida=" + codPreSaida, App.UrlPrincipal, App.UrlPorta);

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
        /// Returns the server's permission flag for the logged user on this conference. False
        /// covers a negative answer, an empty reply and an exception alike.
        /// </summary>
        public static async Task<bool> PermitirUsuarioConferenciaCegaAsync(int codPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/PermitirUsuarioConferenciaCega?codPreSaida=" + codPreSaida + "&codUsuario=" + App.Logado.CodUsuario, App.UrlPrincipal, App.UrlPorta);

                bool notExistsErrorPermitirUsuarioConferenciaCega = false;

                if (!response.Equals(""))
                {
                    notExistsErrorPermitirUsuarioConferenciaCega = JsonConvert.DeserializeObject<bool>(response);
                }

                return notExistsErrorPermitirUsuarioConferenciaCega;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Records one counted product, with its EAN, lot, validity and pallet, for the logged user
        /// and returns the server's flag. An empty reply gives false, and so does an exception,
        /// after the error is shown.
        /// </summary>
        public static async Task<bool> InsereConferenciaProdutoAsync(int codPreSaida, int idProduto, string ean, double quantidade, string lote, string validade, string identificadorPallet)
        {
            try
            {
                // The quantity is formatted with the current culture and then any comma is
                // replaced by a dot, so the server always gets a dot decimal separator. For
                // example, 2,5 under a comma-decimal culture is sent as 2.5. Lot, validity and
                // pallet id are escaped by Util.SendRequest, '&' and '=' included.
                var response = await Util.SendRequest("PreSaidaGalrivan/InsereConferenciaProduto?codPreSaida=" + codPreSaida + "&idProduto=" + idProduto + "&ean=" + ean + "&quantidade=" + quantidade.ToString().Replace(",", ".") +
                    "&lote=" + lote + "&validade=" + validade + "&codUsuario=" + App.Logado.CodUsuario + "&identificadorPallet=" + identificadorPallet, App.UrlPrincipal, App.UrlPorta);

                bool InseriuConferencia = false;

                if (!response.Equals(""))
                {
                    InseriuConferencia = JsonConvert.DeserializeObject<bool>(response);
                }
                return InseriuConferencia;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the server's divergence flag for the conference. An empty reply or a failed call
        /// gives false, the same value as an answer of no divergence.
        /// </summary>
        public static async Task<bool> VerificaDivergenciaConferenciaCegaAsync(int codPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/VerificaDivergenciaConferenciaCega?codPreSaida=" + codPreSaida, App.UrlPrincipal, App.UrlPorta);

                bool existeDivergencia = false;

                if (!response.Equals(""))
                {
                    existeDivergencia = JsonConvert.DeserializeObject<bool>(response);
                }

                return existeDivergencia;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Closes the conference with the number of volumes. qtdVolumes is unsigned, so a negative
        /// count cannot be passed. An empty reply gives "".
        /// </summary>
        public static async Task<string> FinalizarConferenciaCegaAsync(int codPreSaida, uint qtdVolumes)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/FinalizarConferenciaCega?codPreSaida=" + codPreSaida + "&codUsuario=" + App.Logado.CodUsuario + "&qtdVolumes=" + qtdVolumes, App.UrlPrincipal, App.UrlPorta);

                var consistenciaFinalizaInvetario = "";

                if (!response.Equals(""))
                {
                    consistenciaFinalizaInvetario = JsonConvert.DeserializeObject<string>(response);
                }
                return consistenciaFinalizaInvetario;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                // The error is shown and also returned, so a non-empty result can be either a
                // server message or this exception text.
                return ex.Message;
            }
        }

        /// <summary>
        /// Unlike the methods above, nothing is caught here: transport and JSON errors reach the
        /// caller.
        /// </summary>
        public static async Task<string> PermitirUsuarioFinalizarConferenciaCegaAsync(int codPreSaida)
        {
            var response = await Util.SendRequest("PreSaidaGalrivan/PermitirUsuarioFinalizarConferenciaCega?codPreSaida=" + codPreSaida + "&codUsuario=" + App.Logado.CodUsuario, App.UrlPrincipal, App.UrlPorta);

            var errors = "";
            if (!response.Equals(""))
            {
                // The test is case-sensitive and runs on the raw reply before parsing. For
                // example, a reply "ERRO: x" is thrown whole as the exception message, while a
                // reply using "erro" in lower case goes on to be parsed as a JSON string.
                if (response.Contains("ERRO"))
                {
                    throw new Exception(response);
                }

                errors = JsonConvert.DeserializeObject<string>(response);
            }
            return errors;
        }

        /// <summary>
        /// Returns the pallets of the pre-exit that have separation, ready for conference. There is
        /// no catch and no empty-reply check before the parse.
        /// </summary>
        public static async Task<List<PalletPreSaida>> ListarPalletsComSeparacaoParaConferenciaAsync(int saidaCodigo)
        {
            var response = await Util.SendRequest($"PreSaidaGalrivan/ListarPalletsComSeparacaoParaConferencia?codPreSaida={saidaCodigo}",
                                                  App.UrlPrincipal,
                                                  App.UrlPorta);

            // The reply is upper-cased first, so "erro" in any letter case throws. A null reply
            // would instead throw on ToUpper.
            if (response.ToUpper().Contains("ERRO"))
            {
                throw new Exception(response);
            }

            var pallets = JsonConvert.DeserializeObject<List<PalletPreSaida>>(response);

            return pallets;
        }

        /// <summary>
        /// Deletes one recorded conference and returns the server's string. With no error check and
        /// no catch, a reply that is not a JSON string makes the parse throw to the caller.
        /// </summary>
        public static async Task<string> ExcluirConferenciaAsync(Int32 idConferencia)
        {
            var response = await Util.SendRequest($"PreSaidaGalrivan/ExcluirConferencia?idConferencia={idConferencia}",
                                                  App.UrlPrincipal,
                                                  App.UrlPorta);

            return JsonConvert.DeserializeObject<string>(response);
        }

        public static async Task<List<ConferenciaProdutoPreSaida>> ListarConferenciasFeitasAsync(int saidaCodigo, string identPallet)
        {
            var response = await Util.SendRequest($"PreSaidaGalrivan/ListarConferenciasFeitas" +
                                                  $"?codPreSaida={saidaCodigo}" +
                                                  $"&identPallet={identPallet}",
                                                  App.UrlPrincipal,
                                                  App.UrlPorta);

            // The error test is skipped for replies that begin with "[" after leading whitespace,
            // so a JSON array is still parsed even if a field holds the word. For example, "
            // [{\"Obs\":\"erro\"}]" is parsed, while "Erro ao listar" throws.
            if (response.ToUpper().Contains("ERRO") && !response.TrimStart().StartsWith("["))
            {
                throw new Exception(response);
            }

            var conferenciaFeitas = JsonConvert.DeserializeObject<List<ConferenciaProdutoPreSaida>>(response);

            return conferenciaFeitas;
        }
    }
}
