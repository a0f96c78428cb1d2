/*
 * Lets the user confirm the origin address of a pending countback by typing its barcode or
 * scanning it with the camera. A scan only fills the text entry. Pressing OK or completing the
 * entry runs BuscaEnderecamento, which looks the barcode up through EnderecamentoWs and compares
 * the address found with the countback's CodEndereco. Only when they match does it push
 * CountbackProdutoPage, passing on the same Countback instance this page holds in _countback.
 */
using FenreNix.Models;
using FenreNix.Ws;
using AppWms.Classes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace FenreNix.Paginas.ContagemCountback
{
    public class CountbackBiparEnderecoPage : ContentPage
    {
        Entry _txtCodigoBarras;
        Countback _countback;

        public CountbackBiparEnderecoPage(Countback countback)
        {
            Title = "Countback: End. Origem";
            _countback = countback;

            // The notice is raised from the constructor, so it appears each time this page is
            // built, not each time it reappears.
            Util.ExibeMensagem("Aviso", "Você possui um countback pendente! Realize o countback para acessar outros recursos.");

            _txtCodigoBarras = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "Código de Barras Endereço Origem",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                Keyboard = Keyboard.Numeric,
            };

            Button btnCodigoBarras = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End
            };
            // A fresh scanner page, overlay and torch button are built on every click, so no
            // scanner state carries over between scans.
            btnCodigoBarras.Clicked += async (c, e) =>
            {
                try
                {
                    // Para funcionar no Samsung Galaxy, preencher o formato de código de barras esperado pelo app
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

                    var btnLanterna = new Button
                    {
                        Text = "Ligar Lanterna"
                    };

                    var scannerView = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            btnLanterna
                        }
                    };

                    var customScannerPage = new ZXingScannerPage(options, scannerView);

                    // The overlay button is the only way given to switch the torch, and each press
                    // flips its current state.
                    btnLanterna.Clicked += (r, s) => customScannerPage.ToggleTorch();

                    // Chama o scanner com a configuração do código de barras
                    customScannerPage.OnScanResult += (result) =>
                    {
                        // Para a câmera
                        customScannerPage.IsScanning = false;

                        // The pop and the Entry update are marshalled to the main thread because
                        // both touch the UI. The pop is not awaited, so the text may be set while
                        // the navigation is still running.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Volta para a página inicial (antes do leitor)
                            Navigation.PopAsync();

                            // Recupera o resultado da leitura do código de barras
                            _txtCodigoBarras.Text = result.Text;
                        });
                    };

                    await Navigation.PushAsync(customScannerPage);
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            // Pressing Enter in the entry and pressing OK both lead to the same lookup.
            _txtCodigoBarras.Completed += (sender, e) => BuscaEnderecamento();

            var btnOk = new Button { Text = "OK", HorizontalOptions = LayoutOptions.FillAndExpand };
            btnOk.Clicked += async (sender, e) => BuscaEnderecamento();

            var lblEndereco = new Label
            {
                Text = $"End. Origem: {countback.Enderecamento.Descrever()}",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold
        };

            StackLayout stackLayout = new StackLayout
            {
                Padding = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    _txtCodigoBarras,
                    btnCodigoBarras,
                    btnOk,
                    lblEndereco
                }
            };

            ScrollView scrollView = new ScrollView
            {
                Content = stackLayout
            };

            this.Content = scrollView;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Waiting before Focus gives the page time to finish appearing, so focus lands on the
            // entry and the user can type or scan straight away.
            await Task.Delay(600);
            _txtCodigoBarras.Focus();
        }

        public async void BuscaEnderecamento()
        {
            // This check runs before Trim so that a null Text never reaches the string calls
            // below.
            if (string.IsNullOrWhiteSpace(_txtCodigoBarras.Text))
            {
                Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de origem");
                _txtCodigoBarras.Focus();
                return;
            }

            // Trim drops the outer whitespace, then inner line breaks are removed, so " 123\n45 "
            // becomes "12345".
            var codigoBarras = _txtCodigoBarras.Text.Trim().Replace("\n", "");
            if (string.IsNullOrWhiteSpace(codigoBarras))
            {
                Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de origem");
                _txtCodigoBarras.Focus();
                return;
            }

            var enderecamento = new Enderecamento();

            // The web-service call runs on a pool task, and Wait holds this method until the
            // result is assigned. The page therefore does nothing else until the lookup ends.
            var task = new Task(() => { enderecamento = EnderecamentoWs.DetalhePorCodigoBarras(codigoBarras).Result; });
            task.Start();
            task.Wait();

            // A Codigo of zero or less is read as no address found for the barcode.
            if (enderecamento.Codigo > 0)
            {
                // The address must be exactly the countback's own. On a mismatch the user stays
                // here with the scanned text still in the entry.
                if (enderecamento.Codigo != _countback.CodEndereco)
                {
                    Util.ExibeMensagem("Consistência", "Endereço de origem diferente do endereço de origem do Ressuprimento");
                    return;
                }

                // The same Countback object moves on to the product step, so anything it holds
                // carries forward.
                await Navigation.PushAsync(new CountbackProdutoPage(_countback));
            }
            else
            {
                Util.ExibeMensagem("Consistência", "Não foi localizado nenhum endereço com o código de barras informado");
            }
        }
    }
}
