/*
 * Shows a list of PreSaidaGalrivan items passed in by the caller and lets the operator pick one by
 * typing a code, scanning a barcode with the camera, or tapping a row. Typed and scanned codes
 * share one entry. Its Completed event and the OK button turn a 12-character barcode into the
 * integer held in its first six characters and pass the code to SelecionaPreSaidaAsync. A row tap
 * passes the item's SaidaCodigo to the same method. That method asks PreSaidaConferenciaCegaWs
 * whether the current user may work on the code, then searches _lista, stores the matching client
 * in App.ClienteOperacao and pushes ListaPreSaidaExpedicaoVolumePage. The entry is cleared once a
 * lookup is found, missed, refused or fails, and it is refocused whenever the page appears.
 */
using System;
using System.Collections.Generic;
using AppWms.Classes.Galrivan;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;
using FenreNix;
using FenreNix.Ws;

namespace AppWms.Paginas.PreSaida.Expedicao
{
    public class ListaPreSaidaExpedicaoPage : ContentPage
    {
        /// <summary>
        /// Items shown in the list and searched by SelecionaPreSaidaAsync. The page keeps the
        /// caller's reference, and a null or empty list makes every lookup return without any
        /// message.
        /// </summary>
        List<PreSaidaGalrivan> _lista;
        ListView _listView;
        /// <summary>
        /// Single input shared by keyboard entry, the camera scanner and the lookup method, which
        /// clears and refocuses it after a lookup.
        /// </summary>
        Entry _txtCodPreSaida;
        public ListaPreSaidaExpedicaoPage(List<PreSaidaGalrivan> lista)
        {
            Title = "Lista de Expedição";
            _lista = lista;

            var toolbarItem = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };
            // Replaces the whole navigation stack with a new MainPage instead of popping, so this
            // page and anything pushed above it are discarded.
            toolbarItem.Clicked += async (o, e) => {
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };
            ToolbarItems.Add(toolbarItem);

            #region Code Barras
            _txtCodPreSaida = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código Barras",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment=TextAlignment.Center
            };
            // Runs when the operator finishes typing. Empty or non-numeric text is ignored with no
            // message, unlike the OK button.
            _txtCodPreSaida.Completed += (sender, e) => {
                if (string.IsNullOrWhiteSpace(_txtCodPreSaida.Text))
                    return;
                else if (!Util.IsNumericInteiroPositivo(_txtCodPreSaida.Text))
                    return;
                // A 12-character code is reduced to the number in its first six characters and
                // written back, e.g. "001234567890" gives "001234", parsed to 1234 and shown as
                // "1234". Anything longer than 12 characters is dropped.
                if (_txtCodPreSaida.Text.Trim().Length == 12)
                    _txtCodPreSaida.Text = int.Parse(_txtCodPreSaida.Text.Substring(0, 6)).ToString();
                else if (_txtCodPreSaida.Text.Trim().Length > 12)
                    return;
                // TryParse rejects values above int.MaxValue, e.g. "99999999999" (11 digits), so
                // nothing happens. The lookup is async void and is not awaited, so the handler
                // returns at once.
                if (int.TryParse(_txtCodPreSaida.Text, out int codPreSaida))
                    SelecionaPreSaidaAsync(codPreSaida);

            };

            var btnCamera = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End
            };
            btnCamera.Clicked += async (c, e) => {
                try
                {
                    var overlay = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    var torchButton = new Button { Text = "Ligar Lanterna" };
                    // Only these four barcode formats are decoded; other symbologies are not
                    // reported.
                    var scanOptions = new MobileBarcodeScanningOptions
                    {
                        PossibleFormats = new List<ZXing.BarcodeFormat>()
                        {
                            ZXing.BarcodeFormat.EAN_13, ZXing.BarcodeFormat.CODE_128, ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.CODE_39
                        }
                    };
                    overlay.Children.Add(torchButton);


                    var scanPage = new ZXingScannerPage(scanOptions, overlay);

                    torchButton.Clicked += (ra, se) => {
                        scanPage.ToggleTorch();
                    };

                    // Setting IsScanning to false first stops further decoding before the page is
                    // popped. The UI changes are posted to the main thread. The scanned text is
                    // only placed in the entry, and nothing here starts the lookup: the operator
                    // confirms it with OK or the keyboard.
                    scanPage.OnScanResult += (result) =>
                    {
                        scanPage.IsScanning = false;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // PopAsync is not awaited, so the text is set while the scanner page
                            // is still closing.
                            Navigation.PopAsync();
                            _txtCodPreSaida.Text = result.Text;
                        });
                    };
                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception err)
                {
                    // Errors raised while building or pushing the scanner page, such as a camera
                    // failure, are shown in an alert and the page stays as it was.
                    await DisplayAlert("Erro", err.Message, "Ok", null);
                }
            };

            var btnOk = new Button
            {
                Text = "OK",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Same reduction and lookup as Completed, but empty or non-numeric text shows a
            // message and refocuses the entry instead of being ignored.
            btnOk.Clicked += (sender, e) => {
                if (string.IsNullOrWhiteSpace(_txtCodPreSaida.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras/ Cód. da Pré-Saida");
                    _txtCodPreSaida.Focus();
                }
                else if (!Util.IsNumericInteiroPositivo(_txtCodPreSaida.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras/ Cód. da Pré-Saida");
                    _txtCodPreSaida.Focus();
                }
                else
                {
                    if (_txtCodPreSaida.Text.Trim().Length == 12)
                        _txtCodPreSaida.Text = int.Parse(_txtCodPreSaida.Text.Substring(0, 6)).ToString();
                    else if (_txtCodPreSaida.Text.Trim().Length > 12)
                        return;
                    if (int.TryParse(_txtCodPreSaida.Text, out int codPreSaida))
                        SelecionaPreSaidaAsync(codPreSaida);
                }
            };

            
            var codPreSaidaStackLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                    {
                        _txtCodPreSaida,  btnCamera, btnOk
                    }
            };
            #endregion

            _listView = new ListView
            {
                HasUnevenRows = true,
                HeightRequest = 40
            };

            
            _listView.ItemsSource = _lista;

            // Each row stacks three labels bound by name to NfPreSaidaApres, ClienteApres and
            // DataApres. Renaming those properties would leave the labels blank with no error,
            // because string bindings fail silently.
            _listView.ItemTemplate = new DataTemplate(() =>
            {
                var nf = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) };
                nf.SetBinding(Label.TextProperty, "NfPreSaidaApres");

                var cliente = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
                cliente.SetBinding(Label.TextProperty, "ClienteApres");

                var data = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
                data.SetBinding(Label.TextProperty, "DataApres");

                return new ViewCell
                {
                    View = new StackLayout
                    {
                        Padding = new Thickness(0, 10, 0, 0),
                        Orientation = StackOrientation.Vertical,
                        Children =
                            {
                                nf, cliente, data
                            }
                    }
                };
            });

            // A tap goes through the same lookup as a typed code, so the permission check still
            // applies and the list is searched again for the item's SaidaCodigo.
            _listView.ItemTapped += async (sender, e) =>
            {
                var item = (PreSaidaGalrivan)e.Item;
                SelecionaPreSaidaAsync(item.SaidaCodigo);
            };
            var scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };
            var pageLayout = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                    {
                        codPreSaidaStackLayout,
                        scrollView
                    }
            };
            Content = pageLayout;
        }
        protected override bool OnBackButtonPressed()
        {
            // Always prevent the back button.
            return true;
        }
        /// <summary>
        /// Called without being awaited. Every exception inside is caught and shown by the catch
        /// below. Checks run in this order: the list is present, the code is non-zero, the service
        /// grants permission, then a linear search finds the first item whose SaidaCodigo matches.
        /// </summary>
        async void SelecionaPreSaidaAsync(int codPreSaida)
        {
            try
            {
                if ((_lista == null) || (_lista.Count == 0))
                    return;
                else
                {
                    if (codPreSaida == 0)
                        return;
                    // On refusal the explanation is shown and the entry is reset, and the list is
                    // not searched at all.
                    if (!await PreSaidaConferenciaCegaWs.PermitirUsuarioConferenciaCegaAsync(codPreSaida))
                    {
                        Util.ExibeMensagem("Consistência", "Não é possível avançar nesta Pré-Saida, pois já existe outro conferente definido e não foi habilitado ajuda." + Environment.NewLine
                            + "Para que você possa participar da conferência desta Pré-Saida uma das opções abaixo deverão ser realizadas pelo Analista:" + Environment.NewLine
                            + "1 - Habilitar a opção de Ajuda de Conferência" + Environment.NewLine
                            + "2 - Trocar o conferente atual pelo seu usuário");
                        _txtCodPreSaida.Text = "";
                        _txtCodPreSaida.Focus();
                        return;
                    }

                    for (int i = 0; i < _lista.Count; i++)
                    {
                        if (_lista[i].SaidaCodigo == codPreSaida)
                        {
                            // A new Cliente built from the matched item replaces any previous
                            // App.ClienteOperacao before the next page is pushed.
                            App.ClienteOperacao = new Classes.Cliente();
                            App.ClienteOperacao.IdCliente = _lista[i].IdCliente;
                            App.ClienteOperacao.Nome = _lista[i].Cliente;
                            _txtCodPreSaida.Text = "";
                            // Only the first match is used; later items with the same SaidaCodigo
                            // are never reached.
                            await Navigation.PushAsync(new ListaPreSaidaExpedicaoVolumePage(_lista[i]));
                            return;
                        }

                    }
                    // Reached when no item matches. The message quotes the entry text, not
                    // codPreSaida. After a 12-character code it therefore shows the reduced value,
                    // e.g. "1234".
                    Util.ExibeMensagem("Pré-Saída", $"Não foi encontrada Pré-Saída com o código {_txtCodPreSaida.Text.Trim()}");
                    _txtCodPreSaida.Text = "";
                    _txtCodPreSaida.Focus();

                }
            }
            catch (Exception err)
            {
                // Covers failures from the permission service or from navigation. The entry is
                // reset the same way as after a miss.
                await DisplayAlert("Erro", err.Message, "Ok");
                _txtCodPreSaida.Text = "";
                _txtCodPreSaida.Focus();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs each time the page is shown, including after the scanner or volume page is
            // popped, so the next code can be typed or scanned immediately.
            _txtCodPreSaida.Focus();
        }


        /// <summary>
        /// Handler with the same empty, numeric and 12-character checks as the constructor's
        /// Completed lambda, ending in the same unawaited lookup.
        /// </summary>
        void CodPreSaidaCompleted(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_txtCodPreSaida.Text))
                return;
            else if (!Util.IsNumericInteiroPositivo(_txtCodPreSaida.Text))
                return;
            if (_txtCodPreSaida.Text.Trim().Length == 12)
                _txtCodPreSaida.Text = int.Parse(_txtCodPreSaida.Text.Substring(0, 6)).ToString();
            else if (_txtCodPreSaida.Text.Trim().Length > 12)
                return;
            if (int.TryParse(_txtCodPreSaida.Text, out int codPreSaida))
                SelecionaPreSaidaAsync(codPreSaida);

        }
        /// <summary>
        /// Same scanner setup as the constructor's camera lambda: four formats, a torch toggle in
        /// the overlay, and the result written to the entry on the main thread.
        /// </summary>
        async void CameraClicked(object c, EventArgs e)
        {
            try
            {
                var overlay = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                var torchButton = new Button { Text = "Ligar Lanterna" };
                var scanOptions = new MobileBarcodeScanningOptions
                {
                    PossibleFormats = new List<ZXing.BarcodeFormat>()
                        {
                            ZXing.BarcodeFormat.EAN_13, ZXing.BarcodeFormat.CODE_128, ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.CODE_39
                        }
                };
                overlay.Children.Add(torchButton);


                var scanPage = new ZXingScannerPage(scanOptions, overlay);

                torchButton.Clicked += (ra, se) => {
                    scanPage.ToggleTorch();
                };

                scanPage.OnScanResult += (result) =>
                {
                    scanPage.IsScanning = false;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Navigation.PopAsync();
                        _txtCodPreSaida.Text = result.Text;
                    });
                };
                await Navigation.PushAsync(scanPage);
            }
            catch (Exception err)
            {
                await DisplayAlert("Erro", err.Message, "Ok", null);
            }
        }

        /// <summary>
        /// Same steps as the OK lambda: a message for empty or non-numeric text, then the
        /// 12-character reduction and the lookup.
        /// </summary>
        void OkClicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_txtCodPreSaida.Text))
            {
                Util.ExibeMensagem("Consistência", "Informe o código de barras/ Cód. da Pré-Saida");
                _txtCodPreSaida.Focus();
            }
            else if (!Util.IsNumericInteiroPositivo(_txtCodPreSaida.Text))
            {
                Util.ExibeMensagem("Consistência", "Informe o código de barras/ Cód. da Pré-Saida");
                _txtCodPreSaida.Focus();
            }
            else
            {
                if (_txtCodPreSaida.Text.Trim().Length == 12)
                    _txtCodPreSaida.Text = int.Parse(_txtCodPreSaida.Text.Substring(0, 6)).ToString();
                else if (_txtCodPreSaida.Text.Trim().Length > 12)
                    return;
                if (int.TryParse(_txtCodPreSaida.Text, out int codPreSaida))
                    SelecionaPreSaidaAsync(codPreSaida);
            }
        }

        /// <summary>
        /// Same as the ItemTapped lambda: looks up the tapped item's SaidaCodigo through
        /// SelecionaPreSaidaAsync.
        /// </summary>
        async void PreSaidaTapped(object sender, ItemTappedEventArgs e)
        {
            var item = (PreSaidaGalrivan)e.Item;
            SelecionaPreSaidaAsync(item.SaidaCodigo);
        }

    }
}
