/*
 * Fetches the company details from the Empresa/Detalhe path, showing the error and returning a new
 * Empresa if that fails. Afterwards, whatever the fetch outcome, it creates a LogRequisicaoDb,
 * calls Delete, ignores any exception from it and disposes the instance.
 */
using AppWms.Models;
using BeanWms.ClassesBean;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace FenreNix.Ws
{
    public class EmpresaWs
    {
        public static async Task<Empresa> Detalhe()
        {
            Empresa empresa = new Empresa();

            try
            {
                HttpClient client1 = new HttpClient();

                string IPHTTPS = App.UrlPrincipal.Replace("http://", "");
                string URL_WS = "/Empresa/Detalhe";
                empresa = JsonConvert.DeserializeObject<Empresa>(await Util.SendRequest(URL_WS, App.UrlPrincipal, App.UrlPorta));
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }

            var dapper = new LogRequisicaoDb();
            try
            {
                dapper.Delete();
            }
            catch { }
            dapper.Dispose();

            return empresa;
        }


    }
}
