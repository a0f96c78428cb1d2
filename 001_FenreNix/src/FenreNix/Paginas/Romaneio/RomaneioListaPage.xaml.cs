/*
 * Shows the pending shipping manifests, downloaded once when the page is built, and lets the user
 * narrow them by typed Id, by carrier or by a scanned barcode. ListaRomaneio fills _listaBean from
 * the server. Listar copies it into _lista, applies the text filter, binds the list, rebuilds the
 * carrier picker and updates the count label. ListarPorTransportadora then filters _lista.
 * _listView must exist before Listar runs, and tapping a manifest opens its detail page with the
 * code of the first expedition address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

using Xamarin.Forms;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using FenreNix.Classes;
using FenreNix.Ws;
using ZXing.Net.Mobile.Forms;
using AppWms.Classes;
using FenreNix;
namespace FenreNix.Paginas.Romaneio
{
    public class RomaneioListaPage : ContentPage
    {
        private Entry _txtBusca;
        /// <summary>
        /// Raw manifests from the server; stays an empty list when the download fails or returns an
        /// error.
        /// </summary>
        private List<FenreNix.Classes.Romaneio> _listaBean = new List<FenreNix.Classes.Romaneio>();
        /// <summary>
        /// Unfiltered copy of _listaBean, rebuilt on every Listar call; the carrier filter reads
        /// it.
        /// </summary>
        private ObservableCollection<FenreNix.Classes.Romaneio> _lista;
        private ListView _listView;
        private Label _qtdRomaneios;
        private Button _LerCodigoBarras;
        private Picker _filtroTransportadora;
        public RomaneioListaPage()
        {
            try
            {
                // Both toolbar items leave by replacing Application.Current.MainPage instead of
                // popping, so the back button is hidden.
                NavigationPage.SetHasBackButton(this, false);
                Title = "Romaneios";
                BackgroundImageSource = "fundo.png";

                ToolbarItem toolbarAdicionarCliente = new ToolbarItem
                {
                    Text = "Adicionar",
                    Order = ToolbarItemOrder.Primary

                };
                toolbarAdicionarCliente.Clicked += async (sender, e) =>
                {
                    Application.Current.MainPage = new NavigationPage(new RomaneioListaClientePage());
                };
                ToolbarItems.Add(toolbarAdicionarCliente);
                ToolbarItem toolbarVoltarMenu = new ToolbarItem
                {
                    Text = "Menu",
                    Order = ToolbarItemOrder.Secondary
                };
                toolbarVoltarMenu.Clicked += async (sender, e) =>
                {
                    Application.Current.MainPage = new NavigationPage(new MainPage());
                };

                ToolbarItems.Add(toolbarVoltarMenu);
                _LerCodigoBarras = new Button { Text = "Ler Código de Barras" };
                _LerCodigoBarras.HorizontalOptions = LayoutOptions.CenterAndExpand;
                _LerCodigoBarras.Clicked += async (sender, e) =>
                {
                    await AtivarCameraAsync();
                };

                _qtdRomaneios = new Label();
                _qtdRomaneios.TextColor = Color.White;
                _qtdRomaneios.FontSize = 15;
                _qtdRomaneios.Text = "Quantidade de Romaneios Encontrados: 0";
                _qtdRomaneios.Padding = 5;

                _txtBusca = new Entry { Placeholder = "filtrar...", PlaceholderColor = Color.WhiteSmoke, HorizontalTextAlignment = TextAlignment.Center };
                _txtBusca.Keyboard = Keyboard.Numeric;
                _txtBusca.TextChanged += (sender, e) =>
                {
                    // Listar already assigns ItemsSource itself; this assignment sets the same
                    // sequence again.
                    _listView.ItemsSource = Listar(_txtBusca.Text);
                };

                // Dropdown para filtrar transportadora
                _filtroTransportadora = new Picker
                {
                    Title = "Filtrar transportadora...",
                    TitleColor = Color.WhiteSmoke,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                _filtroTransportadora.SelectedIndexChanged += (sender, e) =>
                {
                    // Index -1 means nothing is selected, which happens after the picker items are
                    // rebuilt, so no carrier filter runs then.
                    if (_filtroTransportadora.SelectedIndex != -1)
                    {
                        string transportadoraSelecionada = _filtroTransportadora.Items[_filtroTransportadora.SelectedIndex];
                        // Ignores the text in _txtBusca: it filters the full _lista, although the
                        // picker choices came from the text-filtered list.
                        _listView.ItemsSource = ListarPorTransportadora(transportadoraSelecionada);
                    }
                };

                StackLayout stk = new StackLayout
                {
                    Children =
                    {
                        _LerCodigoBarras,
                        _txtBusca,
                        _filtroTransportadora,
                        _qtdRomaneios
                    }
                };
                
                // Each row binds four display properties of the manifest by name, so renaming them
                // breaks the binding without a compile error.
                _listView = new ListView
                {
                    HasUnevenRows = true,
                    HeightRequest = 40,
                    ItemTemplate = new DataTemplate(() =>
                    {
                        Label RomaneioApres = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), FontAttributes = FontAttributes.Bold, TextColor = Color.White };
                        RomaneioApres.SetBinding(Label.TextProperty, "RomaneioApres");

                        Label QtdPreSaidaApres = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), TextColor = Color.White };
                        QtdPreSaidaApres.SetBinding(Label.TextProperty, "QtdPreSaidaApres");

                        Label TransportadoraApres = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), TextColor = Color.White };
                        TransportadoraApres.SetBinding(Label.TextProperty, "TransportadoraApres");

                        Label DataHoraApres = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), TextColor = Color.White };
                        DataHoraApres.SetBinding(Label.TextProperty, "DataHoraApres");

                        StackLayout focoStack = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Padding = 5 };
                        focoStack.Children.Add(RomaneioApres);
                        focoStack.Children.Add(QtdPreSaidaApres);
                        focoStack.Children.Add(TransportadoraApres);
                        focoStack.Children.Add(DataHoraApres);

                        StackLayout globalStack = new StackLayout { Orientation = StackOrientation.Vertical, Padding = 5 };
                        globalStack.Children.Add(focoStack);
                        return new ViewCell { View = globalStack };
                    })
                };


                _listView.ItemTapped += async (sender, e) =>
                {
                    //Procurar o endereco gerado para expedição
                    FenreNix.Classes.Romaneio ss = (FenreNix.Classes.Romaneio)e.Item;
                    try
                    {
                        // Runs synchronously inside the tap handler, so the UI waits for this
                        // call.
                        List<Enderecamento> _enderecos = new FenreNix.Ws.EnderecamentoWs().ListaEnderecoExpedicao(0, "", "", "", "", true);

                        // Uses the code of the first returned address; an empty list throws here
                        // and goes to the catch below.
                        await Navigation.PushAsync(new RomaneioDetalhePage(ss.Id, int.Parse(_enderecos[0].Codigo.ToString())));
                    }
                    catch (Exception ex)
                    {
                        Util.ExibeMensagem("Expedição", "Não foi possível localizar a lista de endereços de expedição. " + ex.Message);
                        // Any failure in the lookup or the navigation sends the user back to the
                        // main menu.
                        Application.Current.MainPage = new NavigationPage(new MainPage());

                    }

                };

                ScrollView scrollView = new ScrollView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Content = _listView
                };

                StackLayout Stack = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = {stk,scrollView}
                    , Margin = new Thickness(10,10,10,20)
                };
                // Must run before Listar so that _listaBean holds the server data when the first
                // list is bound.
                ListaRomaneio();
                Listar("");
                this.Content = Stack;

            }
            catch (Exception)
            {

                throw;
            }
        }
        /// <summary>
        /// Returns a lazy query, so each later enumeration reapplies the Where over _lista.
        /// </summary>
        private IEnumerable<FenreNix.Classes.Romaneio> Listar(string filtro = "")
        {
            try
            {
                _lista = new ObservableCollection<FenreNix.Classes.Romaneio>(_listaBean);
                var lista = _lista.AsEnumerable();
                if (!string.IsNullOrEmpty(filtro))
                {
                    // The filter is parsed as an int, so a leading-zero entry like "007" matches
                    // Ids containing "7"; text that is not a whole number, or exceeds int range,
                    // is matched as typed.
                    int numeroFiltro;
                    string busca = int.TryParse(filtro, out numeroFiltro) ? numeroFiltro.ToString() : filtro;
                    // The search string is not upper-cased, so only the Id text is case-folded.
                    lista = _lista.Where(m => m.Id.ToString().ToUpper().Contains(busca));
                }
                _listView.ItemsSource = lista;
                // The carrier choices come from the filtered list, so typing a filter narrows the
                // picker to carriers that still have matches.
                PreencherDropDownTransportadora(lista);
                // Count() enumerates the query a second time to label how many manifests match.
                _qtdRomaneios.Text = "Quantidade de Romaneios Encontrados: " + (lista.Count()).ToString();
                return lista;

            }
            catch (Exception)
            {

                throw;
            }
        }        
        private void PreencherDropDownTransportadora(IEnumerable<FenreNix.Classes.Romaneio> listaFiltrada)
        {
            // Each carrier name appears once, in default string order.
            List<string> transportadoras = listaFiltrada.Select(r => r.NomeTransportadora).Distinct().OrderBy(t => t).ToList();
            _filtroTransportadora.Items.Clear();
            foreach (var item in transportadoras)
            {
                _filtroTransportadora.Items.Add(item);
            }
        }
        /// <summary>
        /// Case-insensitive match, so "abc" and "ABC" select the same manifests.
        /// </summary>
        private IEnumerable<FenreNix.Classes.Romaneio> ListarPorTransportadora(string transportadora)
        {
            try
            {
                // A manifest with a null carrier name only matches a null selection.
                var lista = _lista.Where(m => string.Equals(m.NomeTransportadora, transportadora, StringComparison.OrdinalIgnoreCase));
                // Shows only the matching manifests and updates the count, but leaves the picker
                // choices unchanged.
                _listView.ItemsSource = lista;
                _qtdRomaneios.Text = "Quantidade de Romaneios Encontrados: " + lista.Count().ToString();
                return lista;

            }
            catch (Exception)
            {

                throw;
            }
        }


        /// <summary>
        /// Opens a ZXing scanner page and turns a scanned number into the text filter.
        /// </summary>
        public async System.Threading.Tasks.Task AtivarCameraAsync()
        {
            var scan = new ZXingScannerPage();
            await Navigation.PushAsync(scan);

            // The handler is attached after the push completes and marshals to the main thread,
            // because navigation and control updates must run there.
            scan.OnScanResult += (result) =>

            Device.BeginInvokeOnMainThread(async () =>

            {
                // Closes the scanner before the result is applied.
                await Navigation.PopAsync();

                // An empty or null scan just closes the scanner and leaves the filter unchanged.
                if (result != null && result.Text != null && result.Text != "")
                {
                    int codigo = 0;
                    // A text that cannot be parsed as an int leaves codigo at 0, so for example
                    // "ABC" becomes the filter "0", and leading zeros drop: "00123" becomes "123".
                    if (Int32.TryParse(result.Text, out codigo))
                    {
                        codigo = Int32.Parse(result.Text.ToString());
                    }
                    // Setting the text fires TextChanged, which runs Listar with the scanned
                    // value.
                    _txtBusca.Text = codigo.ToString();
                }
            });
        }

        /// <summary>
        /// Downloads the manifest list and stores it in _listaBean, or shows an error message.
        /// </summary>
        private void ListaRomaneio()
        {
            List<FenreNix.Classes.Romaneio> lista = new List<FenreNix.Classes.Romaneio>();
            try
            {
                string acao = "Romaneio/ListaRomaneio";
                string resultado = "";
                // Start plus Wait blocks the constructor until the request finishes, so resultado
                // is filled before the checks below.
                Task task = new Task(() =>
                {
                    resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result;
                });
                task.Start();
                task.Wait();
                // The error check only matches "Erro=" after the first character, as in a JSON
                // string such as "\"Erro=>Sem dados\"", where it sits at index 1.
                if (resultado.IndexOf("Erro=") > 0)
                {
                    // The body is a JSON string, so it is deserialized before the "Erro=>" prefix
                    // is stripped, and the user is sent back to the main menu.
                    string erro = JsonConvert.DeserializeObject<string>(resultado);
                    Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));
                    Application.Current.MainPage = new NavigationPage(new MainPage());
                    return;
                }
                else
                {
                    // Replaces _listaBean only on success, so on failure the earlier empty list
                    // stays.
                    lista = JsonConvert.DeserializeObject<List<FenreNix.Classes.Romaneio>>(resultado);
                    _listaBean = lista;
                }
            }
            catch (Exception e)
            {
                // Any exception, from the request or from bad JSON, only shows a message, and the
                // page still builds with an empty list.
                Util.ExibeMensagem("Romaneio", "Houve um erro ao listar os romaneios pendentes. " + e.Message);
            }
        }
    }
}
