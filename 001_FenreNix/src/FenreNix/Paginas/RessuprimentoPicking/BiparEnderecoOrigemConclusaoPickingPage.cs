/*
 * Blocks while building the page to load the logged user's pending picking resupply, and sends the
 * user back if that load fails. Otherwise it builds a barcode entry, a camera button and an OK
 * button. Camera results arrive through a MessagingCenter subscription on "EnderecoScan" that
 * fills the entry. Pressing Enter or OK runs AnalisarBipagem, which looks up the scanned address
 * and requires it to match the resupply's origin address. On a match it concludes the resupply
 * with the status and quantity already stored on it, then returns to the main menu. The
 * navigation-bar and hardware back actions are both suppressed.
 */
using FenreNix.Models;
using FenreNix.Ws;
using System;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace FenreNix.Paginas.RessuprimentoPicking
{
    public class BiparEnderecoOrigemConclusaoPickingPage : ContentPage
    {
        /// <summary>
        /// Shared by the scan subscription, OnAppearing and AnalisarBipagem; it stays null when
        /// loading fails, because the constructor returns before creating it.
        /// </summary>
        Entry _txtCodigoBarras;
        /// <summary>
        /// Set in CarregarDependencias; its CodEnderecoOrigem is the address the scan must match,
        /// and its Codigo, StatusFinalizacao and QuantidadeExecutada are sent unchanged when
        /// concluding.
        /// </summary>
        SuprimentoPicking _suprimento;
        string _tipoRessuprimento = "";
        private double _quantidadeTotal;

        public BiparEnderecoOrigemConclusaoPickingPage()
        {
            // Together with OnBackButtonPressed this keeps the user on the page until the origin
            // address is confirmed.
            NavigationPage.SetHasBackButton(this, false);
            Title = "Conclusão Picking";
            CarregarDependencias();
            // CarregarDependencias swallows its errors, so if loading failed _suprimento is null
            // here and the page returns to the main menu instead of being built.
            if (_suprimento == null)
            {
                // Queued on the main thread rather than awaited, since a constructor can't await;
                // the constructor then returns with no Content set.
                Device.BeginInvokeOnMainThread(async () => await Util.RetornarParaMenuPrincipal());
                return;
            }
            Title = $"Conclusão Picking {_suprimento.Codigo}";

            // Subscribing before the entry exists works because the handler only touches
            // _txtCodigoBarras when a scan message arrives later.
            InscreverMessagingCenter();

            _txtCodigoBarras = new Entry
            {
                FontSize = 16,
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand, //para definir o preenchimento total do local do campo
                Placeholder = "Código de Barras Endereço Origem",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                Keyboard = Keyboard.Numeric
            };
            var btnCameraDestino = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End
            };
            // This button only opens the scanner; the result comes back through the "EnderecoScan"
            // message subscribed above, which is the same key passed to AbrirScanCamera.
            btnCameraDestino.Clicked += BtnCameraDestino_Clicked;

            var label = new Label()
            {
                Text = $"Existe saldo restante no Endereço de origem do ressuprimento de picking Nº{_suprimento.Codigo}. É preciso identificar (bipar) o endereço de origem para garantir que o saldo foi retornado, e então liberar o aplicativo."
            };

            //Configurar evento de envio do campo informando que é teclado numerico ele tem esta funcao
            _txtCodigoBarras.Completed += async (object sender, EventArgs e) =>
            {
                await AnalisarBipagem();
            };

            //Botão
            var _btnSalvar = new Button() { Text = "OK", HorizontalOptions = LayoutOptions.FillAndExpand };
            _btnSalvar.Clicked += async (object sender, EventArgs e) =>
            {
                await AnalisarBipagem();
            };

            var lblEnderecoOrigem = new Label()
            {
                Text = $"End. Origem: {_suprimento.EnderecamentoOrigem.Descrever()}",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
            };

            StackLayout slTodo = new StackLayout()
            {
                Padding = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { _txtCodigoBarras, btnCameraDestino, _btnSalvar, lblEnderecoOrigem }
            };

            Content = new ScrollView { Content = slTodo };

        }

        private void InscreverMessagingCenter()
        {
            // Fills the entry with the scanned value but does not call AnalisarBipagem, so the
            // user still confirms with Enter or OK.
            MessagingCenter.Subscribe<ZXingScannerPage, string>(this, "EnderecoScan", async (ZXingScannerPage sender, string resultadoScan) =>
            {
                try
                {
                    _txtCodigoBarras.Focus();
                    _txtCodigoBarras.Text = resultadoScan;
                    await Task.Delay(200);
                    _txtCodigoBarras.Unfocus();
                }
                catch (Exception e)
                {
                    Util.ExibeMensagem("Erro", "Erro ao bipar o endereço: " + e.Message);
                }
            });
        }

        private void CarregarDependencias()
        {
            try
            {
                // Runs both service calls on a pool thread and blocks with Wait, so that
                // _suprimento is ready when the constructor checks it; Detalhe needs the id
                // returned by the first call.
                var task = Task.Run(async () =>
                {
                    var id = await SuprimentoPickingWs.ObterIdSuprimentoPendenteUsuario(Util.GetUserId());

                    _suprimento = await SuprimentoPickingWs.Detalhe(id);
                });
                // A failure inside the task surfaces here as an exception, lands in the catch
                // below and leaves _suprimento null.
                task.Wait();
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // The delay lets the page finish appearing before focus is set; the null-conditional
            // covers the early return in the constructor, where the entry is never created.
            await Task.Delay(600);
            _txtCodigoBarras?.Focus();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back press.
            return true;
        }

        public async Task AnalisarBipagem()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_txtCodigoBarras.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de origem");
                    _txtCodigoBarras.Focus();
                    return;
                }

                // Trim removes surrounding whitespace and Replace removes inner line feeds, e.g. "
                // 123\n45 " becomes "12345".
                var codigoBarras = _txtCodigoBarras.Text.Trim().Replace("\n", "");
                if (string.IsNullOrWhiteSpace(codigoBarras))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de origem");
                    _txtCodigoBarras.Focus();
                    return;
                }

                var endereco = await EnderecamentoWs.DetalhePorCodigoBarras(codigoBarras);
                // A non-positive Codigo on the returned object is what marks an unknown barcode
                // here.
                if (endereco.Codigo <= 0)
                {
                    Util.ExibeMensagem("Consistência", "Não foi localizado nenhum endereço com o código de barras informado");
                    return;
                }

                // Any valid address other than the resupply's origin stops here without saving.
                if (endereco.Codigo != _suprimento.CodEnderecoOrigem)
                {
                    Util.ExibeMensagem("Consistência", "Endereço de origem diferente do endereço de origem do Ressuprimento");
                    return;
                }

                // Nothing typed on this page changes the status or quantity sent; only the address
                // check gates the save.
                var sucessoSalvar = await SuprimentoPickingWs.DefinirRealizado(_suprimento.Codigo, _suprimento.StatusFinalizacao, _suprimento.QuantidadeExecutada);
                if (sucessoSalvar == false)
                {
                    Util.ExibeMensagem("Falha", "Ressuprimento não finalizado");
                    return;
                }

                // This is an exact string comparison. The notice is awaited, so it appears before
                // the success message.
                if(_suprimento.StatusFinalizacao == "Divergência de Saldo na Posição")
                {
                    await Util.ExibeMensagemAsync("Parcial com divergência", "Foi solicitado inventário para o saldo divergente!");
                }

                Util.ExibeMensagem("Sucesso", "Ressuprimento realizado com sucesso");
                // Reached only after the save returned true.
                await Util.RetornarParaMenuPrincipal();
            }
            catch (Exception ex)
            {
                // Any exception from the lookup or the save is shown here, and the user stays on
                // the page to try again.
                Util.ExibeMensagem("Erro", "Favor informar o suporte: "+ex.Message);
            }
        }

        private async void BtnCameraDestino_Clicked(object s, EventArgs e)
        {
            await Util.AbrirScanCamera(Navigation, true, "EnderecoScan");
        }

        private async void BtnSalvar_Clicked(object sender, EventArgs e)
        {
            await AnalisarBipagem();
        }

        private async void _txtCodigoBarras_Completed(object sender, EventArgs e)
        {
            await AnalisarBipagem();
        }
    }
}
