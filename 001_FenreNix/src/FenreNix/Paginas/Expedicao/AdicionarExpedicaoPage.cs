/*
 * Lets the user create a shipping expedition from one volume barcode, typed in or read with the
 * camera, plus an expected shipping date. Save checks the barcode and date locally, then looks the
 * volume up on the server through ExpedicaoWs. It then creates the expedition for that volume's
 * client and attaches the volume to it. If the attach fails, the new expedition is deleted again.
 * The two entry fields are kept as members so the button handlers and OnAppearing can read and
 * focus them.
 */
using AppWms.Paginas.PreSaida.ConferenciaCega;
using AppWms.Paginas.PreSaida.Separacao;
using Plugin.Media;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace FenreNix.Paginas.Expedicao
{
    public class AdicionarExpedicaoPage : ContentPage
    {
        public AdicionarExpedicaoPage()
        {
            Title = "Adic. Expedição. ";

            var toolbarItemVoltar = new ToolbarItem
            {
                Text = "Voltar",
                Order = ToolbarItemOrder.Primary,

            };

            // Voltar does not pop this page: it reloads the pending expeditions from the server
            // and pushes a fresh list page. With the hardware back button disabled, this and a
            // successful save are the ways off the page.
            toolbarItemVoltar.Clicked += async (sender, e) =>
            {
                var lstExpedicao = await FenreNix.Ws.ExpedicaoWs.ListaPendente();
                await Navigation.PushAsync(new FenreNix.Paginas.Expedicao.ListaExpedicaoPage(lstExpedicao));
            };
            ToolbarItems.Add(toolbarItemVoltar);

            // Prefilled with today's date as dd/MM/yyyy, which fills every slot of the XX/XX/XXXX
            // mask, so the user only edits it when shipping is expected on another day.
            _txtValidade = new Xamarin.Forms.MaskedEntry.MaskedEntry
            {
                Mask = "XX/XX/XXXX",
                Keyboard = Keyboard.Numeric,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Prev. Embarque",
                Text = DateTime.Now.Date.ToString("dd/MM/yyyy")
            };

            // Holds the volume barcode, either typed or written by the scanner callback below;
            // Save later parses it as an int volume code.
            _txtEan = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código Barras Volume",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center
            };

            Button btnScanEan = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End
            };

            // A new scanner page is built on each tap, with an overlay holding a torch toggle, and
            // is limited to the four listed barcode formats.
            btnScanEan.Clicked += async (c, e) =>
            {
                try
                {
                    var menu = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    Button btnTorch = new Button { Text = "Ligar Lanterna" };

                    var options = new ZXing.Mobile.MobileBarcodeScanningOptions();
                    options.PossibleFormats = new List<ZXing.BarcodeFormat>() { ZXing.BarcodeFormat.EAN_13, ZXing.BarcodeFormat.CODE_128, ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.CODE_39 };

                    menu.Children.Add(btnTorch);

                    var scanPage = new ZXingScannerPage(options, menu);
                    btnTorch.Clicked += (r, s) => scanPage.ToggleTorch();

                    // Scanning is switched off first so one read gives one result. The UI work
                    // runs on the main thread because the result event is not guaranteed to arrive
                    // there; it closes the scanner and puts the read text into the barcode field.
                    scanPage.OnScanResult += (result) =>
                    {
                        scanPage.IsScanning = false;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();
                            _txtEan.Text = result.Text;
                        });
                    };

                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception ex)
                {
                    // A failure while building or opening the scanner is shown as an alert instead
                    // of escaping the async event handler.
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            StackLayout slPerguntaEanComScan = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { _txtEan, btnScanEan }
            };

            Button btnIncluirExpedicao = new Button
            {
                Text = "Salvar",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // Each check shows a message, waits 600 ms, focuses the field to correct and returns.
            // The server is called only after every local check on the barcode and date has
            // passed.
            btnIncluirExpedicao.Clicked += async (sender, e) =>
            {
                if(string.IsNullOrEmpty(_txtEan.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras de algum volume da expedição que deseja criar");

                    await Task.Delay(600);

                    _txtEan.Focus();

                    return;
                }

                // Text that is not a number, or a number past the int range such as a 13-digit
                // EAN, is refused here.
                if (!Util.IsNumericInteiroPositivo(_txtEan.Text) || !int.TryParse(_txtEan.Text, out int codVolume))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras de volume válido");

                    await Task.Delay(600);

                    _txtEan.Focus();

                    return;
                }

                if (string.IsNullOrEmpty(_txtValidade.Text))
                {
                    Util.ExibeMensagem("Consistência", "É obrigatório informar a data de previsão do embarque");
                    await Task.Delay(600);

                    _txtValidade.Focus();

                    return;
                }

                if (!Util.CheckDate(_txtValidade.Text))
                {
                    Util.ExibeMensagem("Consistência", "É obrigatório informar a data de previsão do embarque válida");
                    await Task.Delay(600);

                    _txtValidade.Focus();

                    return;
                }

                // The volume is looked up by its numeric code. A null reply or a zero volume id
                // both count as not found.
                var volumeExpedicao = await FenreNix.Ws.ExpedicaoWs.DetalheVolume(codVolume);

                if (volumeExpedicao == null || volumeExpedicao.IdPreSaidaExpedicaoVolume == 0)
                {
                    Util.ExibeMensagem("Consistência", "Não foi localizado nenhum volume com o código de barras informado");
                    await Task.Delay(600);

                    _txtEan.Focus();

                    return;
                }

                // After confirmation, the expedition takes its client from the scanned volume.
                // Gravar returns the new id, and only a positive id goes on to the attach step.
                if (await DisplayAlert("Salvar", "Tem certeza que deseja incluir essa expedição?", "Sim", "Não"))
                {
                    var expedicao = new AppWms.Classes.Galrivan.ExpedicaoGalrivan();

                    expedicao.IdCliente = volumeExpedicao.IdCliente;
                    expedicao.DataPrevisaoEmbarque = DateTime.Parse(_txtValidade.Text);
                    expedicao.IdExpedicao = await FenreNix.Ws.ExpedicaoWs.Gravar(expedicao);

                    if (expedicao.IdExpedicao > 0)
                    {
                        // An empty string means the volume was attached; any other text is treated
                        // as the error message and shown to the user below.
                        var inseriuVolume = await FenreNix.Ws.ExpedicaoWs.InsereVolumeExpedicao(expedicao.IdExpedicao, expedicao.IdCliente, volumeExpedicao.IdPreSaidaExpedicaoVolume);

                        if (inseriuVolume == "")
                        {
                            Util.ExibeMensagem("Sucesso", "Expedição gerada com sucesso");

                            // The expedition is reloaded from the server so the volume page gets
                            // the stored record rather than the two fields set here.
                            expedicao = await FenreNix.Ws.ExpedicaoWs.Detalhe(expedicao.IdExpedicao);

                            await Navigation.PushAsync(new FenreNix.Paginas.Expedicao.ExpedicaoVolumePage(expedicao));
                        }
                        else
                        {
                            // Deleting the just-created expedition keeps a failed attach from
                            // leaving an expedition with no volume. The barcode is then cleared
                            // for a new scan.
                            await FenreNix.Ws.ExpedicaoWs.Excluir(expedicao.IdExpedicao);

                            Util.ExibeMensagem("Consistência", inseriuVolume);
                            _txtEan.Text = "";

                            await Task.Delay(600);

                            _txtEan.Focus();
                        }
                    }
                }
            };

            Grid gridBotaoAcao = Util.GetGridActions(btnIncluirExpedicao);

            StackLayout layoutRaiz = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { _txtValidade, slPerguntaEanComScan, gridBotaoAcao }
            };

            Content = layoutRaiz;
        }

        /// <summary>
        /// Returning true tells Xamarin.Forms the hardware back press was handled, so the page is
        /// not popped.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// After the scanner pops, the barcode text is set in the same main-thread callback as
        /// PopAsync. So when this check runs 600 ms later, the field is already filled and focus is
        /// not forced back onto it.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await Task.Delay(600);

            if (string.IsNullOrEmpty(this._txtEan.Text))
            {
                _txtEan.Focus();
            }
        }

        private Entry _txtEan;
        private Xamarin.Forms.MaskedEntry.MaskedEntry _txtValidade;
    }
}
