/*
 * Shows a searchable list of clients loaded from the server. Tapping a client makes the carrier
 * list for that client the app's new root page. The constructor builds the layout and calls
 * ListaClientes, which waits for the Cliente/Lista request and stores the clients in _listaBean.
 * It then calls Listar, which binds the list view from that field. Each keystroke calls Listar
 * again, which rebuilds from the full _listaBean, so a search can narrow or widen without fetching
 * again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FenreNix.Paginas.Romaneio
{
    public class RomaneioListaClientePage : ContentPage
    {
        Entry _txtBusca;
        /// <summary>
        /// Holds the full, unfiltered client list. It starts empty, so Listar still has a list to
        /// copy if loading fails.
        /// </summary>
        List<AppWms.Classes.Cliente> _listaBean;
        ObservableCollection<AppWms.Classes.Cliente> _lista;
        ListView _listView;
        Label _selecionarCliente;

        public RomaneioListaClientePage()
        {
            try
            {
                Title = "Clientes";
                BackgroundImageSource = "fundo.png";

                _listaBean = new List<AppWms.Classes.Cliente>();

                #region MENU

                ToolbarItem menuTollbarItem = new ToolbarItem
                {
                    Text = "Menu",
                    Order = ToolbarItemOrder.Primary
                };
                menuTollbarItem.Clicked += async (sender, e) =>
                {
                    // Replaces the root page instead of pushing one, so the navigation stack
                    // starts again from MainPage.
                    Application.Current.MainPage = new NavigationPage(new MainPage());
                };
                this.ToolbarItems.Add(menuTollbarItem);

                #endregion

                _selecionarCliente = new Label
                {
                    Text = "Selecione o Cliente",
                    TextColor = Color.White,
                    FontSize = 25,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center
                };

                _listView = new ListView
                {
                    HasUnevenRows = true,
                    HeightRequest = 40,
                    ItemTemplate = new DataTemplate(() =>
                    {
                        Label idApresentacao = new Label();
                        idApresentacao.SetBinding(Label.TextProperty, "ClienteApres");
                        idApresentacao.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                        idApresentacao.FontAttributes = FontAttributes.Bold;
                        idApresentacao.TextColor = Color.White;

                        Label dataApresentacao = new Label();
                        dataApresentacao.SetBinding(Label.TextProperty, "CadastroApres");
                        dataApresentacao.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
                        dataApresentacao.TextColor = Color.White;

                        // Return an assembled ViewCell.
                        StackLayout idData = new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = 5,
                            Children = { idApresentacao, dataApresentacao }
                        };

                        StackLayout itemData = new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Padding = 5,
                            Children = { idData }
                        };

                        return new ViewCell { View = itemData };
                    })
                };

                _listView.ItemTapped += async (sender, e) =>
                {
                    var item = (AppWms.Classes.Cliente)e.Item;

                    // Sets a new root NavigationPage for the carrier list and passes only the
                    // client's IdCliente. This page is dropped rather than kept on a back stack.
                    Application.Current.MainPage = new NavigationPage(new RomaneioListaTransportadoraPage(item.IdCliente));
                };

                _txtBusca = new Entry
                {
                    Placeholder = "filtrar...",
                    PlaceholderColor = Color.WhiteSmoke,
                    HorizontalTextAlignment = TextAlignment.Center
                };

                this._txtBusca.TextChanged += (sender, e) =>
                {
                    // Listar already sets ItemsSource itself, so this assignment sets the same
                    // filtered sequence a second time.
                    _listView.ItemsSource = Listar(this._txtBusca.Text);
                };

                ScrollView scrollView = new ScrollView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Content = _listView
                };

                StackLayout stackBase = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                        _selecionarCliente,
                        _txtBusca,
                        scrollView
                    }
                };

                // ListaClientes must run before Listar, because Listar copies _listaBean. Both run
                // synchronously, so the constructor does not return until the request has
                // finished.
                ListaClientes();
                Listar();
                Content = stackBase;
            }
            catch (Exception ex)
            {
                throw;
            }
        }


        /// <summary>
        /// Copies _listaBean into _lista, filters it with a case-insensitive substring match on
        /// Nome, and binds the result. For example, filter "sil" becomes "SIL", which matches Nome
        /// "Silva" through "SILVA". A null or empty filter shows every client.
        /// </summary>
        IEnumerable<AppWms.Classes.Cliente> Listar(string filtro = "")
        {
            try
            {
                this._lista = new ObservableCollection<AppWms.Classes.Cliente>(_listaBean);

                IEnumerable<AppWms.Classes.Cliente> listaFiltrada = _lista;

                // Utiliza LINQ para realizar a busca
                if (!String.IsNullOrEmpty(filtro))
                    listaFiltrada = this._lista.Where(m => m.Nome.ToString().ToUpper().Contains(filtro.ToUpper()));

                this._listView.ItemsSource = listaFiltrada;

                return listaFiltrada;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        private void ListaClientes()
        {
            List<AppWms.Classes.Cliente> lista = new List<AppWms.Classes.Cliente>();
            try
            {
                string acao = "Cliente/Lista";
                string resultado = "";
                // The request runs on a separate task and this thread waits on it, so resultado is
                // set before it is read below.
                Task task = new Task(() => { resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result; });
                task.Start();
                task.Wait();

                // A response containing "Erro=" after its first character is read as a JSON
                // string. The "Erro=>" marker is stripped, the message is shown, and the app goes
                // back to MainPage with _listaBean unchanged.
                if (resultado.IndexOf("Erro=") > 0)
                {
                    var mensagemRetorno = JsonConvert.DeserializeObject<string>(resultado);
                    Util.ExibeMensagem("Alerta", mensagemRetorno.Replace("Erro=>", ""));

                    Application.Current.MainPage = new NavigationPage(new MainPage());
                    return;
                }

                lista = JsonConvert.DeserializeObject<List<AppWms.Classes.Cliente>>(resultado);

                // An empty result also returns to MainPage. _listaBean is replaced only when at
                // least one client arrives.
                if (lista.Count == 0)
                {
                    Util.ExibeMensagem("Clientes", "Não existem clientes cadastrados.");
                    Application.Current.MainPage = new NavigationPage(new MainPage());
                    return;
                }

                _listaBean = lista;
            }
            catch (Exception ex)
            {
                // Any exception, such as a malformed response, is shown as a message, and the page
                // keeps its previous, possibly empty, client list.
                Util.ExibeMensagem("Clientes", "Houve um erro ao listar os clientes. " + ex.Message);
            }
        }
    }
}
