/*
 * Xamarin.Forms page where the operator identifies a pallet for a chosen pre-exit order by
 * scanning or typing a 12-digit code, and where the whole separation can be finalized. A code
 * entered through the entry's Completed event or the OK button must be exactly 12 characters and
 * numeric, and its first six digits must equal the order's SaidaCodigo. The server is then asked
 * whether the pallet may be used before the product separation list opens. The Finalizar button
 * runs a fixed chain: server permission, confirmation, volume count, divergence check and finalize
 * call, then optionally the real-exit processing, label printing and adding the order to an
 * expedition. The toolbar can reset the app to the main menu or print a pallet label for the
 * order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FenreNix.Ws;

using Xamarin.Forms;

namespace FenreNix.Paginas.PreSaida.Separacao
{
    /// <summary>
    /// Back navigation is blocked, so the operator leaves only through Menu, the finalize flow or
    /// pages pushed from here.
    /// </summary>
    public class PreSaidaIdentificacaoPalletGalrivanPage : ContentPage
    {
        /// <summary>
        /// Single input shared by the scanner result, the Completed handler, the OK button and
        /// OnAppearing.
        /// </summary>
        private Entry _txtCodBarrasIdPallet;
        private int _idCliente;
        /// <summary>
        /// Order being separated; its SaidaCodigo checks each pallet code and is sent in every
        /// server call on this page.
        /// </summary>
        private AppWms.Classes.Galrivan.PreSaidaGalrivan _preSaida;
        /// <summary>
        /// Builds all controls and handlers in code. The handlers mostly use the preSaida parameter
        /// and _preSaida, which refer to the same order.
        /// </summary>
        public PreSaidaIdentificacaoPalletGalrivanPage(AppWms.Classes.Galrivan.PreSaidaGalrivan preSaida, int idCliente)
        {
            Title = "Ident. Pallet";
            _idCliente = idCliente;
            _preSaida = preSaida;

            var menu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary,
            };

            menu.Clicked += async (sender, e) =>
            {
                // Replaces the root page with a new NavigationPage, discarding the current
                // navigation stack instead of popping it.
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };

            ToolbarItems.Add(menu);

            var tbPrint = new ToolbarItem
            {
                Text = "Imprimir Etiqueta",
                Order = ToolbarItemOrder.Primary,
            };

            // Looks up the pending order with the same SaidaCodigo in the server list. If none
            // matches, preSaidaPendente stays a new PreSaidaGalrivan and its default SaidaCodigo is passed to
            // the print page.
            tbPrint.Clicked += async (sender, e) =>
            {
                // Errors from the server lookup are shown through Util.ExibirExcecao instead of
                // escaping the event handler.
                try
                {
                var preSaidasPendentes = await PreSaidaSeparacaoWs.ListaPreSaidaPendenteSepacaoAsync(0, 0);
                var preSaidaPendente = new AppWms.Classes.Galrivan.PreSaidaGalrivan();

                if (preSaidasPendentes.Count > 0)
                {
                    for (int i = 0; i < preSaidasPendentes.Count; i++)
                        if (preSaidasPendentes[i].SaidaCodigo == preSaida.SaidaCodigo)
                        {
                            preSaidaPendente = preSaidasPendentes[i];
                            break;
                        }
                }

                // The print page gets the order code and an empty second argument.
                Navigation.PushModalAsync(new AppWms.Paginas.Etiqueta.ImprimirEtiquetaPalletSeparacaoPage(preSaidaPendente.SaidaCodigo, ""));
                }
                catch (Exception ex)
                {
                    Util.ExibirExcecao(ex);
                }
            };

            ToolbarItems.Add(tbPrint);

            _txtCodBarrasIdPallet = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código Ident. do Pallet",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center,
            };

            _txtCodBarrasIdPallet.Completed += (sender, e) =>
            {
                // Unlike the OK button, an empty or non-numeric entry is ignored here without a
                // message and the text is kept.
                if (string.IsNullOrWhiteSpace(_txtCodBarrasIdPallet.Text)) return;

                if (!(Util.IsNumericInteiroPositivo(_txtCodBarrasIdPallet.Text))) return;

                // Leading and trailing whitespace and any embedded newlines are removed before the
                // length check.
                string identificadorPallet = _txtCodBarrasIdPallet.Text.Trim().Replace("\n", "");

                // Example: "000123000045" has 12 characters and passes; "123000045" has 9 and is
                // rejected, clearing the entry and refocusing it.
                if (identificadorPallet.Length != 12)
                {
                    Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                //Validar se o codigo é numerico
                if (!(Util.IsNumericInteiroPositivo(identificadorPallet)))
                {
                    Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                //Validar se o codigo é do cursor
                if (int.Parse(identificadorPallet.Substring(0, 6)) != preSaida.SaidaCodigo)
                {
                    Util.ExibeMensagem("Consistência", "Este identificador não pertence a Pré-Saída escolhida");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                // Async void call that is not awaited; the handler returns at once and
                // SelecionaPreSaidaAsync shows its own errors.
                SelecionaPreSaidaAsync(identificadorPallet);
            };

            Button btnScanCodBarras = new Button()
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End,
            };

            btnScanCodBarras.Clicked += async (c, e) =>
            {
                try
                {
                    StackLayout panel = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    Button button = new Button { Text = "Ligar Lanterna" };

                    // The scanner only recognizes EAN-13, Code 128, QR and Code 39 barcodes.
                    ZXing.Mobile.MobileBarcodeScanningOptions options = new ZXing.Mobile.MobileBarcodeScanningOptions()
                    {
                        PossibleFormats = new List<ZXing.BarcodeFormat>()
                        {
                            ZXing.BarcodeFormat.EAN_13,
                            ZXing.BarcodeFormat.CODE_128,
                            ZXing.BarcodeFormat.QR_CODE,
                            ZXing.BarcodeFormat.CODE_39
                        }
                    };

                    // The panel with the torch button is passed to the scanner page as its
                    // overlay.
                    panel.Children.Add(button);

                    ZXing.Net.Mobile.Forms.ZXingScannerPage scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage(options, panel);

                    button.Clicked += delegate {
                        scanPage.ToggleTorch();
                    };

                    // Setting IsScanning to false stops further results while the page is being
                    // closed.
                    scanPage.OnScanResult += (result) =>
                    {
                        // Stop scanning
                        scanPage.IsScanning = false;

                        // Pop the page and show the result
                        Device.BeginInvokeOnMainThread(() => {
                            // The scanner was pushed with PushAsync, so PopAsync removes it. The
                            // scanned text is only written to the entry; it is validated when OK
                            // is pressed or the entry is completed.
                            Navigation.PopAsync();

                            _txtCodBarrasIdPallet.Text = result.Text;
                        });
                    };

                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception ex)
                {
                    // Errors raised while opening the scanner appear in an alert.
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            Button btnOk = new Button()
            {
                Text = "OK",
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            // Same checks as the Completed handler. The difference is that an empty or non-numeric
            // entry shows a message here and is cleared.
            btnOk.Clicked += async (c, e) =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(_txtCodBarrasIdPallet.Text))
                    {
                        Util.ExibeMensagem("Consistência", "Informe o código de barras da etiqueta de pallet");
                        _txtCodBarrasIdPallet.Text = "";
                        _txtCodBarrasIdPallet.Focus();
                        return;
                    }
                    if (!(Util.IsNumericInteiroPositivo(_txtCodBarrasIdPallet.Text)))
                    {
                        Util.ExibeMensagem("Consistência", "Informe o código de barras da etiqueta de pallet");
                        _txtCodBarrasIdPallet.Text = "";
                        _txtCodBarrasIdPallet.Focus();
                        return;
                    }

                    string identificadorPallet = _txtCodBarrasIdPallet.Text.Trim().Replace("\n", "");

                    if (identificadorPallet.Length != 12)
                    {
                        Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                        _txtCodBarrasIdPallet.Text = "";
                        _txtCodBarrasIdPallet.Focus();
                        return;
                    }

                    //Validar se o codigo é numerico
                    if (!(Util.IsNumericInteiroPositivo(identificadorPallet)))
                    {
                        Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                        _txtCodBarrasIdPallet.Text = "";
                        _txtCodBarrasIdPallet.Focus();
                        return;
                    }

                    //Validar se o codigo é do cursor
                    if (int.Parse(identificadorPallet.Substring(0, 6)) != preSaida.SaidaCodigo)
                    {
                        Util.ExibeMensagem("Consistência", "Este identificador não pertence a Pré-Saída escolhida");
                        _txtCodBarrasIdPallet.Text = "";
                        _txtCodBarrasIdPallet.Focus();
                        return;
                    }

                    // Not awaited, so failures inside SelecionaPreSaidaAsync are handled there,
                    // not by this catch.
                    SelecionaPreSaidaAsync(identificadorPallet);
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", "Falha durante procedimento: " + ex.Message);
                }
            };

            StackLayout slLeitura = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    _txtCodBarrasIdPallet,
                    btnScanCodBarras,
                    btnOk
                }
            };

            var btnConcluir = new Button { Text = "Finalizar" };

            btnConcluir.Clicked += async (sender, e) =>
            {
                try
                {
                    // An empty string means the user may finalize. Any other text is a reason from
                    // the server and stops the flow.
                    var valida = await PreSaidaSeparacaoWs.PermitirUsuarioFinalizarSeparacaoAsync(_preSaida.SaidaCodigo);

                    if(valida != "")
                    {
                        Util.ExibeMensagem("Validação", valida);
                        return;
                    }

                    var ok = await DisplayAlert("Finalizar", "Tem certeza que deseja finalizar a separação?", "Sim", "Não");
                    if (ok == false) return;

                    // Stays 0 when the order uses blind conference (ComConferenciaCega), because
                    // no volume count is asked in that case.
                    uint qtdeVol = 0;

                    if (!_preSaida.ComConferenciaCega)
                    {
                        //Inserir a qtde e volume
                        var retornoQtdeVolume = await Util.InputBox(Navigation, "Qtde. Volume", "Informe a quantidade de volumes para expedição:", "");

                        // Cancel (null), empty, non-numeric and zero all abort. A number too large
                        // for int makes int.Parse throw, and the outer catch shows it.
                        if(retornoQtdeVolume == null || retornoQtdeVolume == "" || !Util.IsNumericInteiroPositivo(retornoQtdeVolume) || int.Parse(retornoQtdeVolume) <= 0)
                        {
                            Util.ExibeMensagem("Volumes", "É obrigatório informar a quantidade de volumes maior que zero. Tente novamente.");                            
                            return;
                        }

                        qtdeVol = uint.Parse(retornoQtdeVolume);
                    }

                    //Verificar se esta separado certo
                    if(await FenreNix.Ws.PreSaidaSeparacaoWs.VerificaDivergenciaSaldoSeparacaoXPreSaida(preSaida.SaidaCodigo))
                    {
                        if (App.ClienteOperacao.PermitirSeparacaoProdutoIncompleto)
                        {
                            var dialog = await DisplayAlert("Divergência", "Existem produtos com divergência de quantidade entre o que foi solicitado e separado. Deseja parar", "Sim", "Não");
                            if (dialog)
                            {
                                return;
                            }
                        }
                        else
                        {
                            Util.ExibeMensagem("Divergência", "Existem produtos com divergência de quantidade entre o que foi solicitado e separado. O cliente não permite Saída Parcial.");
                            return;

                        }
                    }

                    // An empty return means success; any other text is shown and ends the flow
                    // before anything else runs.
                    var retorno = await PreSaidaSeparacaoWs.FinalizarSeparacaoAsync(preSaida.SaidaCodigo, qtdeVol);

                    if (retorno != "")
                    {
                        Util.ExibeMensagem("Separação", retorno);
                        return;
                    }

                    await Util.ExibeMensagemAsync("Finalização", "Separação finalizada com sucesso");

                    // With no volume count (blind conference) or when the logged-in database name,
                    // upper-cased, equals that specific name, the flow ends at the main menu. The
                    // real-exit processing, printing and expedition prompts are then skipped.
                    if(qtdeVol == 0 || App.Logado.NomeBancoDadosApres.ToUpper() == "BD_DDSWMS_EVDERIA")
                    {
                        await Util.RetornarParaMenuPrincipal();
                        return;
                    }

                    // The mediator must be configured with the operation, order code and client
                    // before ProcessarEfetivacaoSaidaReal runs.
                    FenreNix.Implementacoes.Mediators.PreSaidaMediator preSaidaMediator = new Implementacoes.Mediators.PreSaidaMediator();
                    preSaidaMediator.Configurar(Implementacoes.Mediators.OperacaoPreSaida.Separacao, preSaida.SaidaCodigo, idCliente);
                    await preSaidaMediator.ProcessarEfetivacaoSaidaReal();



                    var imprimir = await DisplayAlert("Imprimir", "Deseja imprimir agora as etiquetas de expedição?", "Sim", "Não");
                    if (imprimir)
                    {
                        //Ir para a tela de impressão de etiqueta de separação
                        AppWms.Paginas.Etiqueta.ImprimirEtiquetaVolumePage page = new AppWms.Paginas.Etiqueta.ImprimirEtiquetaVolumePage(_preSaida.SaidaCodigo);
                        // The expedition question is asked only after the modal print page closes.
                        // Subscribing before PushModalAsync makes sure the handler is in place
                        // when it disappears.
                        page.Disappearing += async (s, a) =>
                        {
                            var incluirExpedicao = await DisplayAlert("Expedição", "Deseja incluir esse pedido em uma expedição?", "Sim", "Não");
                            if (incluirExpedicao)
                            {
                                // Pending expeditions are fetched and the list page receives them
                                // with this order.
                                var expedicoes = await ExpedicaoWs.ListaPendente();

                                await Navigation.PushAsync(new FenreNix.Paginas.Expedicao.ListaExpedicaoViaSeparacaoConferenciaPage(expedicoes, preSaida, true));
                            }
                            else
                            {
                                await Util.RetornarParaMenuPrincipal();
                            }
                        };
                        await Navigation.PushModalAsync(page);
                    }
                    else
                    {
                        // Same expedition choice as after printing, asked right away when the
                        // operator declines printing.
                        var gerarExpedicao = await DisplayAlert("Expedição", "Deseja incluir esse pedido em uma expedição?", "Sim", "Não");
                        if (gerarExpedicao)
                        {
                            var expedicoes = await ExpedicaoWs.ListaPendente();

                            await Navigation.PushAsync(new FenreNix.Paginas.Expedicao.ListaExpedicaoViaSeparacaoConferenciaPage(expedicoes, preSaida, true));
                        }
                        else
                        {
                            await Util.RetornarParaMenuPrincipal();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the finalize chain, including parse failures and server
                    // errors, ends the flow with this message. Steps that already finished on the
                    // server are not undone here.
                    Util.ExibirExcecao(ex);
                }
            };

            Content = new StackLayout
            {                
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    slLeitura,                    
                    btnConcluir
                }
            };
        }

        /// <summary>
        /// Returning true tells Xamarin.Forms the hardware back press was handled, so the page
        /// stays.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Do not allow going back to previous pages
            return true;
        }

        /// <summary>
        /// Async void so it can be called from event handlers without awaiting. Callers cannot
        /// observe its completion, so every failure is caught and shown here.
        /// </summary>
        private async void SelecionaPreSaidaAsync(string identificadorPallet)
        {
            try
            {
                //Validar se o pallet pode ser escolhido
                //Verifica se este pallet esta atrelado a esta saida ou a alguma outra que esteja em pendente de separaçao 
                var retornoValida = await PalletPreSaidaWs.PermitirUtilizarPalletSeparacao(identificadorPallet, _preSaida.SaidaCodigo);

                // A non-empty result is the server's reason why this pallet cannot be used for
                // this order.
                if(retornoValida != "")
                {
                    Util.ExibeMensagem("Consistência", retornoValida);
                    return;
                }

                // The product separation list receives the order, the client and the validated
                // 12-digit pallet code.
                await Navigation.PushAsync(new AppWms.Paginas.PreSaida.Separacao.ListaPreSaidaProdutoSeparacaoGalrivanPage(_preSaida, _idCliente, identificadorPallet));
            }
            catch (Exception erro)
            {
                Util.ExibeMensagem("Erro", "Falha durante procedimento: " + erro.Message);
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Waits 600 ms after appearing, then focuses the entry so the next scan or typed code
            // goes into it.
            await Task.Delay(600);
            _txtCodBarrasIdPallet.Focus();
        }
    }
}
