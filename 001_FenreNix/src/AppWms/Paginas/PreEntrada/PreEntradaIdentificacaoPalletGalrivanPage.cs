/*
 * Lets an operator identify a pallet for a chosen pre-receipt by typing or scanning a 12-character
 * code, checks that its first six digits match that receipt, and then opens the receipt's product
 * list for that pallet. The constructor builds every control and wires its handlers. The handlers
 * capture the receipt id, while the client id is kept in a field for SelecionaPreEntradaAsync. The
 * toolbar can reset the app to the main page or open label printing, and Finalizar asks the web
 * service to close the blind check. The hardware back button is disabled, so the page is left only
 * through these actions.
 */
using System;
using System.Collections.Generic;
using FenreNix;
using AppWms.Classes.Galrivan;
using AppWms.Paginas.Etiqueta;
using AppWms.Ws;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace AppWms.Paginas.PreEntrada
{
    public class PreEntradaIdentificacaoPalletGalrivanPage : ContentPage
    {
        private Entry _txtCodBarrasIdPallet;
        /// <summary>
        /// Kept only so SelecionaPreEntradaAsync can pass it on to the product list page.
        /// </summary>
        private int _idCliente;

        public PreEntradaIdentificacaoPalletGalrivanPage(int idPreEntrada, int idCliente)
        {
            Title = "Ident. Pallet";
            _idCliente = idCliente;

            var btnMenu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };
            // Replaces the whole navigation stack with a fresh one instead of popping, so no page
            // under this one stays reachable.
            btnMenu.Clicked += async (sender, e) => Xamarin.Forms.Application.Current.MainPage = new NavigationPage(new MainPage());
            ToolbarItems.Add(btnMenu);
            
            //Imprimir etiqueta
            var imprimirEtiqueta = new ToolbarItem
            {
                Text = "Imprimir Etiqueta",
                Order = ToolbarItemOrder.Primary
            };
            imprimirEtiqueta.Clicked += async (sender, e) =>
            {
                // The pending list is fetched again on each tap, so the label uses current server
                // data and not data held from when the page opened.
                var listaPreEntradaGalrivan = await PreEntradaWs.ListaPreEntradaConferenciaCegaPendenteAsync();

                // If the receipt is not in the pending list, a default PreEntradaGalrivan is passed to
                // the label page instead of a matched one.
                var preEntradaGalrivan = new PreEntradaGalrivan();
                if (listaPreEntradaGalrivan.Count > 0)
                {
                    // Linear search by EntradaCodigo that stops at the first match; if two entries
                    // share the code, the earlier one wins.
                    for (var i = 0; i < listaPreEntradaGalrivan.Count; i++)
                    {
                        if (listaPreEntradaGalrivan[i].EntradaCodigo == idPreEntrada)
                        {
                            preEntradaGalrivan = listaPreEntradaGalrivan[i];
                            break;
                        }
                    }
                }
                // The final argument is passed as an empty string on every call from this page.
                await Navigation.PushModalAsync(new ImprimirEtiquetaPalletPage(preEntradaGalrivan.EntradaCodigo, preEntradaGalrivan.Fornecedor, preEntradaGalrivan.Cliente, preEntradaGalrivan.Nf, preEntradaGalrivan.DataEntrada, preEntradaGalrivan.NfFornecedor, ""));
            };
            ToolbarItems.Add(imprimirEtiqueta);
            
            _txtCodBarrasIdPallet = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código Ident. do Pallet",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center
            };
            // Fires when the user finishes the entry from the keyboard. Unlike the OK button, an
            // empty value or one failing the first check just returns without a message, so a
            // stray submit does nothing visible.
            _txtCodBarrasIdPallet.Completed += (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtCodBarrasIdPallet.Text))
                {
                    return;
                }

                if (!Util.IsNumericInteiroPositivo(_txtCodBarrasIdPallet.Text))
                {
                    return;
                }

                // Newlines that a scanner may append are removed before the length check, so a
                // code followed by a newline still counts as 12 characters.
                var codigoAux = _txtCodBarrasIdPallet.Text.Trim().Replace("\n", "");
                if (codigoAux.Length != 12)
                {
                    Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                if (!Util.IsNumericInteiroPositivo(codigoAux))
                {
                    Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                // The first six characters hold the receipt id: for "000123000045" this parses to
                // 123, which must equal the receipt this page was opened for. With 12 checked
                // characters, six digits always fit in an int.
                var idPreEtrada = int.Parse(codigoAux.Substring(0, 6));
                if (idPreEtrada != idPreEntrada)
                {
                    Util.ExibeMensagem("Consistência", "Este identificador não pertence a Pré-Entrada escolhida");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                // Not awaited; SelecionaPreEntradaAsync is async void and handles its own
                // navigation errors.
                SelecionaPreEntradaAsync(idPreEntrada, codigoAux);
            };
            
            //Botão camêra
            var btnCameraPin = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End,
            };
            btnCameraPin.Clicked += async (c, e) =>
            {
                try
                {
                    //Scan com Lanterna
                    var overlay = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    var btnLanterna = new Button
                    {
                        Text = "Ligar Lanterna",
                    };

                    // Limits the camera to these four symbologies; a code in any other format is
                    // not reported.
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

                    overlay.Children.Add(btnLanterna);
                    // The overlay holds only the torch button, which is added before the scanner
                    // page is built.
                    var scanPage = new ZXingScannerPage(options, overlay);

                    btnLanterna.Clicked += (r, s) =>
                    {
                        scanPage.ToggleTorch();
                    };

                    //Evento para camera capturar os códigos de barras e QR Code...
                    scanPage.OnScanResult += (result) =>
                    {
                        // Scanning is stopped first so that later frames don't fire OnScanResult
                        // again before the page is closed.
                        scanPage.IsScanning = false;

                        // The scan callback is not guaranteed to run on the UI thread, so the pop
                        // and the text change are sent to the main thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();
                            // Setting Text from code does not raise Completed, so a scanned code
                            // is only checked and used after the user presses OK or submits the
                            // entry.
                            _txtCodBarrasIdPallet.Text = result.Text;
                        });
                    };

                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception ex)
                {
                    // Errors while building or pushing the scanner are shown in an alert instead
                    // of ending the handler with an exception.
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }

            };

            var btnOk = new Button
            {
                Text = "OK",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Repeats the checks of the Completed handler, but shows a message when the field is
            // empty or fails the first check.
            btnOk.Clicked += (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtCodBarrasIdPallet.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras da etiqueta de pallet");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                if (!Util.IsNumericInteiroPositivo(_txtCodBarrasIdPallet.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras da etiqueta de pallet");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                var codigoAux = _txtCodBarrasIdPallet.Text.Trim().Replace("\n", "");
                if (codigoAux.Length != 12)
                {
                    Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                if (!Util.IsNumericInteiroPositivo(codigoAux))
                {
                    Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                var idPreEtrada = int.Parse(codigoAux.Substring(0, 6));
                if (idPreEtrada != idPreEntrada)
                {
                    Util.ExibeMensagem("Consistência", "Este identificador não pertence a Pré-Entrada escolhida");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                // Passes the parsed id, which at this point equals idPreEntrada because of the
                // check above.
                SelecionaPreEntradaAsync(idPreEtrada, codigoAux);
            };

            var btnFinalizar = new Button
            {
                Text = "Finalizar",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            btnFinalizar.Clicked += async (sender, e) =>
            {
                // Only the user the service reports as the main checker may finalize; everyone
                // else gets the message in the else branch.
                var usuarioPrincipalConferencia = await PreEntradaWs.VerificaUsuarioPrincipalConferencia(idPreEntrada);
                if (usuarioPrincipalConferencia == FenreNix.App.Logado.CodUsuario)
                {
                    var mensagem = await PreEntradaWs.FinalizarConferenciaCegaPreEntradaAsync(idPreEntrada);
                    // An empty string from the service means success; any other text is a pending
                    // issue and is shown as is.
                    if (mensagem == "")
                    {
                        Util.ExibeMensagem("Sucesso", "Conferência Cega finalizada com sucesso");
                        // After a successful finalize, the pending list is loaded again so the
                        // list page no longer shows this receipt, assuming the service drops
                        // finished ones.
                        var listaPreEntrada = await PreEntradaWs.ListaPreEntradaConferenciaCegaPendenteAsync();
                        await Navigation.PushAsync(new ListaPreEntradaGalrivanPage(listaPreEntrada));
                    }
                    else
                    {
                        Util.ExibeMensagem("Pendência", mensagem);
                    }
                }
                else
                {
                    Util.ExibeMensagem("Consistência", "Somente o Conferente principal poderá realizar a finalização da conferência");
                }
            };

            // The entry, camera button and OK button share one horizontal row, and Finalizar sits
            // below it.
            var stack = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { _txtCodBarrasIdPallet, btnCameraPin, btnOk }
            };

            var content = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { stack, btnFinalizar }
            };

            Content = content;
        }

        /// <summary>
        /// Returning true consumes the hardware back press, so the user cannot back out of this
        /// page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// async void so the synchronous handlers can call it. Exceptions thrown while creating or
        /// pushing the product page are caught here and shown as a message, because no caller
        /// awaits this method.
        /// </summary>
        private async void SelecionaPreEntradaAsync(int codPreEntrada, string identificadorPallet)
        {
            try
            {
                // The product page receives the receipt id, the full 12-character pallet code and
                // the client id kept from the constructor.
                await Navigation.PushAsync(new ListaPreEntradaProdutoGalrivanPage(codPreEntrada, identificadorPallet, _idCliente));
            }
            catch (Exception e)
            {
                FenreNix.Util.ExibeMensagem("Erro", e.Message);
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Waits 600 ms after the page appears before focusing the entry. The focus call also
            // runs again each time the page reappears, for example after returning from the
            // scanner or the product list.
            await System.Threading.Tasks.Task.Delay(600);
            _txtCodBarrasIdPallet.Focus();
        }
    }
}
