/*
 * Handles user lookups at login. Detalhe first clears the local request log, ignoring any failure
 * there. It then sends the login, password, Android id and device name to Usuario/Detalhe and
 * deserializes the Usuario reply. VerificaClienteEcommerceAsync returns the server's boolean.
 */
using AppWms;
using AppWms.Models;
using AppWms.Servicos;
using BeanWms.ClassesBean;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FenreNix.Ws
{
    public class UsuarioWs
    {
        public static async Task<Usuario> Detalhe(string login, string senha)
        {
            Usuario obj = new Usuario();

            try
            {
                // Log clearing is best-effort. Delete failures are swallowed by the inner catch,
                // and constructor or Dispose failures by the outer one, so login always proceeds.
                LogRequisicaoDb logWs = new LogRequisicaoDb();
                try
                {
                    logWs.Delete();
                }
                catch
                {
                }
                logWs.Dispose();
            }
            catch
            {
            }

            try
            {
                // IConfig comes from the platform implementation registered with
                // DependencyService. If none is registered, the resulting exception is caught
                // below and shown.
                string androidId = DependencyService.Get<IConfig>().AndroidID;
                // DeviceInfo.Name is the device's user-visible name from Xamarin.Essentials.
                string deviceModel = DeviceInfo.Name;
                string uri = $"Usuario/Detalhe?Login={login}&senha={senha}&idandroid={androidId}&nomeaparelho={deviceModel}";
                string response = await Util.SendRequest(uri, App.UrlPrincipal, App.UrlPorta);
                obj = JsonConvert.DeserializeObject<Usuario>(response);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            // Returns the empty Usuario created at the start when the call fails, or null when the
            // body is empty or "null".
            return obj;
        }

        public async Task<bool> VerificaClienteEcommerceAsync()
        {
            try
            {
                string uri = $"Cliente/VerificaClienteEcommerce";
                string response = await Util.SendRequest(uri, App.UrlPrincipal, App.UrlPorta);
                bool retorno = false;
                // An empty reply and any failure both yield false.
                if (!response.Equals(""))
                {
                    retorno = JsonConvert.DeserializeObject<bool>(response);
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
