/*
 * Static helpers for a Xamarin.Forms client of an HTTP web service, covering requests, dialogs,
 * navigation and input checks. SendRequest and PostRequest build the URL from a base address and
 * optional port and write send, return and error entries through LogRequisicaoDb, all carrying one
 * Guid hash. They return the response text, or the exception message instead of throwing. Many
 * methods read or change shared static App state: UrlPrincipal, UrlPorta, Logado and
 * VersaoAppValidada. VerificaEnderecoServidor fills the address from a local record, and
 * ObterValidacaoVersaoAplicacao calls it before asking the server to check the app version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using AppWms.Classes;
using AppWms.Models;
using FenreNix.Models.DTOsProcedimentos;
using AppWms.Servicos;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FenreNix
{
    public class Util
    {
        public static string EnderecoMac { get; set; }
        /**
         * Metodo estatico para enviar uma request ao servidor, recebendo o nome da acao
         * sua url e porta (caso necessario)
         */
        public static async Task<string> SendRequest(string acao, string urlPrincipal, string porta)
        {
            // Both log objects are created before the try so the catch block can still write an
            // error entry; when the failure comes after the send entry, the error entry keeps that
            // entry's hash.
            LogRequisicaoDb logRequisicaoDb = new LogRequisicaoDb();
            LogRequisicao logRequisicao = new LogRequisicao();

            try
            {
                // Only an action containing '?' is rewritten: its values are escaped, and
                // idUserAuto is added when a user is logged in.
                TratarCaracteresEspeciais(ref acao);

                string urlCompleta = urlPrincipal;

                if (porta != null && porta != "")
                    urlCompleta = "http://" + urlCompleta.Replace("http://", "") + ":" + porta + "/" + acao;
                else
                    urlCompleta = "http://" + urlCompleta.Replace("http://", "") + "/" + acao;
                /* Inicializamos o objeto HttpClient da biblioteca .NET */
                string url = Uri.EscapeUriString(urlCompleta);
                HttpClient httpClient = new HttpClient();
                // When the 20 seconds run out the call throws, so a timeout ends in the catch
                // block and its message is returned.
                httpClient.Timeout = TimeSpan.FromSeconds(20);
                /* No processo sendRequest fizemos o método assíncrono através da keyword
                 * async, na assinatura do método, é obrigatório utilizar o await antes
                 * do método assíncrono que queremos atribuir ao content, neste caso
                 * utilizaremos a api GetStringAsync do próprio HttpClient para chamar
                 */

                #region Log Envio
                //Log de Envio
                logRequisicao.DataHora = DateTime.Now;
                // The send entry stores the URL as it was before the hash parameter is appended.
                logRequisicao.Conteudo = url;
                // The same Guid is sent to the server as the hash query parameter and stays on the
                // object for the return or error entry.
                logRequisicao.Hash = System.Guid.NewGuid().ToString();
                logRequisicao.Tipo = "Envio";

                //Adicionar Guid a url
                if (url.IndexOf("?") >= 0)
                    url = url + "&hash=" + logRequisicao.Hash;
                else
                    url = url + "?hash=" + logRequisicao.Hash;

                // The send entry is written before the call, so it exists even when the request
                // fails or hangs until the timeout.
                logRequisicaoDb.Insert(logRequisicao);
                #endregion

                // GetStringAsync throws for a non-success status code, so HTTP errors also go to
                // the catch block rather than returning a body.
                var content = await httpClient.GetStringAsync(url);

                #region Log Retorno
                //Log de Retorno
                logRequisicao.DataHora = DateTime.Now;
                // The same object is reused, so the return entry keeps the send entry's hash and
                // only the time, content and type change.
                logRequisicao.Conteudo = content;

                // Stored content is cut to its first 200 characters; the full response is still
                // returned to the caller.
                if (logRequisicao.Conteudo.Length > 200)
                    logRequisicao.Conteudo = logRequisicao.Conteudo.Substring(0, 200);

                logRequisicao.Tipo = "Retorno";
                logRequisicaoDb.Insert(logRequisicao);
                logRequisicaoDb.Dispose();
                #endregion

                /* Chamamos o método assíncrono e atribuímos o resultado a string content */
                return content;
            }
            catch (Exception ex)
            {
                logRequisicao.DataHora = DateTime.Now;
                logRequisicao.Conteudo = ex.Message;

                if (logRequisicao.Conteudo.Length > 200)
                    logRequisicao.Conteudo = logRequisicao.Conteudo.Substring(0, 200);

                logRequisicao.Tipo = "Erro Retorno";
                logRequisicaoDb.Insert(logRequisicao);
                logRequisicaoDb.Dispose();

                // Callers receive the exception text in place of a response body and can only tell
                // the two apart by content; for example, a JSON parse of it throws.
                return ex.Message;
            }
        }

        /// <summary>
        /// Percent-escapes each parameter value of an action. Trace of
        /// "Item/Busca?cod=A&amp;B&amp;x=1": the pieces are "cod=A", "B" and "x=1"; "B" joins back
        /// to give "cod=A&amp;B"; the value "A&amp;B" becomes "A%26B"; the result is
        /// "Item/Busca?cod=A%26B&amp;x=1".
        /// </summary>
        private static void TratarCaracteresEspeciais(ref string query)
        {
            // Without '?' the string is left as is, so neither escaping nor idUserAuto is applied.
            if (!query.Contains("?"))
                return;

            // A piece without '=' is the rest of the value before it, cut at an '&' that the
            // value held, so it is joined back and escaped with it.
            var querys = new List<string>();
            foreach (string parte in query.Substring(query.IndexOf("?") + 1).Split('&'))
            {
                // A first piece with no '=' has nothing to join to and stays as its own entry; its
                // nome is then empty, and the whole piece is escaped as the value.
                if (querys.Count > 0 && !parte.Contains("="))
                    querys[querys.Count - 1] += "&" + parte;
                else
                    querys.Add(parte);
            }

            // urlTratada keeps everything up to and including the first '?'.
            string urlTratada = query.Substring(0, query.IndexOf("?") + 1);
            string parametrosTratados = "";
            foreach (string querySplit in querys)
            {
                // nome keeps its '=' and valor takes everything after the first '=', so any later
                // '=' is escaped as part of the value.
                string nome = querySplit.Substring(0, querySplit.IndexOf("=") + 1);
                string valor = querySplit.Substring(querySplit.IndexOf("=") + 1);

                // Values CheckDate accepts are kept as they are; "01/02/2020" keeps its slashes,
                // while "a b" becomes "a%20b".
                if (!CheckDate(valor))
                    valor = Uri.EscapeDataString(valor);

                // Every parameter gets a leading '&'; the first one is dropped by Substring(1)
                // when the result is assembled.
                parametrosTratados = parametrosTratados + "&" + nome + valor;
            }

            // The logged user's CodUsuario is added as the idUserAuto parameter on every rewritten
            // action.
            if (App.Logado != null)
            {
                parametrosTratados += parametrosTratados.Length > 0 ? "&" : "?";
                parametrosTratados += string.Format("idUserAuto={0}", App.Logado.CodUsuario);
            }

            query = urlTratada + parametrosTratados.Substring(1);
        }

        /// <summary>
        /// TryParse leaves the out value at 0 when it fails, so null, empty, negative, non-numeric
        /// or too-large input all give 0.
        /// </summary>
        public static uint UInt(string value)
        {
            uint vlrIntPositivo = 0;
            uint.TryParse(value, out vlrIntPositivo);
            return vlrIntPositivo;
        }

        public static void ExibeMensagem(string titulo, string mensagem)
        {
            // Not awaited: this returns as soon as the alert is requested, and the caller goes on
            // while it is still shown.
            Application.Current.MainPage.DisplayAlert(titulo, mensagem, "Ok");
        }
        public static async Task ExibeMensagemAsync(string titulo, string mensagem)
        {
            // Completes only after the user dismisses the alert.
            await Application.Current.MainPage.DisplayAlert(titulo, mensagem, "Ok");
        }
        public static async Task<bool> ObterDecisaoUsuario(string titulo, string mensagem, string sim, string nao)
        {
            // True when the sim button is tapped, false for nao.
            return await Application.Current.MainPage.DisplayAlert(titulo, mensagem, sim, nao);
        }

        /// <summary>
        /// Accepts '/', '.' or '-' as separators and calls DateTime.Parse, which uses the current
        /// culture; text with fewer than three parts throws on arrDate[2] and gives false.
        /// </summary>
        public static Boolean CheckDate(String date)
        {
            try
            {
                if (string.IsNullOrEmpty(date))
                    return false;

                string strDate = date.Replace("/", "-").Replace(".", "-");
                string[] arrDate = strDate.Split('-');
                // A four-character third part means day-month-year, which is reordered;
                // "31.12.2021" becomes "2021-12-31", while "2021-12-31" has third part "31" and is
                // parsed unchanged.
                if (arrDate[2].Length == 4)
                    strDate = arrDate[2] + "-" + arrDate[1] + "-" + arrDate[0];
                //se a data receber qualquer resultado na variavel que ela criarà são datas corretas
                DateTime DataTest = DateTime.Parse(strDate);
                return true;
            }
            catch
            {//se cair na exeção é por que a data está incorreta
                return false;
            }
        }

        /// <summary>
        /// Uses the same normalisation as CheckDate but returns the reordered text: "05/03/2021"
        /// gives "2021-03-05". Null, empty or unparseable input comes back unchanged.
        /// </summary>
        public static string ConverteDataFormatoAmericano(String date)
        {
            try
            {
                if (string.IsNullOrEmpty(date))
                    return date;

                string strDate = date.Replace("/", "-").Replace(".", "-");
                string[] arrDate = strDate.Split('-');
                if (arrDate[2].Length == 4)
                    strDate = arrDate[2] + "-" + arrDate[1] + "-" + arrDate[0];
                //se a data receber qualquer resultado na variavel que ela criarà são datas corretas
                DateTime DataTest = DateTime.Parse(strDate);
                return strDate;
            }
            catch
            {//se cair na exeção é por que a data está incorreta
                return date;
            }
        }

        /// <summary>
        /// Unsigned types pass at once; anything else passes if its text parses as ulong, so 5 and
        /// "0" are true while -1, "1.5" and "abc" are false.
        /// </summary>
        public static bool IsNumericInteiroPositivo(object Expression)
        {
            if (Expression == null || Expression is DateTime)
                return false;

            if (Expression is ushort || Expression is uint || Expression is ulong)
                return true;

            try
            {
                if (Expression is string)
                    ulong.Parse(Expression as string);
                else
                    ulong.Parse(Expression.ToString());

                return true;
            }
            catch { } // VB6 value is not numeric
            return false;
        }



        /// <summary>
        /// Zero counts as positive. Doubles are compared directly; other values go through
        /// double.Parse of their text, which uses the current culture's decimal separator.
        /// </summary>
        public static bool IsNumericPositivo(object Expression)
        {
            if (Expression == null || Expression is DateTime)
                return false;

            if (Expression is Double)
                return (double)Expression >= 0;

            double n = 0.0;

            try
            {
                if (Expression is string)
                    n = Double.Parse(Expression as string);
                else
                    n = double.Parse(Expression.ToString());
                if (n < 0)
                    return false;

                return true;
            }
            catch { } // VB6 value is not numeric
            return false;
        }

        /// <summary>
        /// Blocks the calling thread until SendRequest finishes. An empty reply gives false, and so
        /// does any reply that is not a JSON boolean, such as a returned error message, because the
        /// parse throws and the catch returns false.
        /// </summary>
        public static bool VerificaSistemaOperacional(String ip, String porta = "")
        {
            try
            {
                String resultado = "";
                bool SO = false;
                string endereco = ip.Replace("http://", "");

                // SendRequest runs on a started task and its Result is read there, while the
                // caller waits on t.
                Task t = new Task(() =>
                {
                    resultado = Util.SendRequest("Home/VerificaSistemaOperacional", "http://" + endereco, porta).Result;
                });
                t.Start();
                t.Wait();
                if (!resultado.Equals(""))
                {
                    SO = JsonConvert.DeserializeObject<bool>(resultado);
                }

                return SO;

            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Expects a JSON string with the server time. An empty reply leaves dataStr empty, and
        /// DateTime.Parse then throws; that case and any error text fall back to the device clock.
        /// </summary>
        public static async Task<DateTime> DataHoraServidor()
        {
            try
            {
                string resultado = await SendRequest("Util/DataHoraServidor", App.UrlPrincipal, App.UrlPorta);
                String dataStr = "";
                if (!resultado.Equals(""))
                {
                    dataStr = JsonConvert.DeserializeObject<String>(resultado);
                }

                return DateTime.Parse(dataStr);
            }
            catch (Exception)
            {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Shows a modal page with an entry and returns a task that completes with the entered text
        /// on Ok or null on Cancel. The caller awaits the task, not the page.
        /// </summary>
        public static Task<string> InputBox(INavigation navigation, string titulo, string mensagem, string qtd = "")
        {
            // wait in this proc until user did his input 
            var tcs = new TaskCompletionSource<string>();

            Label lblTitulo = new Label { Text = titulo };
            lblTitulo.HorizontalOptions = LayoutOptions.Center;
            lblTitulo.FontAttributes = FontAttributes.Bold;
            Label lblMensagem = new Label { Text = mensagem };
            Entry txtInput = new Entry { Text = qtd };

            Button btnOk = new Button
            {
                Text = "Ok",
                WidthRequest = 100,
                BackgroundColor = Color.FromRgb(0.8, 0.8, 0.8)
            };

            btnOk.Clicked += async (s, e) =>
            {
                // close page
                string result = txtInput.Text;
                // The page is popped before the result is set, so an awaiting caller resumes only
                // after the modal has closed.
                await navigation.PopModalAsync();
                // pass result
                tcs.SetResult(result);
            };

            Button btnCancel = new Button
            {
                Text = "Cancel",
                WidthRequest = 100,
                BackgroundColor = Color.FromRgb(0.8, 0.8, 0.8)
            };

            btnCancel.Clicked += async (s, e) =>
            {
                // close page
                await navigation.PopModalAsync();
                // pass empty result
                tcs.SetResult(null);
            };

            var stack = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { btnOk, btnCancel } };

            var layout = new StackLayout
            {
                Padding = new Thickness(0, 40, 0, 0),
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = {
                    lblTitulo,
                    lblMensagem,
                    txtInput,
                    stack
                }
            };

            var page = new ContentPage { Content = layout };
            // Not awaited, so Focus is called right after the push is requested and the method
            // returns the pending task immediately.
            navigation.PushModalAsync(page);
            txtInput.Focus();
            
            // codes will continoue to run after PushModalAsync while user working on the page

            // wait for user's input
            return tcs.Task;
        }

        /// <summary>
        /// Removes formatting, then masks 11 digits as "123.456.789-01" and 14 digits as
        /// "12.345.678/0001-90". Any other length comes back cleaned but without a mask.
        /// </summary>
        public static string FormataCpfCnpj(string cnpjCnpj)
        {
            cnpjCnpj = LimpaFormatacao(cnpjCnpj);
            if (cnpjCnpj.Length == 11)
            {
                cnpjCnpj = cnpjCnpj.Substring(0, 3) + '.' + cnpjCnpj.Substring(3, 3) + '.' + cnpjCnpj.Substring(6, 3) + '-' + cnpjCnpj.Substring(9, 2);
            }

            else if (cnpjCnpj.Length == 14)
            {
                cnpjCnpj = cnpjCnpj.Substring(0, 2) + '.' + cnpjCnpj.Substring(2, 3) + '.' + cnpjCnpj.Substring(5, 3) + '/' + cnpjCnpj.Substring(8, 4) + '-' + cnpjCnpj.Substring(12, 2);
            }

            return cnpjCnpj;
        }

        public static string LimpaFormatacao(string valor)
        {
            // Removes only the listed punctuation and trims the ends; spaces inside the text
            // remain.
            return valor.Replace("-", "").Replace(".", "").Replace("/", "").Replace("(", "").Replace(")", "").Replace("[", "").Replace("]", "").Replace("{", "").Replace("}", "").Trim();
        }

        public static async Task<bool> SolicitaAutorizacaoCamera()
        {
            try
            {
                // Only Granted returns true; any other status, or an exception from the request,
                // returns false.
                var status = await Permissions.RequestAsync<Permissions.Camera>();

                if (status != PermissionStatus.Granted)
                    return false;
                else
                    return true;
            }

            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Posts the stream as multipart form data to the base address without a port. The field
        /// name and file name are wrapped in literal quotes. Exceptions are not caught here, so
        /// network errors reach the caller.
        /// </summary>
        public static async Task<bool> UploadImagemRomaneioStreamAsync(int idRomaneio, Stream imgStream, string path)
        {
            var multiContent = new MultipartFormDataContent();

            multiContent.Add(new StreamContent(imgStream), "\"file\"", "\"" + path + "\"");

            HttpClient client = new HttpClient();
            var url = App.UrlPrincipal.Replace("http://", "");
            var requestUrl = "http://" + url + "/Romaneio/SalvarImagemRomaneio?idRomaneio=" + idRomaneio;
            string urlCompleta = Uri.EscapeUriString(requestUrl);

            var response = await client.PostAsync(urlCompleta, multiContent);

            // Only the status code decides the result; the response body is not read.
            if (response.IsSuccessStatusCode)
                return true;
            else
                return false;
        }

        public static async Task AdicionarPaginaNavegacao(Page novaPagina, Boolean modal = false)
        {
            // The modal flag selects the modal stack or the regular navigation stack of the
            // current main page.
            if (modal)
                await Application.Current.MainPage.Navigation.PushModalAsync(novaPagina);
            else
                await Application.Current.MainPage.Navigation.PushAsync(novaPagina);
        }

        public static async Task VoltarPaginasNavegacao(short quantidadePaginas)
        {
            INavigation stackNavegacao = Application.Current.MainPage.Navigation;

            // Removes quantidadePaginas-1 pages just below the top, then pops the top. For
            // [A,B,C,D] with 3: C is removed, then B, then D is popped, leaving [A]. A value of 0
            // or 1 only pops.
            for (short c = 1; c < quantidadePaginas; c++)
                stackNavegacao.RemovePage(stackNavegacao.NavigationStack[stackNavegacao.NavigationStack.Count - 2]);

            await stackNavegacao.PopAsync();
        }

        /// <summary>
        /// Responsável por mostrar a Tela da Camera ao Usuario e fazer a leitura do Qr Code/Codigo de Barras
        /// </summary>
        /// <param name="stackNavegacao">Variavel que contem a Tilha da Principal - Application.Current.MainPage</param>
        /// <param name="modal"></param>
        /// <param name="mensagemRetorno">Evento para ser consumido no programa, parametro para usar varios retornos e diferenciar eles no programa principal</param>
        /// <returns></returns>
        public static async Task AbrirScanCamera(INavigation stackNavegacao, Boolean modal, string mensagemRetorno)
        {
            try
            {
                // The parameter is overwritten, so the scanner is always pushed and popped on the
                // regular navigation stack, whatever the caller passes.
                modal = false;

                StackLayout view = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                Button btn = new Button();
                btn.Text = "Ligar Lanterna";

                // Only these four barcode formats are recognised.
                var barItems = new[] { ZXing.BarcodeFormat.EAN_13, ZXing.BarcodeFormat.CODE_128, ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.CODE_39 };
                var options = new ZXing.Mobile.MobileBarcodeScanningOptions();
                options.PossibleFormats = barItems.ToList();

                view.Children.Add(btn);

                // The view holding the torch button is passed as the scanner's custom overlay.
                ZXing.Net.Mobile.Forms.ZXingScannerPage scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage(options, view);

                btn.Clicked += (sender, e) => { scanPage.ToggleTorch(); };

                // On a result, scanning stops, and the text is sent through MessagingCenter with
                // scanPage as sender and mensagemRetorno as message name. Subscribers must listen
                // for that sender type with a string argument. The page is then popped on the main
                // thread.
                scanPage.OnScanResult +=
                    async (result) =>
                    {
                        // Stop scanning
                        scanPage.IsScanning = false;

                        await Task.Run(() =>
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                MessagingCenter.Send(scanPage, mensagemRetorno, result.Text);

                                if (modal)
                                    await stackNavegacao.PopModalAsync();
                                else
                                    await stackNavegacao.PopAsync();
                            });
                        });
                    };

                // The push is queued onto the main thread, so this await ends once it is queued,
                // not when the page appears. Errors from the push itself do not reach the catch
                // below.
                await Task.Run(() =>
                {
                    //definir qual Stack vai receber a proxima pagina
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        if (modal)
                            await stackNavegacao.PushModalAsync(scanPage);
                        else
                            await stackNavegacao.PushAsync(scanPage);

                    });
                });
            }
            catch (Exception ex)
            {

                Util.ExibeMensagem("Erro", ex.Message);

            }

        }

        public static Style GetStyle(string nomeEstilo)
        {
            // A missing key throws from the resource indexer, and a value that is not a Style
            // throws on the cast.
            return (Style)Application.Current.Resources[nomeEstilo];
        }

        public static Grid GetGridActions(params View[] botoes)
        {
            Grid grid = new Grid { HorizontalOptions = LayoutOptions.FillAndExpand };
            // Each view goes in its own column of row 0, in argument order; the grid adds the
            // columns as needed.
            for (int i = 0; i < botoes.Length; i++)
                grid.Children.Add(botoes[i], i, 0);
            return grid;
        }
        
/// <summary>
/// Emails the stored request log: a header with the logged user's name, login and database, then
/// one "ID;DataHora;Tipo;Conteudo;Hash" line per entry returned by Listar. When no user is logged
/// in, the null access is caught and false is returned, as is any other failure.
/// </summary>
public static bool EnviarEmailLogRequisicaoWeldavik()
{
    LogRequisicaoDb logRequisicaoDb = new LogRequisicaoDb();
    try
    {
        string tituloEmail = "WMS App - " + "Log Requisição - " + App.Logado.Login;
        string mensagemCorpoEmail = "Funcionário: " + App.Logado.Nome + "+";
        mensagemCorpoEmail += System.Environment.NewLine + "Nome Usuário: " + App.Logado.Login + "+";
        mensagemCorpoEmail += System.Environment.NewLine + "Nome do Banco de Dados: " + App.Logado.NomeBancoDadosApres + "+";
        mensagemCorpoEmail += System.Environment.NewLine;
        mensagemCorpoEmail += System.Environment.NewLine;
        mensagemCorpoEmail += System.Environment.NewLine;
        List<LogRequisicao> listaLogRequisicao = logRequisicaoDb.Listar(DateTime.Parse("2020-01-01"));

        if (listaLogRequisicao.Count > 0)
        {
            mensagemCorpoEmail += System.Environment.NewLine + "ID;DataHora;Tipo;Conteudo;Hash"; ;
            for (int i = 0; i < listaLogRequisicao.Count; i++)
            {
                mensagemCorpoEmail += System.Environment.NewLine + listaLogRequisicao[i].Id + ";" + listaLogRequisicao[i].DataHora.ToString("yyyy-MM-dd HH:mm:ss") 
                                + ";" + listaLogRequisicao[i].Tipo + ";" + listaLogRequisicao[i].Conteudo + ";" + listaLogRequisicao[i].Hash;
            }

        }
        else
        {
            // Appended directly after the blank lines, so this text replaces the column header
            // line.
            mensagemCorpoEmail += "Não há log para informar";
        }
        
        return EnviarEmail("programadores@empresa.example", "", tituloEmail, mensagemCorpoEmail);

    }
    catch (Exception ex)
    {
        return false;
    }
}

        /// <summary>
        /// Sends synchronously on the calling thread. The second recipient is optional. Returns
        /// true only when Send completes, and false for any exception. The message is disposed on
        /// both paths.
        /// </summary>
        public static bool EnviarEmail(string emailsDestinatario1, string emailsDestinatario2, string titulo, string mensagemCorpo)
        {
            MailMessage mail = new MailMessage();
            try
            {
                SmtpClient smtp = new SmtpClient();

                mail.From = new MailAddress("nfe@empresa.example");
                mail.To.Add(emailsDestinatario1);
                if (!string.IsNullOrEmpty(emailsDestinatario2))
                    mail.To.Add(emailsDestinatario2);
                mail.Subject = titulo;
                mail.Body = mensagemCorpo;

                smtp.Host = "smtp.empresa.example";
                smtp.Port = 587;
                smtp.Credentials = new NetworkCredential("nfe@empresa.example", "<SMTP_PASSWORD>");
                smtp.EnableSsl = false;

                smtp.Send(mail);
                mail.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                mail.Dispose();
                return false;
            }
        }

        public static byte[] ConvertStreamToByteArray(Stream stream)
        {
            try
            {
                using (MemoryStream memStream = new MemoryStream())
                {
                    // Copies from the stream's current position to its end; any exception makes
                    // the method return null.
                    stream.CopyTo(memStream);
                    return memStream.ToArray();
                }
            }
            catch(Exception ex)
            {                
            }
            return null;
        }

        public static string ConvertStreamToBase64String(Stream stream)
        {
            // When the copy fails, null is passed on and ToBase64String throws
            // ArgumentNullException to the caller.
            return System.Convert.ToBase64String(ConvertStreamToByteArray(stream));
        }

        /// <summary>
        /// The status code is not checked. The body is parsed as JSON and converted to a boolean:
        /// "true" gives true, "null" gives false. A body that cannot be parsed or converted throws
        /// and gives false.
        /// </summary>
        public static async Task<bool> VerificaExisteFotoComprovante(int idRomaneio)
        {
            try
            {
                var client = new HttpClient();

                var url = App.UrlPrincipal.Replace("http://", "");
                var requestUrl = "http://" + url + "/Romaneio/VerificaExisteFotoComprovante?idRomaneio=" + idRomaneio.ToString();

                string urlCompleta = Uri.EscapeUriString(requestUrl);

                var response = await client.GetAsync(urlCompleta);
                string returnResponseContent = await response.Content.ReadAsStringAsync();
                var resp = JsonConvert.DeserializeObject(returnResponseContent);

                return Convert.ToBoolean(resp);

            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public static async Task<bool> FinalizarRomaneio(int idRomaneio)
        {
            try
            {
                HttpClient client = new HttpClient();
                var url = App.UrlPrincipal.Replace("http://", "");
                // codUsuario comes from App.Logado; without a logged user this throws, and the
                // catch returns false.
                var requestUrl = "http://" + url + "/Romaneio/FinalizarRomaneio?idRomaneio=" + idRomaneio + "&codUsuario=" + App.Logado.CodUsuario;
                string urlCompleta = Uri.EscapeUriString(requestUrl);

                var response = await client.PostAsync(urlCompleta, null);

                if (response.IsSuccessStatusCode)
                    return true;
                else
                    return false;
            }

            catch (Exception ex)
            {
                return false;
            }
        }

        public static async Task<bool> VerificaExisteAssinaturaMotorista(int idRomaneio)
        {
            try
            {
                HttpClient client = new HttpClient();
                var url = App.UrlPrincipal.Replace("http://", "");

                var requestUrl = "http://" + url + "/Romaneio/VerificaExisteAssinaturaMotorista?idRomaneio=" + idRomaneio.ToString();
                string urlCompleta = Uri.EscapeUriString(requestUrl);

                var response = await client.GetAsync(urlCompleta);

                // Only the status code decides the result; the response body is not read.
                if (response.IsSuccessStatusCode)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Posts conteudoBody as UTF-8 JSON to App's address and port. It writes the same send,
        /// return and error entries as SendRequest, but does not rewrite the action or add
        /// idUserAuto.
        /// </summary>
        public static async Task<string> PostRequest(string acao, string conteudoBody)
        {
            LogRequisicaoDb logRequisicaoDb = new LogRequisicaoDb();
            LogRequisicao logRequisicao = new LogRequisicao();

            try
            {
                //Bloco para Formar Url
                var url = App.UrlPrincipal.Replace("http://", "");
                string urlCompleta = url;
                if (App.UrlPorta != null && App.UrlPorta != "")
                    urlCompleta = "http://" + urlCompleta + ":" + App.UrlPorta + "/" + acao;
                else
                    urlCompleta = "http://" + urlCompleta + "/" + acao;

                HttpClient client = new HttpClient();

                var contents = new ByteArrayContent(Encoding.UTF8.GetBytes(conteudoBody));
                contents.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                string url2 = Uri.EscapeUriString(urlCompleta);

                #region Log Envio
                //Log de Envio
                logRequisicao.DataHora = DateTime.Now;
                logRequisicao.Conteudo = url2;
                logRequisicao.Hash = System.Guid.NewGuid().ToString();
                logRequisicao.Tipo = "Envio";

                //Adicionar Guid a url
                if (url2.IndexOf("?") >= 0)
                    url2 = url2 + "&hash=" + logRequisicao.Hash;
                else
                    url2 = url2 + "?hash=" + logRequisicao.Hash;

                logRequisicaoDb.Insert(logRequisicao);
                #endregion

                // The timeout is set before the first request, which HttpClient requires.
                client.Timeout = TimeSpan.FromSeconds(20);
                var resp = await client.PostAsync(urlCompleta, contents);

                #region Log Retorno
                //Log de Retorno
                logRequisicao.DataHora = DateTime.Now;
                logRequisicao.Conteudo = resp.Content.ToString();

                if (logRequisicao.Conteudo.Length > 200)
                    logRequisicao.Conteudo = logRequisicao.Conteudo.Substring(0, 200);

                logRequisicao.Tipo = "Retorno";
                logRequisicaoDb.Insert(logRequisicao);
                logRequisicaoDb.Dispose();
                #endregion

                // The body is read after logging and returned whatever the status code, so error
                // bodies come back the same way as successful ones.
                string returnResponseContent = await resp.Content.ReadAsStringAsync();

                return returnResponseContent;

            }
            catch (Exception ex)
            {
                logRequisicao.DataHora = DateTime.Now;
                logRequisicao.Conteudo = ex.Message;

                if (logRequisicao.Conteudo.Length > 200)
                    logRequisicao.Conteudo = logRequisicao.Conteudo.Substring(0, 200);

                logRequisicao.Tipo = "Erro Retorno";
                logRequisicaoDb.Insert(logRequisicao);
                logRequisicaoDb.Dispose();

                // As in SendRequest, the exception text is returned in place of a response body.
                return ex.Message;
            }
        }

        public static bool CheckCliente(params string[] nomesBancosClientes)
        {
            // Compares uppercased names, so the match ignores case. An empty list gives false;
            // with no logged user this throws.
            return nomesBancosClientes.Select(x => x.ToUpper()).Contains(App.Logado.NomeBancoDados.ToUpper());
        }

        public static DateTime ConverteDate(string stringData)
        {
            DateTime converteData;
            // Only the exact "dd/MM/yyyy" format parses. On failure the out value stays at its
            // default, so "31-12-2021" returns DateTime.MinValue.
            DateTime.TryParseExact(stringData, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out converteData);
            return converteData;
        }

        internal static void ExibirExcecao(Exception ex)
        {
            string msgRetorno = ex.Message;
            // Only the first inner exception's message is added.
            if (ex.InnerException != null)
                msgRetorno += System.Environment.NewLine + ex.InnerException.Message;
            Util.ExibeMensagem("Erro", msgRetorno);            
        }

        internal static async Task RetornarParaMenuPrincipal()
        {
            var ativacao = Application.Current.MainPage.Navigation;
            // Every modal page is popped first, then regular pages.
            for (short counter = (short)(ativacao.ModalStack.Count - 1); counter > -1; counter--)
                await ativacao.PopModalAsync();
            for (short counter = (short)(ativacao.NavigationStack.Count - 1); counter > -1; counter--)
            {
                // The stack is read again on each step as pages are popped. MainPage entries are
                // skipped, and nothing is popped at index 0, so for [MainPage, A, B] two pops
                // leave MainPage.
                if (ativacao.NavigationStack[counter] is MainPage) continue;
                if (counter > 0)
                    await ativacao.PopAsync();
            }
        }

        /// <summary>
        /// Returns "" when the version is already validated or no server address is known.
        /// Otherwise it blocks on the server's version check and returns its message. The Sucesso
        /// flag is kept, so the request stops once a check has succeeded.
        /// </summary>
        public static string ObterValidacaoVersaoAplicacao()
        {
            try
            {
                if (App.VersaoAppValidada)
                    return "";

                VerificaEnderecoServidor();

                if (string.IsNullOrWhiteSpace(App.UrlPrincipal))
                    return "";

                ResponseDTO responseDTO = null;
                // Runs the request on the thread pool and blocks the calling thread until it ends.
                Task.Run(async () =>
                {                    
                    var versaoApp = DependencyService.Get<IConfig>().VersionNumber;
                    responseDTO = JsonConvert.DeserializeObject<ResponseDTO>(await Util.SendRequest($"Util/VersionCheck?versaoApp={versaoApp}", App.UrlPrincipal, App.UrlPorta));
                }).Wait();

                // An empty reply deserializes to null; a reply that is not valid JSON throws and
                // becomes the failure message below.
                if (responseDTO == null)
                    return "Não foi possível validar a versão do aplicativo no WebService!";

                // Any exception CheckException raises is turned by the catch into the "Falha ao
                // validar" message.
                responseDTO.CheckException();

                App.VersaoAppValidada = responseDTO.Sucesso;

                return responseDTO.Mensagem;
            }
            catch (Exception Erro)
            {
                return "Falha ao validar versão do App! " + Erro.Message;
            }
        }

        internal static void VerificaEnderecoServidor()
        {
            try
            {
                DadosServidorDb dadosServidorDb = new DadosServidorDb();
                // Only the record with Id 1 is read.
                DadosServidor dadosServidor = dadosServidorDb.ObterPorId(1);
                dadosServidorDb.Dispose();

                // App's address and port change only when a record with a positive Id exists;
                // otherwise the current values stay as they are.
                if (dadosServidor != null && dadosServidor.Id > 0)
                {
                    App.UrlPrincipal = dadosServidor.IpServidor;
                    App.UrlPorta = dadosServidor.Porta;
                }
            }
            catch (Exception Erro)
            {
                // Load errors are shown to the user rather than thrown, so callers go on with
                // whatever address App already held.
                ExibeMensagem("Conexão", "Não foi possível carregar os dados de conexão. " + Erro.Message);
            }

        }
        public static int GetUserId()
        {
            if (App.Logado == null)
            {
                // 0 stands for "no logged user".
                return 0;
            }

            return App.Logado.CodUsuario;
        }

        public static bool IsUserAdmin()
        {
            if (App.Logado == null)
            {
                return false;
            }

            return App.Logado.Admin;
        }
    }

    public static class UtilExtensoes
    {
        public static bool IsNumericInteiroPositivo(this string valor)
        {
            return Util.IsNumericInteiroPositivo(valor);
        }

        /// <summary>
        /// Runs acao on the object and returns the same object, so setup can be chained inside an
        /// expression, e.g. new Label().Action(l =&gt; l.Text = "x").
        /// </summary>
        public static T Action<T>(this T objeto, System.Action<T> acao)
        {
            acao(objeto);
            return objeto;
        }
    }
}
