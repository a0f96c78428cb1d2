/*
 * Shows the storage positions of one inventory that are still pending for a client and opens the
 * counting page for whichever position the user picks. The constructor fetches the pending list
 * from the web service and blocks until it arrives, then builds the screen from it. A position can
 * be picked by tapping a row or by typing or scanning its address code. Either path ends in
 * SelecionarEnderecoAsync. That method goes straight to counting if the position is already
 * started, and otherwise asks for confirmation and starts it on the server first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FenreNix;
using FenreNix.Ws;
using AppWms.Models;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace AppWms.Paginas.Inventario
{
    public class ListaEnderecoInventarioPage : ContentPage
    {
        /// <summary>
        /// Pending positions loaded once in the constructor. The list, the barcode lookup and
        /// SelecionarEnderecoAsync all read it, and it is never reloaded while the page lives.
        /// </summary>
        List<InventarioPosicaoGalrivan> _lista;
        private ListView _listView;
        private Entry _txtCodigoBarrasEndereco;
        InventarioGalrivan _inventarioGalrivan;
        uint _idCliente;

        public ListaEnderecoInventarioPage(InventarioGalrivan inventarioGalrivan, uint idCliente)
        {
            this.Title = "Lista Endereços";

            _inventarioGalrivan = inventarioGalrivan;
            _idCliente = idCliente;

            var toolbarItem = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };
            toolbarItem.Clicked += async (sender, e) =>
            {
                App.Current.MainPage = new NavigationPage(new FenreNix.MainPage());
            };
            this.ToolbarItems.Add(toolbarItem);

            _txtCodigoBarrasEndereco = new Entry { FontSize = 16, FontAttributes = FontAttributes.Bold,HorizontalOptions = LayoutOptions.FillAndExpand,Placeholder = "Código Barras Endereço",PlaceholderColor = Color.FromHex("#D3D3D3"), HorizontalTextAlignment = TextAlignment.Center };
            // Only whole-number input is looked up. Any other text leaves idEnderecoItem at 0, and
            // the handler then does nothing and shows no message.
            _txtCodigoBarrasEndereco.Completed += (sender, e) =>
            {
                if (string.IsNullOrEmpty(_txtCodigoBarrasEndereco.Text))
                    return;

                // Catches whitespace-only input such as "  ", which passes the IsNullOrEmpty check
                // above.
                if (string.IsNullOrWhiteSpace(_txtCodigoBarrasEndereco.Text))
                    return;

                uint idEnderecoItem = 0;
                if (Util.IsNumericInteiroPositivo(_txtCodigoBarrasEndereco.Text))
                {
                    idEnderecoItem = uint.Parse(_txtCodigoBarrasEndereco.Text);
                }

                // The scanned code is matched against IdEnderecamento, but the selection is made
                // by IdPosicao. For example, a code of 57 matching a row with IdEnderecamento 57
                // and IdPosicao 12 selects position 12.
                if ((idEnderecoItem > 0) && (_lista.Count > 0))
                {
                    for (int i = 0; i < _lista.Count; i++)
                    {
                        if (idEnderecoItem == _lista[i].IdEnderecamento)
                        {
                            SelecionarEnderecoAsync(_lista[i].IdPosicao);
                            return;
                        }
                    }

                    // Reached only after a numeric code matched no row in the loaded list.
                    Util.ExibeMensagem("Consistência", "Endereço indisponível nesse inventário");
                }
            };

            Button buttonBarCode = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End,
            };
            buttonBarCode.Clicked += async (object sender, EventArgs e) =>
            {
                try
                {
                    var overlay = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    var buttonTorch = new Button { Text = "Ligar Lanterna" };
                    // Restricts the camera scanner to these four symbologies, so labels in other
                    // formats are not decoded.
                    MobileBarcodeScanningOptions options = new MobileBarcodeScanningOptions
                    {
                        PossibleFormats = new List<ZXing.BarcodeFormat>()
                                {
                                    ZXing.BarcodeFormat.CODE_128, ZXing.BarcodeFormat.CODE_39, ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.EAN_13
                                }
                    };
                    overlay.Children.Add(buttonTorch);

                    var scanPage = new ZXingScannerPage(
                        options, overlay
                    );

                    buttonTorch.Clicked += (r, s) =>
                    {
                        scanPage.ToggleTorch();
                    };

                    // Scanning stops at the first result so it is not reported again while the
                    // page closes. The pop and the text update run on the main thread because they
                    // touch the UI.
                    scanPage.OnScanResult += (result) =>
                    {
                        scanPage.IsScanning = false;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();

                            // The scanned text only fills the entry. The address lookup runs when
                            // the entry's Completed event fires.
                            _txtCodigoBarrasEndereco.Text = result.Text;
                        });
                    };

                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            StackLayout sl_endereco_interno = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
            sl_endereco_interno.Children.Add(_txtCodigoBarrasEndereco);
            sl_endereco_interno.Children.Add(buttonBarCode);

            // The fetch runs on a worker task, and the constructor waits for it. This guarantees
            // _lista is set before Listar() below reads it to fill the ListView.
            var t = new Task(() => {
                _lista = new InventarioWs().ListaEnderecamentoPendentes(_inventarioGalrivan.IdInventario, idCliente).Result;
                return;
            });
            t.Start();
            t.Wait();

            Label labelStatus = new Label { Text = "Endereços Disponíveis", FontSize = 14, FontAttributes = FontAttributes.Bold,HorizontalOptions = LayoutOptions.Center };

            _listView = new ListView()
            {
                HasUnevenRows = true,
                ItemsSource = Listar(),
                HeightRequest = 40,
            };
            // Each row shows the address and status text taken from the model's EnderecoApres and
            // StatusApres properties.
            _listView.ItemTemplate = new DataTemplate(() =>
            {
                Label lbl_endereco = new Label();
                lbl_endereco.SetBinding(Label.TextProperty, "EnderecoApres");
                lbl_endereco.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                lbl_endereco.FontAttributes = FontAttributes.Bold;

                Label lbl_Status = new Label();
                lbl_Status.SetBinding(Label.TextProperty, "StatusApres");
                lbl_Status.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                lbl_Status.FontAttributes = FontAttributes.Bold;

                ViewCell viewCell = new ViewCell();
                StackLayout vsl = new StackLayout { Padding = new Thickness(0, 10) };
                vsl.Orientation = StackOrientation.Vertical;
                vsl.Children.Add(lbl_endereco);
                vsl.Children.Add(lbl_Status);

                viewCell.View = vsl;
                return viewCell;
            });

            // Tapping a row passes its own IdPosicao, so no barcode lookup is involved.
            this._listView.ItemTapped += async (object sender, ItemTappedEventArgs e) =>
            {
                InventarioPosicaoGalrivan pos = (InventarioPosicaoGalrivan)e.Item;
                SelecionarEnderecoAsync(pos.IdPosicao);
            };

            ScrollView scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            var layout = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                sl_endereco_interno,
                labelStatus,
                scrollView
                }
            };

            Content = layout;
        }

        /// <summary>
        /// If at least one position already has a start time, only those started positions are
        /// shown. Otherwise every pending position is shown. With three positions, one started, the
        /// list shows one row; with none started, it shows all three. A null DataHoraInicio is not
        /// equal to "", so it counts as started.
        /// </summary>
        private IEnumerable<InventarioPosicaoGalrivan> Listar()
        {
            try
            {
                IEnumerable<InventarioPosicaoGalrivan> listaDisp = _lista;
                IEnumerable<InventarioPosicaoGalrivan> lista = _lista.Where(m => m.DataHoraInicio != "");

                if (lista != null && lista.Count() > 0)
                {
                    listaDisp = _lista.Where(m => m.DataHoraInicio != "");
                }

                return listaDisp;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returning true swallows the hardware back button. The page is left only through the Menu
        /// toolbar item or by selecting a position, both of which replace the main page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Does nothing for an empty list or a zero id. A position whose start time is already set
        /// opens the counting page directly, without contacting the server.
        /// </summary>
        private async void SelecionarEnderecoAsync(uint idPosicaoGalrivan)
        {
            try
            {
                if (_lista == null || _lista.Count == 0)
                    return;

                if (idPosicaoGalrivan == 0)
                    return;

                for (int i = 0; i < _lista.Count; i++)
                {
                    if (_lista[i].IdPosicao == idPosicaoGalrivan && _lista[i].DataHoraInicio != "")
                    {
                        _txtCodigoBarrasEndereco.Text = "";

                        // Replacing MainPage with a new NavigationPage discards this page instead
                        // of stacking the counting page on top of it.
                        App.Current.MainPage = new NavigationPage(new InventarioContagemPage(_inventarioGalrivan, idPosicaoGalrivan, _idCliente, _lista[i].Contagem, _lista[i]));

                        return;
                    }
                }

                // An unstarted position needs the user's confirmation, and then a server call to
                // start it, before counting can begin.
                if (await DisplayAlert("Inventário", "Tem certeza que deseja iniciar a contagem desta posição?", "Sim", "Não"))
                {
                    string result = await new InventarioWs().IniciarExecucaoEnderecamento(_inventarioGalrivan.IdInventario, idPosicaoGalrivan);

                    // An empty string from IniciarExecucaoEnderecamento means the start succeeded.
                    // Any other text is the reason it was refused and is shown to the user as is.
                    if (result == "")
                    {
                        ushort cont = 1;

                        if (_lista.Count > 0)
                        {
                            // A newly started position keeps its own count number; it stays 1 only
                            // if the list is empty, which the guard above already rules out.
                            cont = _lista.First(x => x.IdPosicao == idPosicaoGalrivan).Contagem;
                        }

                        // Looks up the same row again so the counting page receives the full
                        // position along with its count number.
                        InventarioPosicaoGalrivan posicaGalrivan = _lista.FirstOrDefault(x => x.IdPosicao == idPosicaoGalrivan);

                        _txtCodigoBarrasEndereco.Text = "";

                        App.Current.MainPage = new NavigationPage(new InventarioContagemPage(_inventarioGalrivan, idPosicaoGalrivan, _idCliente, cont, posicaGalrivan));
                    }
                    else
                    {
                        Util.ExibeMensagem("Consistência", result);
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // Focus is set after a 600 ms delay rather than straight away, so it is applied after
            // the page has appeared. The user can then type or scan an address code without
            // tapping the field first.
            await Task.Delay(600);

            _txtCodigoBarrasEndereco.Focus();
        }
    }
}
