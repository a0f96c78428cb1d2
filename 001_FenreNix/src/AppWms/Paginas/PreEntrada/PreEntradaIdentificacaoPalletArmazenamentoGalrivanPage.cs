/*
 * Builds a page where the user enters, types or scans a 12-digit pallet code for one pre-entry,
 * checks it, and finalizes storage for that pre-entry. Both the Entry's Completed event and the OK
 * button run the same checks: digits only, length 12, and the first six digits equal to the
 * pre-entry id. A code that passes is checked on the server against the blind-check data, and the
 * app then moves to the storage-type page. The Finalizar button runs server checks in sequence
 * before finalizing, and for some databases it can also generate the real entry. The hardware back
 * button is disabled, so the user leaves through Menu, Finalizar or a forward push.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FenreNix;
using AppWms.Classes.Galrivan;
using AppWms.Ws;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace AppWms.Paginas.PreEntrada
{
    public class PreEntradaIdentificacaoPalletArmazenamentoGalrivanPage : ContentPage
    {
        #region Variáveis

        Entry _txtCodBarrasIdPallet;
        /// <summary>
        /// Kept only so SelecionaPreEntradaAsync can pass the client id on to the storage-type
        /// page.
        /// </summary>
        int _idCliente;

        #endregion

        #region Construtores

        public PreEntradaIdentificacaoPalletArmazenamentoGalrivanPage(int idPreEntrada, int idCliente, PreEntradaGalrivan preEntradaGalrivan)
        {
            Title = "Identificação Pallet";

            _idCliente = idCliente;

            // Menu
            ToolbarItem _Menu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary,
            };
            _Menu.Clicked += async (sender, e) => {
                // Replaces the whole MainPage with a new NavigationPage, which drops this page and
                // its navigation stack.
                Application.Current.MainPage = new NavigationPage(new FenreNix.MainPage());
            };
            ToolbarItems.Add(_Menu);

            // Nº CB. Identificação do Pallet
            _txtCodBarrasIdPallet = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código Ident. do Pallet",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center
            };
            // Runs when the user confirms the Entry, for example when a keyboard-wedge scanner
            // sends Enter. Empty or non-numeric text returns quietly here, while the OK button
            // shows a message for the same cases.
            _txtCodBarrasIdPallet.Completed += (sender, e) =>
            {
                // Consistências
                if (String.IsNullOrWhiteSpace(_txtCodBarrasIdPallet.Text))
                    return;

                if (!Util.IsNumericInteiroPositivo(_txtCodBarrasIdPallet.Text))
                    return;

                // Formata o código
                var _codIdentificadorPallet = _txtCodBarrasIdPallet.Text.Trim().Replace("\n", "");

                // Consistências
                if (_codIdentificadorPallet.Length != 12)
                {
                    Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");

                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                if (!Util.IsNumericInteiroPositivo(_codIdentificadorPallet))
                {
                    Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                // The first six digits must be the pre-entry id. For example, "000123000045" gives
                // int.Parse("000123") = 123, which passes only when idPreEntrada is 123. The
                // earlier length check ensures Substring(0, 6) cannot go out of range.
                if (int.Parse(_codIdentificadorPallet.Substring(0, 6)) != idPreEntrada)
                {
                    Util.ExibeMensagem("Consistência", "Este identificador não pertence a Pré-Entrada escolhida");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                // Not awaited, because the method is async void. Any result or error is handled
                // inside SelecionaPreEntradaAsync.
                SelecionaPreEntradaAsync(idPreEntrada, _codIdentificadorPallet);
            };

            //bt - Camera
            Button _btCamera = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End
            };
            _btCamera.Clicked += async (c, e) => {
                #region Camera
                try
                {
                    var stlScan = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    var btnTorch = new Button { Text = "Ligar Lanterna" };
                    stlScan.Children.Add(btnTorch);
                    
                    var options = new MobileBarcodeScanningOptions();
                    // Limits the scanner to these four symbologies, so labels in other formats are
                    // not read.
                    options.PossibleFormats = new List<BarcodeFormat>() {
                        BarcodeFormat.EAN_13,
                        BarcodeFormat.CODE_128,
                        BarcodeFormat.QR_CODE,
                        BarcodeFormat.CODE_39
                    };

                    // stlScan is passed as the overlay, so the torch button is drawn on top of the
                    // camera view.
                    var scanPage = new ZXingScannerPage(options, stlScan);
                    btnTorch.Clicked += (r, s) => { scanPage.ToggleTorch(); };
                    scanPage.OnScanResult += (result) =>
                    {
                        // Stops scanning before leaving the page so one label does not fire
                        // OnScanResult more than once.
                        scanPage.IsScanning = false;

                        // OnScanResult can be raised off the UI thread, so popping the page and
                        // writing to the Entry are posted to the main thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();
                            // Setting Text in code does not raise Completed, so a scanned code is
                            // only checked when the user taps OK or confirms the field.
                            _txtCodBarrasIdPallet.Text = result.Text;
                        });
                    };

                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception erro)
                {
                    await DisplayAlert("Erro", erro.Message, "Ok");
                }
                #endregion
            };


            //bt - OK
            Button _btOK = new Button
            {
                Text = "OK",
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            // Runs the same checks as the Completed handler. The difference is that empty or
            // non-numeric text shows a message, clears the field and refocuses it.
            _btOK.Clicked += (sender, e) =>
            {
                // Consistências
                if (String.IsNullOrWhiteSpace(_txtCodBarrasIdPallet.Text))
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

                // Formata o código
                var _codIdentificadorPallet = _txtCodBarrasIdPallet.Text.Trim().Replace("\n", "");

                // Consistências
                if (_codIdentificadorPallet.Length != 12)
                {
                    Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                if (!Util.IsNumericInteiroPositivo(_codIdentificadorPallet))
                {
                    Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                if (int.Parse(_codIdentificadorPallet.Substring(0, 6)) != idPreEntrada)
                {
                    Util.ExibeMensagem("Consistência", "Este identificador não pertence a Pré-Entrada escolhida");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                SelecionaPreEntradaAsync(idPreEntrada, _codIdentificadorPallet);
            };

            //bt - Finalizar
            Button _btFinalizar = new Button
            {
                Text = "Finalizar",
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            // The checks run in a fixed order and each one stops with a message. The blind check
            // must be finished, no products may still be waiting for storage, and the logged-in
            // user must be the main storage user. Only after all three does the app ask for
            // confirmation.
            _btFinalizar.Clicked += async (sender, e) =>
            {
                try
                {
                    if (!await PreEntradaWs.VerificaConferenciaCegaFinalizada(idPreEntrada))
                    {
                        Util.ExibeMensagem("Restrição", "Não é possível finalizar o Armazenamento antes da finalização da Conferência Cega");
                        return;
                    }

                    if (await PreEntradaWs.VerificaPendenciaArmazenamento(idPreEntrada))
                    {
                        Util.ExibeMensagem("Restrição", "Ainda há produtos sem armazenar para esta Pré-Entrada.");
                        return;
                    }

                    // Compares the server's main storage user for this pre-entry with
                    // App.Logado.CodUsuario. Any other user is refused.
                    if (await PreEntradaWs.VerificaUsuarioPrincipalArmazenamento(idPreEntrada) != App.Logado.CodUsuario)
                    {
                        Util.ExibeMensagem("Consistência", "Somente o Armazenador principal poderá realizar a finalização do Armazenamento");
                        return;
                    }
                    if (await DisplayAlert("Finalizar", "Tem certeza que deseja finalizar o Armazenamento?", "Sim", "Não"))
                    {
                        var retorno = await PreEntradaWs.FinalizarArmazenamentoPreEntradaAsync(idPreEntrada);

                        // Any non-empty return from the finalize call ends the handler here, with
                        // no success message and no navigation.
                        if (retorno != "")
                            return;

                        await Util.ExibeMensagemAsync("Sucesso", "Armazenamento finalizado com sucesso");

                        // A substring test of the upper-cased database name against this
                        // space-separated literal. Only matching databases are offered real-entry
                        // generation after a successful finalize.
                        if ("BD_DDSWMS_TAGSP2 BD_DDSWMS_TAGPE BD_DDSWMS_TLSPI BD_DDSWMS_TLSREDEDOR".Contains(FenreNix.App.Logado.NomeBancoDadosApres.ToUpper()))
                        {
                            if (await Util.ObterDecisaoUsuario("Entrada Real", "Deseja gerar a Entrada Real?", "Sim", "Não"))
                            {
                                await FenreNix.Ws.EntradaMaterialWs.GerarEntradaReal(idPreEntrada);
                                await Util.ExibeMensagemAsync("Geração de Entrada Real", "Procedimento concluído com sucesso!");
                                await Util.RetornarParaMenuPrincipal();
                                return;
                            }
                        }

                        // Reached when the database is not in the list or the user declines the
                        // real-entry prompt. Either way the app returns to the main menu.
                        await Util.RetornarParaMenuPrincipal();
                    }
                }
                catch (Exception erro)
                {
                    // Catches any failure in the checks, the finalize call or the real-entry call
                    // and shows its message. The user stays on this page.
                    await Util.ExibeMensagemAsync("Erro", "Exceção durante o procedimento: " + erro.Message);
                }
            };

            var stlConteudo = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    _txtCodBarrasIdPallet,
                    _btCamera,
                    _btOK,
                    _btFinalizar
                }
            };

            // Monta a página
            Content = stlConteudo;
        }

        #endregion

        #region Sobrescritas

        // para bloquear o botão físico VOLTAR do aparelho do usuário e impedir de voltar à página anterior. 
        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the hardware back press as handled, so the navigation stack is
            // left as it is.
            return true;
        }

        /// <summary>
        /// async void, so callers cannot await it and its exceptions must be caught here. The
        /// server check runs on a separate task and Wait blocks until it completes. Only after that
        /// is the next page pushed.
        /// </summary>
        async void SelecionaPreEntradaAsync(int codPreEntrada, string identificadorPallet)
        {
            // Stays false if the task throws, although in that case the catch block runs and no
            // navigation happens.
            bool existente = false;

            try
            {
                existente = false;
                Task t = new Task(() =>
                {
                    existente = PreEntradaWs.VerificaIdentificadorPalletExistenteConferenciaCega(codPreEntrada, identificadorPallet).Result;
                });
                t.Start();
                t.Wait();

                // false means the blind check recorded no pallet label with this code for this
                // pre-entry. The user stays on the page with the code still in the field.
                if (!existente)
                {
                    Util.ExibeMensagem("Ident. Pallet", "Não foi informado na Conferência Cega nenhuma etiqueta de pallet com essa numeração para essa Pré-Entrada");
                    return;
                }

                // The storage-type page receives the pre-entry id, the 12-digit pallet code and
                // the client id saved in the constructor.
                await Navigation.PushAsync(new PreEntradaTipoArmazenamentoGalrivanPage(codPreEntrada, identificadorPallet, _idCliente));
            }
            catch (Exception erro)
            {
                Util.ExibeMensagem("Erro", erro.Message);
            }
        }

        /// <summary>
        /// OnAppearing runs on every appearance, including the return from the scanner or the
        /// storage-type page. The field therefore regains focus each time.
        /// </summary>
        protected override async void OnAppearing()
        {
            // Ao construir a página, envia o foco para campo identificação pallet.
            base.OnAppearing();
            // Focus is requested 600 ms after the page appears rather than at once. During that
            // time the page can be interacted with before the field has focus.
            await Task.Delay(600);
            _txtCodBarrasIdPallet.Focus();
        }

        #endregion
    }
}
