/*
 * A picking restock begins with this screen. The operator scans or types the barcode of the origin
 * storage address. BuscaEnderecamento looks that address up through the web service. It records
 * the origin scan and pushes RessuprimentoProdutoPage with the same SuprimentoPicking only when
 * the address code equals the restock's CodEnderecoOrigem. The camera button only fills the
 * barcode Entry from a ZXing scan, and both the Entry's Completed event and the OK button start
 * the lookup. The two toolbar items leave the flow by replacing the whole MainPage, either with
 * the main menu or with the restock list.
 */
using FenreNix.Implementacoes.ViewsPersonalizadas;
using FenreNix.Models;
using FenreNix.Paginas.RessuprimentoPicking;
using FenreNix.Ws;
using AppWms.Classes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace FenreNix.Paginas.RessuprimentoPicking
{
    public class RessuprimentoEnderecoOrigemPage : ContentPage
    {
        /// <summary>
        /// Barcode input read by BuscaEnderecamento, focused by OnAppearing and written by the
        /// scanner callback, so scanned and typed codes go through the same validation.
        /// </summary>
        private Entry _txtCodigoBarras;

        /// <summary>
        /// Restock being executed: its CodEnderecoOrigem is the only address accepted, and its
        /// Codigo identifies it when the origin scan is registered.
        /// </summary>
        private SuprimentoPicking _suprimentoPicking;

        public RessuprimentoEnderecoOrigemPage(SuprimentoPicking suprimentoPicking)
        {
            Title = "End. Origem";
            _suprimentoPicking = suprimentoPicking;

            var menuButton = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Secondary
        };
            menuButton.Clicked += async (sender, e) =>
            {
                // Replacing MainPage discards the current navigation stack instead of popping back
                // through it.
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };
            ToolbarItems.Add(menuButton);

            var listarButton = new ToolbarItem
            {
                Text = "Lista",
                Order = ToolbarItemOrder.Secondary
            };
            listarButton.Clicked += async (sender, e) =>
            {
                // The list page is opened even when the service returns no restocks: the message
                // is shown and the empty list still replaces MainPage.
                List<SuprimentoPicking> suprimentos = await SuprimentoPickingWs.Lista();
                if (suprimentos.Count == 0)
                {
                    Util.ExibeMensagem("Sem Suprimento", "Não foi localizado suprimento para ser realizado");
                }
                Application.Current.MainPage = new NavigationPage(new ListaRessuprimentoPickingPage(suprimentos));
            };
            ToolbarItems.Add(listarButton);

            _txtCodigoBarras = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "Código de Barras Endereço Origem",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                Keyboard = Keyboard.Numeric
            };

            var btn = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End
        };
            btn.Clicked += async (c, e) =>
            {
                try
                {
                    var layout = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    var buttonlanterna = new Button
                    {
                        Text = "Ligar Lanterna"
                    };

                    // Only these four symbologies are passed to the scanner.
                    var options = new MobileBarcodeScanningOptions
                    {
                        PossibleFormats = new List<ZXing.BarcodeFormat>
                    {
                        ZXing.BarcodeFormat.QR_CODE,
                        ZXing.BarcodeFormat.CODE_128,
                        ZXing.BarcodeFormat.CODE_39,
                        ZXing.BarcodeFormat.EAN_8
                    }
                    };

                    layout.Children.Add(buttonlanterna);

                    // The layout holding the torch button is passed to the scanner page along with
                    // the options, which is how that button is reachable while scanning.
                    var scanPage = new ZXingScannerPage(options, layout);

                    buttonlanterna.Clicked += (object r, EventArgs s) =>
                    {
                        scanPage.ToggleTorch();
                    };

                    scanPage.OnScanResult += (result) =>
                    {
                        // Scanning is turned off before the page is popped, the first step on each
                        // reported result.
                        scanPage.IsScanning = false;

                        // Popping the scanner and writing the Entry are marshalled to the main
                        // thread. Filling the text does not start the lookup: the operator still
                        // confirms with Enter or OK.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();
                            _txtCodigoBarras.Text = result.Text;
                        });
                    };

                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception ex)
                {
                    // Any exception while building or pushing the scanner page is shown as an
                    // alert rather than leaving the async handler.
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            _txtCodigoBarras.Completed += (sender, e) =>
            {
                BuscaEnderecamento();
            };

            var _btnOk = new Button { Text = "OK", HorizontalOptions = LayoutOptions.FillAndExpand };
            _btnOk.Clicked += (sender, e) =>
            {
                BuscaEnderecamento();
            };

            Label _lblEnderecoOrigem = new Label
            {
                Text = "End. Origem: " + suprimentoPicking.EnderecamentoOrigem.Descrever(),
                FontSize = 16,
                FontAttributes = FontAttributes.Bold
            };

            var layoutGrid = new StackLayout
            {
                Padding = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    _txtCodigoBarras,
                    btn,
                    _btnOk,
                    _lblEnderecoOrigem
                }
            };

            var scrollView = new ScrollView { Content = layoutGrid };
            Content = scrollView;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Focus is requested only 600 ms after the page appears.
            await Task.Delay(600);
            _txtCodigoBarras.Focus();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning false leaves the hardware back button's default behaviour in place; the
            // product page returns true instead.
            return false;
        }

        /// <summary>
        /// Advances only when the barcode resolves to the restock's own origin address. Example: if
        /// the service returns Codigo 0, the "not found" message is shown; if it returns 57 while
        /// CodEnderecoOrigem is 42, the mismatch message is shown and nothing is registered.
        /// </summary>
        public async void BuscaEnderecamento()
        {
            if (string.IsNullOrWhiteSpace(_txtCodigoBarras.Text))
            {
                Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de origem");
                _txtCodigoBarras.Focus();
                return;
            }

            // Surrounding whitespace is trimmed and line feeds anywhere in the text are removed
            // before the code is sent.
            string codigoBarras = _txtCodigoBarras.Text.Trim().Replace("\n", "");

            if (string.IsNullOrWhiteSpace(codigoBarras))
            {
                Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de origem");
                _txtCodigoBarras.Focus();
                return;
            }

            AppWms.Classes.Enderecamento endereco = new AppWms.Classes.Enderecamento();
            // The lookup runs on a separate task and the caller blocks on Wait until it ends, so
            // endereco holds the service result before it is read below.
            Task t = new Task(() => { endereco = EnderecamentoWs.DetalhePorCodigoBarras(codigoBarras).Result; });
            t.Start();
            t.Wait();

            // A Codigo that is not positive is treated as no address found.
            if (endereco.Codigo > 0)
            {
                if (endereco.Codigo != _suprimentoPicking.CodEnderecoOrigem)
                {
                    Util.ExibeMensagem("Consistência", "Endereço de origem diferente do endereço de origem do Ressuprimento");
                    return;
                }

                // The origin scan is registered on the server before navigating, so the product
                // page opens only after that call completes.
                await SuprimentoPickingWs.RegistrarBipagemOrigemColeta(_suprimentoPicking.Codigo);
                await Navigation.PushAsync(new RessuprimentoProdutoPage(_suprimentoPicking));
            }
            else
            {
                Util.ExibeMensagem("Consistência", "Não foi localizado nenhum endereço com o código de barras informado");
            }
        }
    }
}
