/*
 * Runs the destination step of a picking resupply. The operator enters or scans the barcode of the
 * destination address, and BuscaEnderecamento checks it against the resupply's CodEnderecoDestino
 * through EnderecamentoWs. Finalizar repeats that check, asks for confirmation and, for a partial
 * resupply, a reason, then records the destination scan. It then either sends the operator to scan
 * the origin address again, when the origin still has stock and no countback is required, or marks
 * the resupply done and moves on to a pending countback or the main menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FenreNix.Ws;
using AppWms.Classes;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace FenreNix.Paginas.RessuprimentoPicking
{
    /// <summary>
    /// Page for one resupply. The constructor builds the whole UI and wires its handlers; the only
    /// state held between events is the entry and the resupply model.
    /// </summary>
    public class RessuprimentoEnderecoDestinoPage : ContentPage
    {
        /// <summary>
        /// Holds the typed or scanned code; BuscaEnderecamento reads it and clears it when the code
        /// is rejected.
        /// </summary>
        Entry _txtCodigoBarras;
        /// <summary>
        /// Resupply being finished; its destination code is what the scanned address must match.
        /// </summary>
        FenreNix.Models.SuprimentoPicking _suprimentoPicking;

        /// <summary>
        /// ressuprimentoParcial makes Finalizar ask for a reason. quantidadeTotal is passed as-is
        /// to DefinirRealizado.
        /// </summary>
        public RessuprimentoEnderecoDestinoPage(FenreNix.Models.SuprimentoPicking suprimentoPicking, bool ressuprimentoParcial, double quantidadeTotal)
        {
            Title = "End. Destino";
            _suprimentoPicking = suprimentoPicking;

            #region ToolbarItem Menu
            var ToolbarItemListaPicking = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };
            ToolbarItemListaPicking.Clicked += async (sender, e) =>
            {
                // Replaces the root page with a fresh navigation stack, so this page and the pages
                // before it are dropped rather than popped.
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };
            ToolbarItems.Add(ToolbarItemListaPicking);
            #endregion

            #region Entry Codigo de Barras
            _txtCodigoBarras = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "Código de Barras Endereço de Destino",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                Keyboard = Keyboard.Numeric
            };
            #endregion

            #region Button Scan
            var btnScan = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End,
            };

            btnScan.Clicked += async (c, e) =>
            {
                try
                {
                    var overlay = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    var torchToggle = new Button { Text = "Ligar Lanterna" };

                    // The scanner only accepts these four symbologies; codes in other formats are
                    // not reported.
                    var options = new MobileBarcodeScanningOptions { PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.EAN_13, ZXing.BarcodeFormat.CODE_128, ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.CODE_39 } };

                    overlay.Children.Add(torchToggle);
                    var scanPage = new ZXingScannerPage(options, overlay);

                    // The torch button sits in the overlay, so it stays available while the camera
                    // view is open.
                    torchToggle.Clicked += (r, s) => { scanPage.ToggleTorch(); };

                    scanPage.OnScanResult += (result) =>
                    {
                        // Stops scanning at the first result so later frames cannot raise more
                        // results and pop the page again.
                        scanPage.IsScanning = false;

                        // Popping and writing to the entry are UI work, so they are posted to the
                        // main thread. Setting Text does not raise Completed, so the code is only
                        // checked when the user confirms the entry or presses Finalizar.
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
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };
            #endregion

            #region Preencher Codigo Barras
            _txtCodigoBarras.Completed += async (sender, e) =>
            {
                await BuscaEnderecamento();
            };
            #endregion

            #region Button Finalizar
            var btnFinalizar = new Button
            {
                Text = "Finalizar",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            btnFinalizar.Clicked += async (sender, e) =>
            {
                // BuscaEnderecamento clears the entry when the code is unknown or is a different
                // address. The empty check below is how Finalizar learns that validation failed;
                // if the lookup succeeds, the text is kept and finishing continues.
                await BuscaEnderecamento();

                if (string.IsNullOrWhiteSpace(_txtCodigoBarras.Text))
                    return;

                if (!await Util.ObterDecisaoUsuario("Finalizar", "Tem certeza que deseja finalizar o ressuprimento?", "Sim", "Não"))
                    return;

                var tipoRessuprimento = "Completo";
                if (ressuprimentoParcial)
                {
                    if (!await Util.ObterDecisaoUsuario("Ressuprimento Parcial!", "Atenção, você está apontando o ressuprimento com o saldo parcial, deseja continuar?", "Sim", "Não"))
                    {
                        return;
                    }
                    // Empty cancel and destroy labels are passed. Dismissing the sheet returns
                    // something outside the two reasons, and the check below then stops the
                    // finish.
                    tipoRessuprimento = await DisplayActionSheet("Selecione o Motivo:", "", "", new string[] { "Divergência de Saldo na Posição", "Parcial" });

                    if (!new string[] { "Divergência de Saldo na Posição", "Parcial" }.Contains(tipoRessuprimento))
                    {
                        await Util.ExibeMensagemAsync("Ressuprimento Parcial", "É preciso escolher uma opção para finalizar o ressuprimento parcial!");
                        return;
                    }
                }

                // The destination scan is recorded with the resupply type before the code decides
                // whether the origin must be visited again.
                await SuprimentoPickingWs.RegistrarBipagemDestino(suprimentoPicking.Codigo, tipoRessuprimento);

                // If a countback is required, the origin is treated as having no stock and the web
                // service is not asked. For example, when ExigirCountback is true, the flow goes
                // straight to DefinirRealizado.
                var origemContemSaldo = !suprimentoPicking.ExigirCountback();
                if (origemContemSaldo)
                    origemContemSaldo = await SuprimentoPickingWs.OrigemContemSaldoDisponivel(_suprimentoPicking.Codigo, _suprimentoPicking.CodEnderecoOrigem, _suprimentoPicking.IdProduto);

                if (origemContemSaldo)
                {
                    await Util.AdicionarPaginaNavegacao(new BiparEnderecoOrigemConclusaoPickingPage(), false);
                }
                else
                {
                    if (!await SuprimentoPickingWs.DefinirRealizado(suprimentoPicking.Codigo, tipoRessuprimento, quantidadeTotal))
                    {
                        Util.ExibeMensagem("Falha", "Ressuprimento não finalizado");
                        return;
                    }

                    // Only this reason triggers the extra notice that an inventory was requested;
                    // "Completo" and "Parcial" skip it.
                    if (tipoRessuprimento == "Divergência de Saldo na Posição")
                    {
                        await Util.ExibeMensagemAsync("Parcial com divergência", "Foi solicitado inventário para o saldo divergente!");
                    }
                    Util.ExibeMensagem("Sucesso", "Ressuprimento realizado com sucesso");

                    var countbackPendente = await Ws.CountbackWs.BuscaCountbackPendente();

                    // A Codigo above zero means a countback is pending. It becomes the new root
                    // page, so the operator cannot navigate back into the resupply.
                    if (countbackPendente.Codigo > 0)
                        Application.Current.MainPage = new NavigationPage(new FenreNix.Paginas.ContagemCountback.CountbackBiparEnderecoPage(countbackPendente));
                    else
                        await Util.RetornarParaMenuPrincipal();
                }
            };
            #endregion

            #region Label Endereco
            var lblEndereco = new Label
            {
                Text = "End. Destino: " + _suprimentoPicking.EnderecamentoDestinoPicking.Descrever(),
                FontSize = 16,
                FontAttributes = FontAttributes.Bold
            };
            #endregion

            #region StackLayout
            var stack = new StackLayout
            {
                Padding = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                    {
                            _txtCodigoBarras,
                            btnScan,
                            btnFinalizar,
                            lblEndereco
                    }
            };
            #endregion

            #region ScrollView
            var scroll = new ScrollView
            {
                Content = stack
            };
            Content = scroll;
            #endregion
        }

        #region Page Methods
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Focus is requested 600 ms after the base appearing logic runs, not immediately.
            await Task.Delay(600);
            _txtCodigoBarras.Focus();
        }

        /// <summary>
        /// Validates the entered code and returns nothing. Callers learn the outcome only from the
        /// entry's text, which is cleared on lookup failure or mismatch and kept on success.
        /// </summary>
        public async Task BuscaEnderecamento()
        {
            if (string.IsNullOrWhiteSpace(_txtCodigoBarras.Text))
            {
                Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de origem");
                _txtCodigoBarras.Focus();
                return;
            }

            // Removes surrounding whitespace and any embedded newline that a scanner may append.
            // Input that was only whitespace becomes empty and is rejected just below.
            var codigoEndereco = _txtCodigoBarras.Text.Trim().Replace("\n", "");

            if (string.IsNullOrWhiteSpace(codigoEndereco))
            {
                Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de origem");
                _txtCodigoBarras.Focus();
                return;
            }

            var enderecamento = await EnderecamentoWs.DetalhePorCodigoBarras(codigoEndereco);
            // A Codigo of zero or less means no address matched the barcode.
            if (enderecamento.Codigo > 0)
            {
                // The scanned address must be exactly the resupply's destination. For example, a
                // valid barcode for any other address is rejected and the entry is cleared.
                if (enderecamento.Codigo != _suprimentoPicking.CodEnderecoDestino)
                {
                    Util.ExibeMensagem("Consistência", "Endereço de destino diferente do endereço de destino do Ressuprimento");
                    _txtCodigoBarras.Text = "";
                    _txtCodigoBarras.Focus();
                    return;
                }
            }
            else
            {
                Util.ExibeMensagem("Consistência", "Não foi localizado nenhum endereço com o código de barras informado");
                _txtCodigoBarras.Text = "";
                _txtCodigoBarras.Focus();
            }
        }
        #endregion
    }
}
