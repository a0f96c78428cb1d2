/*
 * Builds the driver screen reached after a carrier is chosen. The user types an optional driver
 * name and presses Avançar, which registers a new romaneio on the server and then picks the next
 * screen from the expedition addresses. GravarRomaneio sends the carrier id, driver name,
 * logged-in user code and client id in one blocking request. It returns the new id, or 0 after
 * showing a message when anything fails. A nonzero id leads to MainPage, the detail page or the
 * warehouse list, depending on how many expedition addresses come back. An id of 0 leaves the user
 * on this page to press again.
 */
using FenreNix.Ws;
using AppWms.Classes;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FenreNix.Paginas.Romaneio
{
    public class RomaneioMotoristaPage : ContentPage
    {
        private Entry _txtMotorista;
        private Button _btnSelecionar;
        private Label _lblMensagem;
        /// <summary>
        /// idTransportadora and idCliente are captured by the button handler, not stored in fields.
        /// </summary>
        public RomaneioMotoristaPage(int idTransportadora, int idCliente)
        {   
            Title = "Motorista";
            BackgroundImageSource = "fundo.png";
            try
            {
                ToolbarItem menu = new ToolbarItem
                {
                    Text = "Menu",
                    Order = ToolbarItemOrder.Primary
                };
                menu.Clicked += async (sender, e) =>
                {
                    Application.Current.MainPage = new NavigationPage(new MainPage());
                };
                ToolbarItems.Add(menu);

                _txtMotorista = new Entry
                {
                    Placeholder = "Informe o Motorista...",
                    PlaceholderColor = Color.WhiteSmoke,
                    FontSize = 20,
                    TextColor = Color.White,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment=TextAlignment.Center
                };


                _btnSelecionar = new Button
                {
                    Text = "Avançar",
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };

                _btnSelecionar.Clicked += (e, sender) =>
                {
                    int _idRomaneio = 0;
                    string _motorista = "";
                    // Only a null Text gets the placeholder name. A field that was typed in and
                    // then cleared sends an empty name.
                    if(_txtMotorista.Text!=null)
                    {
                        _motorista = _txtMotorista.Text;
                    }else
                    {
                        _motorista = "Não Informado";
                    }

                    // This blocks the UI thread until the server answers. Every press creates a
                    // new request.
                    _idRomaneio = GravarRomaneio(idTransportadora,_motorista, idCliente);
                    // 0 is the failure value from GravarRomaneio, which has already shown its
                    // message, so nothing more happens here.
                    if (_idRomaneio != 0)
                    {
                        try
                        {

                            var _lstEnderecoExpedicao = new EnderecamentoWs().ListaEnderecoExpedicao(0, "", "", "", "", true);
                            // No addresses returns to the menu. One address goes straight to its
                            // detail page. Several open ListaGalpaoPage so the user can choose.
                            if (_lstEnderecoExpedicao.Count == 0)
                            {
                                Application.Current.MainPage = new NavigationPage(new MainPage());
                            }
                            else if (_lstEnderecoExpedicao.Count == 1)
                            {
                                // Codigo is converted through its string form. A non-numeric value
                                // throws FormatException, which the catch below turns into a
                                // message and a return to the menu.
                                Application.Current.MainPage = new NavigationPage(new RomaneioDetalhePage(_idRomaneio, int.Parse(_lstEnderecoExpedicao[0].Codigo.ToString())));
                            }
                            else
                            {
                                Application.Current.MainPage = new NavigationPage(new ListaGalpaoPage(_idRomaneio));
                            }
                        }
                        catch (Exception ex)
                        {
                            Util.ExibeMensagem("Expedição", "Não foi possível localizar a lista de endereços de expedição. " + ex.Message);
                            Application.Current.MainPage = new NavigationPage(new MainPage());
                        }

                    }

                };

                _lblMensagem = new Label
                {
                    Text = "Informe o Motorista e depois pressione o botão \"Avançar\", caso não possua essa informação, apenas pressione o botão \"Avançar\"",
                    FontSize = 25,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.White,
                    HorizontalTextAlignment = TextAlignment.Center
                };

                StackLayout _stkCentro = new StackLayout
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        _txtMotorista,
                        _btnSelecionar
                    }
                };

                StackLayout _stkCentro1 = new StackLayout
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        _lblMensagem,
                    }
                };
                StackLayout _stkFinal = new StackLayout
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(20, 0, 20, 0),
                    Spacing=50,
                    Children =
                    {
                        _stkCentro1,
                        _stkCentro
                    }
                };

                Content = _stkFinal;
            }
            catch (Exception ex)
            {
                // If building the layout fails, the message is shown and the page may be left
                // without Content.
                Util.ExibeMensagem("Motorista", ex.Message);
            }
        }

        /// <summary>
        /// Returns the id of the new romaneio. It returns 0 on a server error reply, on a 0 reply,
        /// or on any exception, each after showing a message.
        /// </summary>
        private int GravarRomaneio(int idTransportadora, string nomeMotorista, int idCliente)
        {
            int _idRomaneio = 0;
            try
            {
                // The values are joined into the query string, and Util.SendRequest escapes them,
                // so a driver name containing '&', '=', '#' or spaces reaches the server intact.
                string acao = "Romaneio/GravarRomaneio?idTransportadora="+ idTransportadora.ToString()+"&nomeMotorista="+ nomeMotorista.ToString()+ "&idUsuario="+ App.Logado.CodUsuario+"&idCliente="+idCliente.ToString();
                string resultado = "";

                // This is the same blocking pattern as the carrier list: a pool thread runs the
                // request, and Wait holds the caller until resultado is set.
                Task t = new Task(() =>
                {
                    resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result;
                });

                t.Start();
                t.Wait();

                // "Erro=" at index 0 is not caught here. Such a reply goes on to the int parse,
                // which throws and lands in the catch.
                if (resultado.IndexOf("Erro=") > 0)
                {
                    var _mensagem = JsonConvert.DeserializeObject<string>(resultado);
                    Util.ExibeMensagem("Alerta", _mensagem.Replace("Erro=>", ""));
                    return _idRomaneio;
                }

                // A successful reply is a bare JSON number, such as "57", which becomes 57.
                _idRomaneio = JsonConvert.DeserializeObject<int>(resultado);

                if(_idRomaneio==0)
                {
                    Util.ExibeMensagem("Romaneio", "Não foi possível cadastrar o romaneio.");
                    return _idRomaneio;
                }

            }
            catch(Exception ex)
            {
                // A failure inside the task arrives wrapped in an AggregateException, so its
                // message is the wrapper's.
                Util.ExibeMensagem("Romaneio", "Não foi possível cadastrar o romaneio." + ex.Message);
            }
            return _idRomaneio;
        }

    }
}
