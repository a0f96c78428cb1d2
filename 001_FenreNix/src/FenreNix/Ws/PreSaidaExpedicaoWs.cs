/*
 * Wraps the server endpoints for the expedition of a pre-exit: listing pending pre-exits and their
 * volumes, checking the main user and permission, checking that a volume belongs to the pre-exit,
 * updating one volume at a time and finishing. Each method sends a relative path with query
 * parameters through Util.SendRequest to App.UrlPrincipal on App.UrlPorta. It parses the text
 * reply with Json.NET and keeps a default (empty list, 0, false or "") when the reply is empty.
 * Every method catches exceptions. All but the last show the error with Util.ExibeMensagem and
 * return their default, while FinalizarExpedicaoAsync returns the exception text without showing
 * it. Calls that include App.Logado.CodUsuario need a logged-in user.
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
    public class PreSaidaExpedicaoWs
    {
        /// <summary>
        /// Lists pre-exits awaiting expedition. An empty reply and a failed call both give an empty
        /// list.
        /// </summary>
        public static async Task<List<PreSaidaGalrivan>> ListaPreSaidaPendenteExpedicaoAsync()
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/ListaPreSaidaPendenteExpedicao", App.UrlPrincipal, App.UrlPorta);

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
        /// Lists the volumes of one pre-exit. Only the pre-exit code is sent, with no user code,
        /// unlike the permission and update calls.
        /// </summary>
        public static async Task<List<VolumeExpedicaoGalrivan>> ListaPreSaidaVolumeExpedicaoAsync(int codPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/ListaPreSaidaVolumeExpedicao?codPreSaida=" + codPreSaida, App.UrlPrincipal, App.UrlPorta);

                var model = new List<VolumeExpedicaoGalrivan>();

                if (!response.Equals(""))
                {
                    model = JsonConvert.DeserializeObject<List<VolumeExpedicaoGalrivan>>(response);
                }
                return model;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return new List<VolumeExpedicaoGalrivan>();
            }
        }

        /// <summary>
        /// Returns the main user code the server reports for the expedition, or 0 for an empty
        /// reply or any failure.
        /// </summary>
        public static async Task<int> VerificaUsuarioPrincipalExpedicaoAsync(int codPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/VerificaUsuarioPrincipalExpedicao?codPreSaida=" + codPreSaida, App.UrlPrincipal, App.UrlPorta);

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
        /// Returns the server's permission flag for the logged user. False also stands for an empty
        /// reply or an exception.
        /// </summary>
        public static async Task<bool> PermitirUsuarioExpedicaoAsync(int codPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/PermitirUsuarioExpedicao?codPreSaida=" + codPreSaida + "&codUsuario=" + App.Logado.CodUsuario, App.UrlPrincipal, App.UrlPorta);

                bool notExistsErrorPermitirUsuarioExpedicao = false;

                if (!response.Equals(""))
                {
                    notExistsErrorPermitirUsuarioExpedicao = JsonConvert.DeserializeObject<bool>(response);
                }

                return notExistsErrorPermitirUsuarioExpedicao;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the server's flag for whether the volume id belongs to the pre-exit. A negative
        /// answer, an empty reply and an error all give false.
        /// </summary>
        public static async Task<bool> VerificaVolumePertencePreSaidaAsync(int codPreSaida, int idVolume)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/VerificaVolumePertencePreSaida?codPreSaida=" + codPreSaida + "&idVolume=" + idVolume, App.UrlPrincipal, App.UrlPorta);

                bool notExistsErrorVolume = false;

                if (!response.Equals(""))
                {
                    notExistsErrorVolume = JsonConvert.DeserializeObject<bool>(response);
                }

                return notExistsErrorVolume;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends the volume, the pre-exit and the logged user's code, and returns the server's
        /// flag. An exception is shown and gives false.
        /// </summary>
        public static async Task<bool> AtualizaExpedicaoVolumeAsync(int codPreSaida, int idVolume)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/AtualizaExpedicaoVolume?idVolume=" + idVolume + "&codPreSaida=" + codPreSaida + "&codUsuario=" + App.Logado.CodUsuario, App.UrlPrincipal, App.UrlPorta);

                bool notExistsErrorExpedicaoAtualizada = false;

                if (!response.Equals(""))
                {
                    notExistsErrorExpedicaoAtualizada = JsonConvert.DeserializeObject<bool>(response);
                }

                return notExistsErrorExpedicaoAtualizada;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Finishes the expedition for the logged user and returns the server's message string, or
        /// "" for an empty reply.
        /// </summary>
        public static async Task<string> FinalizarExpedicaoAsync(int codPreSaida)
        {
            try
            {
                var response = await Util.SendRequest("PreSaidaGalrivan/FinalizarExpedicao?codPreSaida=" + codPreSaida + "&codUsuario=" + App.Logado.CodUsuario, App.UrlPrincipal, App.UrlPorta);

                var consistenciaFinalizaInvetario = "";

                if (!response.Equals(""))
                {
                    consistenciaFinalizaInvetario = JsonConvert.DeserializeObject<string>(response);
                }
                return consistenciaFinalizaInvetario;
            }
            catch (Exception ex)
            {
                // The error is not shown here. The caller receives ex.Message in the same place as
                // a server message, with nothing to mark it as a failure.
                return ex.Message;
            }
        }

    }
}
