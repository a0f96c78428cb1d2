/*
 * Shows a yes/no question about taking a photo of the romaneio whose id is passed to the
 * constructor. The toolbar "Menu" item and a successful "Não" both replace the main page with a
 * new NavigationPage around MainPage. "Não" calls AualizaUsuarioExpedicao, which blocks on a
 * request to Romaneio/AtualizaUsuarioExpedicao with the romaneio id and the logged user. It
 * reports success as a bool, and it shows its own messages on server errors, a false result or
 * exceptions.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FenreNix.Paginas.Romaneio
{
    public class RomaneioQuestionamentoImagemPage : ContentPage
    {
        Button _btnSim;
        Button _btnNao;
        Label _lblMensagem;
        /// <summary>
        /// Set once in the constructor; used in the request URL and in the success message.
        /// </summary>
        int _idRomaneio;

        public RomaneioQuestionamentoImagemPage(int idRomaneio)
        {
            Title = "Romaneio: " + idRomaneio;

            BackgroundImageSource = "fundo.png";

            try
            {
                _idRomaneio = idRomaneio;

                //Botão de voltar menu
                var tbi = new ToolbarItem
                {
                    Text = "Menu",
                    Order = ToolbarItemOrder.Primary
                };
                tbi.Clicked += async (sender, e) =>
                {
                    // Replaces the whole navigation stack with a fresh main menu instead of
                    // popping back.
                    App.Current.MainPage = new NavigationPage(new MainPage());
                };

                ToolbarItems.Add(tbi);

                //botão sim
                _btnSim = new Button() { Text = "Sim", HorizontalOptions = LayoutOptions.CenterAndExpand, BackgroundColor = Color.Green };
                _btnSim.Clicked += (object e, EventArgs sender) =>
                {
                    
                };

                //Botão não
                _btnNao = new Button() { Text = "Não", HorizontalOptions = LayoutOptions.CenterAndExpand, BackgroundColor = Color.Red };
                // On failure AualizaUsuarioExpedicao has already shown its own message, and the
                // page stays open.
                _btnNao.Clicked += (object e, EventArgs sender) =>
                {
                    //expedir
                    if (AualizaUsuarioExpedicao())
                    {
                        Util.ExibeMensagem("Romaneio", $"Romaneio {_idRomaneio} expedido com sucesso!");
                        App.Current.MainPage = new NavigationPage(new MainPage());
                    }
                };

                StackLayout slRodape = new StackLayout()
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        _btnSim,
                        _btnNao
                    }
                };

                _lblMensagem = new Label { Text = "Deseja tirar uma foto do romaneio?", FontSize = 25, FontAttributes = FontAttributes.Bold, TextColor = Color.White, HorizontalTextAlignment = TextAlignment.Center };
                StackLayout slCentro = new StackLayout()
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        _lblMensagem
                    }
                };

                StackLayout slPrincipal = new StackLayout()
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(20, 0, 20, 0),
                    Spacing = 50,
                    Children =
                    {
                        slCentro,
                        slRodape
                    }
                };

                Content = slPrincipal;


            }
            catch (Exception)
            {
                throw;
            }
        }

        private bool AualizaUsuarioExpedicao()
        {
            var retorno = false;
            try
            {
                
                // The URL is built by concatenation, e.g. romaneio 15 and user 7 give
                // "Romaneio/AtualizaUsuarioExpedicao?idRomaneio=15&idUsuario=7".
                string acao = "Romaneio/AtualizaUsuarioExpedicao?idRomaneio=" + _idRomaneio + "&idUsuario="+ App.Logado.CodUsuario;
                string resultado = "";
                // The request runs on a separate task and the method blocks until it ends, so it
                // can return a bool synchronously to the click handler; resultado is written
                // inside the task and read only after Wait.
                var callRestService = new Task(() =>
                {
                    resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result;
                });
                callRestService.Start();
                callRestService.Wait();
                // Error replies are JSON strings, so the opening quote puts "Erro=" at index 1.
                // For example, "\"Erro=>Sem acesso\"" is deserialized and shown as "Sem acesso".
                if (resultado.IndexOf("Erro=") > 0)
                {
                    var msg = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(resultado);
                    Util.ExibeMensagem("Alerta", msg.Replace("Erro=>", ""));
                    return retorno;
                }
                // Otherwise the body must be a JSON boolean; any other content throws, is reported
                // by the catch, and the method returns false.
                retorno = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(resultado);
                if (!retorno)
                {
                    Util.ExibeMensagem("Romaneio", "Não foi possível cadastrar o romaneio.");
                    return retorno;
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Romaneio", "Não foi possível cadastrar o romaneio." + ex.Message);
            }
            return retorno;

        }
    }
}
