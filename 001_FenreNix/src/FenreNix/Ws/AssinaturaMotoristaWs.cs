/*
 * Posts a driver's signature image for a romaneio id. The id, driver document and driver name
 * travel in the query string, and the image bytes travel as a base64 text field of a multipart
 * form. It returns true only on a success status code. Any failure, whether reading the stream or
 * sending, becomes false with no message shown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace FenreNix.Ws
{
    public class AssinaturaMotoristaWs
    {
        public static async Task<bool> SalvarImagemAssinaturaMotorista(int idRomaneio, System.IO.Stream imgAssinaturaStream, string documentoMotorista, string nomeMotorista)
        {
            try
            {
                string parametros = $"idRomaneio={idRomaneio}";
                parametros += "&documentoMotorista=" + documentoMotorista;
                parametros += "&nomeMotorista=" + nomeMotorista;

                Byte[] imgByte = null;
                using (var ms = new System.IO.MemoryStream())
                {
                    // CopyTo starts at the stream's current position, so a stream that has already
                    // been read to its end sends an empty image.
                    imgAssinaturaStream.CopyTo(ms);
                    imgByte = ms.ToArray();
                

                    string strImgBase64 = Convert.ToBase64String(imgByte);
                    MultipartFormDataContent multiContent = new MultipartFormDataContent
                    {
                        { new StringContent(strImgBase64), "imagemAssinatura64" }
                    };

                    HttpClient client1 = new HttpClient();
                    string IPHTTPS = App.UrlPrincipal.Replace("http://", "");
                    string URL_WS = "http://" + IPHTTPS + "/Romaneio/SalvarImagemAssinaturaMotorista?" + parametros;

                    var responseTask = await client1.PostAsync(Uri.EscapeUriString(URL_WS), multiContent);
                    if (responseTask.IsSuccessStatusCode)
                        return true;

                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
