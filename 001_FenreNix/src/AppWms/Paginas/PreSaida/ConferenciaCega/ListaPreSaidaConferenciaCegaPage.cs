/*
 * Lists pre-shipments awaiting blind checking and opens the checking flow for the one the user
 * picks. A pick can come from a code typed or scanned into the entry, or from tapping a row. Every
 * path ends in SelecionaPreSaidaAsync. That method asks the web service whether the current user
 * may check that pre-shipment, then finds it in the list held in _lista. It sets the app-wide
 * ClienteOperacao and pushes one of two pages, depending on the entry's separation and
 * pallet-label flags. The hardware back button is blocked, so the toolbar Menu item is the way
 * out.
 */
using System;
using System.Collections.Generic;
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using FenreNix;
using FenreNix.Ws;
using FenreNix.Paginas.PreSaida.Separacao;

using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace AppWms.Paginas.PreSaida.ConferenciaCega
{
    public class ListaPreSaidaConferenciaCegaPage : ContentPage
    {
        #region Atributos

        /// <summary>
        /// Same list instance given to the constructor; it is the ListView source and the only
        /// place codes are looked up, so codes not in it cannot be opened.
        /// </summary>
        private List<PreSaidaGalrivan> _lista;
        private ListView _listView;
        private Entry _txtCodPreSaida;

        #endregion

        #region Construtores

        public ListaPreSaidaConferenciaCegaPage(List<PreSaidaGalrivan> lista)
        {
            Title = "Lista Conf. Cega";
            _lista = lista;

            var miMenu = new ToolbarItem { Text = "Menu", Order = ToolbarItemOrder.Primary };
            miMenu.Clicked += async (sender, e) =>
            {
                // Replaces the whole main page with a fresh navigation stack, discarding this page
                // and anything pushed beneath it.
                App.Current.MainPage = new NavigationPage(new MainPage());
            };
            ToolbarItems.Add(miMenu);

            _txtCodPreSaida = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código Barras",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center
            };
            // Enter key on the entry: invalid input is ignored silently here, unlike the OK button
            // which shows a message.
            _txtCodPreSaida.Completed += (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtCodPreSaida.Text) == true)
                    return;

                if (!Util.IsNumericInteiroPositivo(_txtCodPreSaida.Text))
                    return;

                // A 12-digit barcode carries the pre-shipment code in its first six digits, e.g.
                // "001234567890" becomes "001234", then 1234. Any input longer than 12 digits is
                // dropped.
                if (_txtCodPreSaida.Text.Trim().Length == 12)
                    _txtCodPreSaida.Text = int.Parse(_txtCodPreSaida.Text.Substring(0, 6)).ToString();
                else if (_txtCodPreSaida.Text.Trim().Length > 12)
                    return;

                // TryParse drops numbers up to 12 digits that exceed int range, e.g.
                // "99999999999", without any message.
                if (int.TryParse(_txtCodPreSaida.Text, out int codPreSaida))
                    SelecionaPreSaidaAsync(codPreSaida);
            };

            var btnQrCode = new Button { WidthRequest = 80, ImageSource = "camera.png", HorizontalOptions = LayoutOptions.End };
            btnQrCode.Clicked += async (c, e) =>
            {
                try
                {
                    var stack = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };
                    var torch = new Button { Text = "Ligar Lanterna" };

                    var options = new MobileBarcodeScanningOptions
                    {
                        PossibleFormats = new List<ZXing.BarcodeFormat>
                        {
                            ZXing.BarcodeFormat.EAN_13,
                            ZXing.BarcodeFormat.CODE_128,
                            ZXing.BarcodeFormat.QR_CODE,
                            ZXing.BarcodeFormat.CODE_39
                        }
                    };

                    stack.Children.Add(torch);

                    var _zxing = new ZXingScannerPage(options, stack);
                    torch.Clicked += (r, s) => _zxing.ToggleTorch();
                    // Scanning is stopped first so the callback does not fire again while the page
                    // is popped. Page work is marshalled to the UI thread.
                    _zxing.OnScanResult += (result) =>
                    {
                        _zxing.IsScanning = false;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();
                            // Setting Text does not raise Completed, so a scanned code still needs
                            // Enter or OK to be opened.
                            _txtCodPreSaida.Text = result.Text;
                        });
                    };

                    await Navigation.PushAsync(_zxing);
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            var btnOk = new Button { Text = "OK", HorizontalOptions = LayoutOptions.FillAndExpand };
            // Same normalization as the Completed handler, but empty or non-numeric input shows a
            // message and refocuses. Codes over 12 digits still return silently.
            btnOk.Clicked += (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtCodPreSaida.Text) == true)
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras/ Cód. da Pré-Saida");
                    _txtCodPreSaida.Focus();
                    return;
                }

                if (!Util.IsNumericInteiroPositivo(_txtCodPreSaida.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras/ Cód. da Pré-Saida");
                    _txtCodPreSaida.Focus();
                    return;
                }

                if (_txtCodPreSaida.Text.Trim().Length == 12)
                    _txtCodPreSaida.Text = int.Parse(_txtCodPreSaida.Text.Substring(0, 6)).ToString();
                else if (_txtCodPreSaida.Text.Trim().Length > 12)
                    return;

                if (int.TryParse(_txtCodPreSaida.Text, out int codPreSaida))
                    SelecionaPreSaidaAsync(codPreSaida);
            };

            var stackTxtPreSaida = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    _txtCodPreSaida,
                    btnQrCode,
                    btnOk
                }
            };

            // Each row binds to the presentation properties NfPreSaidaApres, ClienteApres and
            // DataApres of the item. A missing property leaves that label empty rather than
            // failing.
            _listView = new ListView
            {
                HasUnevenRows = true,
                ItemsSource = _lista,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label lblNfSaida = new Label();
                    lblNfSaida.SetBinding(Label.TextProperty, "NfPreSaidaApres");
                    lblNfSaida.FontSize = Device.GetNamedSize(size: NamedSize.Medium, targetElementType: typeof(Label));

                    Label lblCliente = new Label();
                    lblCliente.SetBinding(Label.TextProperty, "ClienteApres");
                    lblCliente.FontSize = Device.GetNamedSize(size: NamedSize.Small, targetElementType: typeof(Label));

                    Label lblData = new Label();
                    lblData.SetBinding(Label.TextProperty, "DataApres");
                    lblData.FontSize = Device.GetNamedSize(size: NamedSize.Small, targetElementType: typeof(Label));

                    return new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(0, 10, 0, 0),
                            Orientation = StackOrientation.Vertical,
                            Children =
                            {
                                lblNfSaida,
                                lblCliente,
                                lblData
                            }
                        }
                    };
                })
            };

            // Tapping a row goes through the same permission check as a typed code, using the
            // item's SaidaCodigo.
            _listView.ItemTapped += async (sender, e) =>
            {
                var preSaida = (PreSaidaGalrivan)e.Item;
                SelecionaPreSaidaAsync(preSaida.SaidaCodigo);
            };

            var scrol = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            Content = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    stackTxtPreSaida,
                    scrol
                }
            };
        }

        #endregion

        /// <summary>
        /// Returning true consumes the hardware back press, so this page can only be left through
        /// the Menu item or by navigating forward.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// async void because it is fired from event handlers that do not await it. All exceptions
        /// must therefore be caught inside, as below. Returns without a message when the list is
        /// empty or the code is 0.
        /// </summary>
        private async void SelecionaPreSaidaAsync(int codPreSaida)
        {
            try
            {
                if (_lista == null || _lista.Count == 0 || codPreSaida == 0)
                    return;

                // Permission is checked against the server before the local list is searched. A
                // code absent from the list still costs a service call, then ends at the bare
                // return after the loop, leaving the entry text in place.
                if (await PreSaidaConferenciaCegaWs.PermitirUsuarioConferenciaCegaAsync(codPreSaida))
                {
                    for (int i = 0; i < _lista.Count; i++)
                    {
                        // The first entry with a matching SaidaCodigo wins; later duplicates are
                        // never reached.
                        if (_lista[i].SaidaCodigo == codPreSaida)
                        {
                            // ClienteOperacao is static app state read by later pages, so it is
                            // set before navigating.
                            App.ClienteOperacao = new Cliente();
                            App.ClienteOperacao.IdCliente = _lista[i].IdCliente;
                            App.ClienteOperacao.Nome = _lista[i].Cliente;

                            // Cleared before pushing so the field is empty when the user comes
                            // back to this page.
                            _txtCodPreSaida.Text = "";
                            // Only when both separation and pallet labelling are on does the flow
                            // start at pallet identification. Every other combination goes
                            // straight to the product list.
                            if (_lista[i].ComSeparacao && _lista[i].EtiquetaPallet == true)
                            {
                                await Navigation.PushAsync(new PreSaidaIdentificacaoPalletConfCegaGalrivanPage(_lista[i], _lista[i].IdCliente));
                                return;
                            }
                            else
                            {
                                await Navigation.PushAsync(new ListaPreSaidaProdutoConferenciaCegaPage(_lista[i], _lista[i].IdCliente, "", true, false));
                                return;
                            }
                        }
                    }
                    return;
                }
                else
                    Util.ExibeMensagem("Consistência", "Não é possível avançar nesta Pré-Saida, pois já existe outro conferente definido e não foi habilitado ajuda." + Environment.NewLine +
                                                        "Para que você possa participar da conferência desta Pré-Saida uma das opções abaixo deverão ser realizadas pelo Analista:" + Environment.NewLine +
                                                        "1 - Habilitar a opção de Ajuda de Conferência" + Environment.NewLine +
                                                        "2 - Trocar o conferente atual pelo seu usuário");

                // Reached only after the denial message, since every allowed path returns above.
                _txtCodPreSaida.Text = "";
                _txtCodPreSaida.Focus();
            }
            catch (Exception ex)
            {
                // Service or navigation failures show the exception message, then reset the entry
                // for the next scan.
                await DisplayAlert("Erro", ex.Message, "Ok");
                _txtCodPreSaida.Text = "";
                _txtCodPreSaida.Focus();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Runs each time the page reappears, including after popping back from the scanner or
            // the checking pages. Focus is set so a hardware scanner can type straight into the
            // field.
            _txtCodPreSaida.Focus();
        }
    }
}
