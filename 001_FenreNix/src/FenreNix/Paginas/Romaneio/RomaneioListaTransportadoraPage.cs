/*
 * Builds a screen that downloads the carrier list from the server once, shows it with a text
 * filter, and opens the driver screen for the carrier tapped. The constructor lays out the
 * toolbar, title label, filter entry and list, then calls ListaTransportadoras to fill _listaBean
 * before Listar binds it. That order matters, because Listar only copies whatever _listaBean holds
 * at that moment. Each filter change calls Listar again, which rebuilds the shown items from the
 * full downloaded list, not from the previous filtered result. A server error reply or an empty
 * list replaces the app's root page with MainPage.
 */
using AppWms.Classes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FenreNix.Paginas.Romaneio
{
    public class RomaneioListaTransportadoraPage : ContentPage
    {       
        private Entry _txtBusca;
        /// <summary>
        /// Full carrier list as received from the server. It starts as an empty list, so filtering
        /// still works if the download fails, and filtering never changes it.
        /// </summary>
        private List<Transportadora> _listaBean;
        /// <summary>
        /// Rebuilt from _listaBean on every Listar call, so it always holds the unfiltered list.
        /// </summary>
        private ObservableCollection<Transportadora> _lista;
        private ListView _listView;
        private Label _selecionarTransportadora;
        private int _idCliente;
        public RomaneioListaTransportadoraPage(int idCliente)
        {
            try
            {
                _idCliente = idCliente;
                Title = "Transportadoras";
                BackgroundImageSource = "fundo.png";
                _listaBean = new List<Transportadora>();

                ToolbarItem menu = new ToolbarItem
                {
                    Text = "Menu",
                    Order = ToolbarItemOrder.Primary
                };
                menu.Clicked += async (sender, e) =>
                {
                    // Replaces the root page instead of pushing a page, so there is no back step
                    // to this screen.
                    Application.Current.MainPage = new NavigationPage(new MainPage());
                };
                ToolbarItems.Add(menu);

                _selecionarTransportadora = new Label
                {
                    Text = "Selecione a Transportadora",
                    TextColor = Color.White,
                    FontSize = 25,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center
                };

                // Each row shows two labels bound to NomeApres and CadastroApres of the
                // Transportadora item set as the cell's binding context.
                _listView = new ListView()
                {
                    HasUnevenRows = true,
                    HeightRequest = 40,
                    ItemTemplate = new DataTemplate(() =>
                    {
                        Label nome = new Label();
                        nome.SetBinding(Label.TextProperty, "NomeApres");
                        nome.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                        nome.FontAttributes = FontAttributes.Bold;
                        nome.TextColor = Color.White;

                        Label cadastro = new Label();
                        cadastro.SetBinding(Label.TextProperty, "CadastroApres");
                        cadastro.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
                        cadastro.FontAttributes = FontAttributes.Bold;
                        cadastro.TextColor = Color.White;

                        StackLayout _stk = new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = 5,
                            Children =
                            {
                                nome,
                                cadastro
                            }
                        };

                        StackLayout _stk1 = new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Padding = 5,
                            Children = {
                                _stk
                            }
                        };
                        return new ViewCell { View = _stk1 };
                    }),
                };
                _listView.ItemTapped += async (sender, e) =>
                {
                    Transportadora _transportadora = (Transportadora)e.Item;
                    // Also replaces the root page. It passes the tapped carrier's Id and the
                    // constructor's idCliente to the driver screen.
                    Application.Current.MainPage = new NavigationPage(new RomaneioMotoristaPage(_transportadora.Id, idCliente));
                };

                _txtBusca = new Entry
                {
                    Placeholder = "filtrar...",
                    PlaceholderColor = Color.WhiteSmoke,
                    HorizontalTextAlignment=TextAlignment.Center
                };

                _txtBusca.TextChanged += (sender, e) =>
                {
                    // Runs on every text change. Listar filters the full list and already assigns
                    // ItemsSource itself, so this assignment sets the same sequence again.
                    _listView.ItemsSource = Listar(_txtBusca.Text);
                };

                ScrollView _scrool = new ScrollView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Content = _listView
                };

                StackLayout _stkList = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                        _selecionarTransportadora,
                         _txtBusca,
                        _scrool
                    }
                };
                // Must run before Listar. The request blocks here until the server answers. If it
                // switches to MainPage, this constructor still finishes, and Listar binds an empty
                // list.
                ListaTransportadoras();
                Listar();
                Content = _stkList;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Filters the full list and binds the result. The call with no argument, or with an empty
        /// or null filter, shows every carrier.
        /// </summary>
        IEnumerable<Transportadora> Listar(string filtro = "")
        {
            try
            {
                _lista = new ObservableCollection<Transportadora>(_listaBean);
                IEnumerable<Transportadora> itens = _lista;
                if (!string.IsNullOrEmpty(filtro))
                {
                    // The match is a case-insensitive substring match. For example, filtro "log"
                    // becomes "LOG" and matches a Nome of "Translog". Where is lazy, so the test
                    // runs when the ListView enumerates the items.
                    itens = _lista.Where(m => m.Nome.ToString().ToUpper().Contains(filtro.ToUpper()));
                }
                _listView.ItemsSource = itens;
                return itens;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Fills _listaBean from the server. On a server error reply or an empty result it shows a
        /// message and switches to MainPage. On an exception it only shows a message, and
        /// _listaBean keeps its empty list.
        /// </summary>
        private void ListaTransportadoras()
        {
            List<Transportadora> _lista = new List<Transportadora>();
            try
            {
                string acao = "Romaneio/ListaTransportadora";
                string resultado="";

                // The request runs on a pool thread while the calling thread blocks in Wait. The
                // closure writes resultado, which is read only after Wait returns.
                Task t = new Task(() =>
                {
                    resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result;
                });

                t.Start();
                t.Wait();

                // The test needs "Erro=" after the first character, as in a JSON string that
                // starts with a quote. That string is then deserialized and its "Erro=>" prefix
                // removed.
                if (resultado.IndexOf("Erro=") > 0)
                {
                    var _mensagem = JsonConvert.DeserializeObject<string>(resultado);
                    Util.ExibeMensagem("Alerta", _mensagem.Replace("Erro=>", ""));
                    Application.Current.MainPage = new NavigationPage(new MainPage());
                    return;
                }

                // Any other reply is expected to be a JSON array of carriers. Malformed JSON
                // throws and ends in the catch below.
                _lista = JsonConvert.DeserializeObject<List<Transportadora>>(resultado);

                if (_lista.Count==0)
                {
                    Util.ExibeMensagem("Transportadora", "Não existem transportadoras cadastradas.");
                    Application.Current.MainPage = new NavigationPage(new MainPage());
                    return;
                }

                _listaBean = _lista;

            }
            catch (Exception ex)
            {
                // A failure inside the task reaches here through Wait, wrapped in an
                // AggregateException, so ex.Message is the wrapper's message.
                Util.ExibeMensagem("Transportadoras", "Houve um erro ao listar as transportadoras. " + ex.Message);
            }
        }

    }
}
