/*
 * Shows customers fetched from a web service as a tappable list that is filtered as the user types
 * in a name box. The constructor starts the fetch, builds the toolbar, entry and list, and wires
 * their events. Each refresh goes through Listar, which reads the shared ObservableCollection and
 * the entry text. Tapping a customer stores it in App.ClienteOperacao and replaces the app's main
 * page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using FenreNix;
using FenreNix.Ws;
using System.Collections.ObjectModel;
using System.Linq;
using AppWms.Classes;

namespace AppWms.Paginas.Galrivan
{
    public class ListaClientePage : ContentPage
    {
        /// <summary>
        /// Holds every customer received so far; Listar filters this collection in memory, so
        /// typing never sends a new request.
        /// </summary>
        ObservableCollection<Cliente> _lista;
        ListView _listView;
        Entry _txtNome;

        public ListaClientePage()
        {
            var lista = new List<Cliente>();

            Title = "Lista de Clientes";

            // The web service is called in the background; the page is built at once and the list
            // is filled when the data arrives. A failed call leaves the list empty.
            _lista = new ObservableCollection<Cliente>(lista);
            // The lambda reassigns the captured local lista, so the continuation reads the service
            // result rather than the empty list used to seed _lista.
            var taskC = new Task(() => lista = ClienteWs.Lista().Result);
            taskC.ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    // Items are added on the main thread because _lista backs the ListView shown
                    // on screen.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        foreach (var c in lista)
                            _lista.Add(c);
                        // Rebuilding the source through Listar applies any filter text typed
                        // before the data arrived.
                        _listView.ItemsSource = Listar();
                    });
                }
            });
            taskC.Start();

            var OpcoesLeituraToolbarItem = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };
            OpcoesLeituraToolbarItem.Clicked +=  async (sender, e) =>
            {
                // Replacing MainPage with a fresh NavigationPage drops the current navigation
                // stack instead of pushing a page onto it.
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };
            ToolbarItems.Add(OpcoesLeituraToolbarItem);

            _txtNome = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Nome",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center,
            };
            _txtNome.TextChanged += (sender, e) =>
            {
                _listView.ItemsSource = Listar();
            };

            _listView = new ListView
            {
                ItemsSource = Listar(),
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label nomeApres = new Label();
                    nomeApres.SetBinding(Label.TextProperty, "NomeApres");
                    nomeApres.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    nomeApres.FontAttributes = FontAttributes.Bold;

                    return new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(0, 10),
                            Orientation = StackOrientation.Vertical,
                            Children = {
                               nomeApres
                            }
                        }
                    };
                })
            };
            _listView.ItemsSource = Listar();
            _listView.ItemTapped += async (sender, e) =>
            {
                var item = (Cliente)e.Item;
                // The chosen customer is stored app-wide before this page is replaced, since the
                // new MainPage is built without arguments.
                App.ClienteOperacao = item;
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };

            Content = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    _txtNome,
                    new ScrollView
                    {
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Content = _listView
                    }
                }
            };
        }

        IEnumerable<Cliente> Listar()
        {
            try
            {
                IEnumerable<Cliente> resultado = _lista;

                // Null or empty text returns the whole collection unfiltered.
                if (!string.IsNullOrEmpty(_txtNome.Text))
                {
                    // This is a case-insensitive substring test on Nome: typing "ana" keeps a
                    // customer named "Mariana" because both sides are uppercased to "ANA" and
                    // "MARIANA" before Contains runs.
                    resultado = _lista.Where(m => m.Nome.ToString().ToUpper().Contains(_txtNome.Text.ToUpper()));
                }
                return resultado;
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back button, so this page is left only through
            // the Menu item or by tapping a customer.
            return true;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Waits 600 ms after the page appears before focusing the name box, so the keyboard
            // opens only after that pause.
            await Task.Delay(600);
            _txtNome.Focus();
        }

    }

}
