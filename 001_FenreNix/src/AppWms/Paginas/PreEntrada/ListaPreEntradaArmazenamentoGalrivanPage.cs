/*
 * Shows the pending pre-entries passed in by the caller and lets the user pick one for storage by
 * typing or scanning its code, or by tapping it in the list. Both the text entry and the OK button
 * normalise the typed code and then call SelecionaPreEntradaAsync, and list taps call it directly
 * with the item's EntradaCodigo. That method asks the web services whether the current user may
 * work on the pre-entry and whether the client has an open inventory. It then stores the client in
 * App.ClienteOperacao and pushes either the pallet identification page or the product list page.
 * The camera scanner only fills the entry field, so the user still confirms the scanned code
 * through the entry or the OK button.
 */
using System;
using System.Collections.Generic;
using FenreNix;
using FenreNix.Ws;
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using AppWms.Ws;
using Xamarin.Forms;

namespace AppWms.Paginas.PreEntrada
{
    public class ListaPreEntradaArmazenamentoGalrivanPage : ContentPage
    {
        /// <summary>
        /// Pending pre-entries supplied by the caller, shared by the list view and
        /// SelecionaPreEntradaAsync; codes not found here are ignored.
        /// </summary>
        private List<PreEntradaGalrivan> _lista;
        private ListView _listView;
        /// <summary>
        /// Single input for the pre-entry code or barcode, read by both confirmation paths and
        /// cleared after a successful or failed selection.
        /// </summary>
        private Entry _txtCodPreEntrada;
        public ListaPreEntradaArmazenamentoGalrivanPage(List<PreEntradaGalrivan> lista)
        {
            Title = "Armazenamento";
            _lista = lista;

            var menu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary,
            };
            menu.Clicked += async (sender, e) =>
            {
                // Replaces the application's main page with a new navigation stack rooted at
                // MainPage, so every page pushed from here is discarded rather than popped.
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };
            ToolbarItems.Add(menu);

            _txtCodPreEntrada = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código Barras",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center
            };
            // Raised when the user confirms the entry from the keyboard; unlike the OK button,
            // every invalid input here returns silently without a message.
            _txtCodPreEntrada.Completed += (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtCodPreEntrada.Text))
                    return;
                if (!Util.IsNumericInteiroPositivo(_txtCodPreEntrada.Text))
                    return;
                // A 12-digit barcode carries the pre-entry code in its first six digits; for
                // example "001234567890" takes "001234", which parses to 1234 and replaces the
                // field text before the final parse.
                if (_txtCodPreEntrada.Text.Trim().Length == 12)
                    _txtCodPreEntrada.Text = int.Parse(_txtCodPreEntrada.Text.Substring(0, 6)).ToString();
                else if (_txtCodPreEntrada.Text.Trim().Length > 12)
                    return;

                int codPreEntrada;
                // TryParse also rejects numeric strings that exceed int.MaxValue, such as a 10- or
                // 11-digit value.
                if (!int.TryParse(_txtCodPreEntrada.Text, out codPreEntrada))
                    return;
                SelecionaPreEntradaAsync(codPreEntrada);
            };

            var btnLerCodBarras = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End
            };
            btnLerCodBarras.Clicked += async (c, e) =>
            {
                try
                {

                    var l = new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };
                    var btnLigarLanterna = new Button() { Text = "Ligar Lanterna" };
                    // Limits the scanner to the four barcode formats listed, which the later
                    // length rule then interprets.
                    var options = new ZXing.Mobile.MobileBarcodeScanningOptions
                    {
                        PossibleFormats = new List<ZXing.BarcodeFormat>() {
                            ZXing.BarcodeFormat.EAN_13,
                            ZXing.BarcodeFormat.CODE_128,
                            ZXing.BarcodeFormat.QR_CODE,
                            ZXing.BarcodeFormat.CODE_39
                        }
                    };
                    l.Children.Add(btnLigarLanterna);
                    // The overlay layout carries the torch button that is shown on top of the
                    // camera view.
                    ZXing.Net.Mobile.Forms.ZXingScannerPage scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage(options, l);
                    btnLigarLanterna.Clicked += (r, s) =>
                     {
                         scanPage.ToggleTorch();
                     };
                    scanPage.OnScanResult += (result) =>
                    {
                        // Stops scanning before the page is closed so that no further results are
                        // delivered; the pop and the text update are marshalled to the main thread
                        // because they touch UI.
                        scanPage.IsScanning = false;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();
                            // The scanned text is only placed in the field, and the 12-digit rule
                            // and the selection run later, when the user confirms.
                            _txtCodPreEntrada.Text = result.Text;
                        });
                    };
                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            var btnOk = new Button
            {
                Text = "OK",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Same normalisation as the Completed handler, but empty, non-numeric and unparseable
            // input shows a message and refocuses the field; input longer than 12 characters still
            // returns silently.
            btnOk.Clicked += (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtCodPreEntrada.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras/ Cód. da Pré-Entrada");
                    _txtCodPreEntrada.Focus();
                    return;
                }
                if (!Util.IsNumericInteiroPositivo(_txtCodPreEntrada.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras/ Cód. da Pré-Entrada");
                    _txtCodPreEntrada.Focus();
                    return;
                }
                if (_txtCodPreEntrada.Text.Trim().Length == 12)
                    _txtCodPreEntrada.Text = int.Parse(_txtCodPreEntrada.Text.Substring(0, 6)).ToString();
                else if (_txtCodPreEntrada.Text.Trim().Length > 12)
                    return;

                int codPreEntrada;
                if (!int.TryParse(_txtCodPreEntrada.Text, out codPreEntrada))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras/ Cód. da Pré-Entrada");
                    _txtCodPreEntrada.Focus();
                    return;
                }
                SelecionaPreEntradaAsync(codPreEntrada);
            };

            var stEntrada = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = {
                    _txtCodPreEntrada,
                    btnLerCodBarras,
                    btnOk
                }
            };

            var lblPreEntrada = new Label
            {
                Text = "Pré-Entradas Pendentes",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            };

            // Each cell stacks three bound labels whose text comes from the NfPreEntradaApres,
            // ClienteApres and FornecedorApres properties of each list item.
            _listView = new ListView
            {
                HasUnevenRows = true,
                ItemsSource = _lista,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() => {
                    var lblNF = new Label();
                    lblNF.SetBinding(Label.TextProperty, "NfPreEntradaApres");
                    lblNF.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

                    var lblCLiente = new Label();
                    lblCLiente.SetBinding(Label.TextProperty, "ClienteApres");
                    lblCLiente.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblFornecedor = new Label();
                    lblFornecedor.SetBinding(Label.TextProperty, "FornecedorApres");
                    lblFornecedor.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    ViewCell cell = new ViewCell();
                    StackLayout horizontalLayout = new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        Padding = new Thickness(0, 10, 0, 0)
                    };
                    horizontalLayout.Children.Add(lblNF);
                    horizontalLayout.Children.Add(lblCLiente);
                    horizontalLayout.Children.Add(lblFornecedor);
                    cell.View = horizontalLayout;
                    return cell;
                })
            };
            _listView.ItemTapped += async (sender, e) =>
            {
                // ItemsSource is a List<PreEntradaGalrivan>, so every tapped item is a PreEntradaGalrivan.
                var item = (PreEntradaGalrivan)e.Item;
                // A tap skips the barcode parsing and uses the item's own code, but still goes
                // through the same permission and inventory checks.
                SelecionaPreEntradaAsync(item.EntradaCodigo);
            };
            var listScroll = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            var st = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    stEntrada,
                    lblPreEntrada,
                    listScroll
                }
            };
            Content = st;
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back button, so the user leaves this page
            // through the Menu toolbar item instead.
            return true;
        }

        /// <summary>
        /// Declared async void and started without await by every caller, so it catches all of its
        /// own exceptions; nothing happens when the list is null or empty or the code is 0.
        /// </summary>
        async void SelecionaPreEntradaAsync(int codPreEntrada)
        {
            try
            {
                if (_lista == null || _lista.Count == 0 || codPreEntrada == 0)
                    return;
                // The service call decides whether the current user may take part in storing this
                // pre-entry; a false result leads to the explanatory message below.
                var existe = await PreEntradaWs.PermitirUsuarioArmazenamento(codPreEntrada);
                if (existe)
                {
                    // Uses the first list entry whose EntradaCodigo matches; if none matches, the
                    // method ends without a message and leaves the field text unchanged.
                    for (int i = 0; i < _lista.Count; i++)
                    {
                        if (_lista[i].EntradaCodigo == codPreEntrada)
                        {
                            // An open inventory for the client blocks storage, and the check
                            // passes 0 for both of its other arguments.
                            if (await new InventarioWs().VerificaInventarioAbertoCliente(_lista[i].IdCliente, 0, 0))
                            {
                                Util.ExibeMensagem("Inventário Aberto", "Não é possível realizar o processo de armazenagem para este cliente, pois ele possui um inventário aberto");
                                return;
                            }
                            _txtCodPreEntrada.Text = "";
                            // Sets the client for the operation on the shared App state before
                            // navigating, replacing any previous client.
                            App.ClienteOperacao = new Cliente();
                            App.ClienteOperacao.IdCliente = _lista[i].IdCliente;
                            App.ClienteOperacao.Nome = _lista[i].Cliente;
                            // Pre-entries with pallet labels go to pallet identification first,
                            // and the others go straight to the product list with an empty second
                            // argument.
                            if (_lista[i].EtiquetaPallet)
                            {
                                await Navigation.PushAsync(new PreEntradaIdentificacaoPalletArmazenamentoGalrivanPage(codPreEntrada, _lista[i].IdCliente, _lista[i]));
                                return;
                            }
                            else
                            {
                                await Navigation.PushAsync(new ListaPreEntradaProdutoArmazenamentoGalrivanPage(codPreEntrada, "", _lista[i].IdCliente));
                            }
                            return;
                        }
                    }
                }
                else
                {
                    // Explains that another checker already owns this pre-entry and lists what an
                    // analyst must change, then clears the field for a new code.
                    Util.ExibeMensagem("Consistência", "Não é possível avançar nesta Pré-Entrada, pois já existe outro conferente definido e não foi habilitado ajuda." +
                        Environment.NewLine + "Para que você possa participar da conferência desta Pré-Entrada uma das opções abaixo deverão ser realizadas pelo Analista:" +
                        Environment.NewLine + "1 - Habilitar a opção de Ajuda de Conferência" +
                        Environment.NewLine + "2 - Trocar o conferente atual pelo seu usuário");
                    _txtCodPreEntrada.Text = "";
                    _txtCodPreEntrada.Focus();
                }
            }
            catch (Exception ex)
            {
                // Errors from either service or from navigation are shown as an alert, and the
                // field is reset so the user can try another code.
                await DisplayAlert("Erro", ex.Message, "Ok");
                _txtCodPreEntrada.Text = "";
                _txtCodPreEntrada.Focus();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Refocuses the entry each time the page is shown, including on return from the
            // scanner or from a pushed page, so the next code can be typed at once.
            _txtCodPreEntrada.Focus();
        }
    }
}
