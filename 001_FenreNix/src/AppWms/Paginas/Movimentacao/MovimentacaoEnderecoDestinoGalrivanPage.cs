/*
 * Lets a user choose the destination address for moving one product quantity out of an origin
 * address. The barcode is typed or scanned with the camera, and both the Movimentar button and the
 * entry's Completed event run BuscaEnderecamento. That method looks the address up and refuses it
 * when it belongs to another client, is blocked, or is outside a restricted client's range. When
 * the client uses categorization, it also checks that the product's storage category fits the
 * address. After the user confirms, it sends product, origin, destination, quantity, lot and
 * expiry to the movement service and treats an empty reply as success.
 */
using FenreNix;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Mobile;
using static ZXing.Net.Mobile.Forms.ZXingScannerPage;
using AppWms.Classes;
using FenreNix.Ws;

namespace AppWms.Paginas.Movimentacao
{
    public class MovimentacaoEnderecoDestinoGalrivanPage : ContentPage
    {
        Entry _txtCodigoBarras;
        /// <summary>
        /// Product being moved; its storage category feeds the compatibility check, and its code,
        /// lot and expiry go into the movement call.
        /// </summary>
        ProdutoMovimentacao _produtoMovimentacao;
        /// <summary>
        /// Origin address code received from the caller, sent unchanged as the source of the
        /// movement.
        /// </summary>
        int _codEnderecoOrigem;
        /// <summary>
        /// Quantity to move, fixed before this page opens and sent as given.
        /// </summary>
        double _quantidade;
        public MovimentacaoEnderecoDestinoGalrivanPage(int codEnderecoOrigem, ProdutoMovimentacao produtoMovimentacao, double quantidade)
        {
            Title = "Mov. End. Destino";
            _codEnderecoOrigem = codEnderecoOrigem;
            _produtoMovimentacao = produtoMovimentacao;
            _quantidade = quantidade;
           

            ToolbarItem tbMenu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Secondary,
            };
            // Replaces the application root with a fresh navigation stack over MainPage, so every
            // page pushed in this flow is dropped at once instead of popped.
            tbMenu.Clicked += async (sender, e) => {
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };
            ToolbarItems.Add(tbMenu);

            // Offers a numeric keyboard for typing, but a scan writes its decoded text into this
            // same entry whatever characters it holds.
            _txtCodigoBarras = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código de Barras Endereço Destino",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center,
                Keyboard= Keyboard.Numeric
            };

            var btnLerEndereco = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End
            };

            btnLerEndereco.Clicked += async (c, e) => {
                try
                {
                    var optionsDefault = new MobileBarcodeScanningOptions();
                    // Limits the scanner to these four symbologies; a label in any other format is
                    // not reported.
                    optionsDefault.PossibleFormats = new List<ZXing.BarcodeFormat>()
                    {
                        ZXing.BarcodeFormat.EAN_13,
                        ZXing.BarcodeFormat.CODE_128,
                        ZXing.BarcodeFormat.QR_CODE,
                        ZXing.BarcodeFormat.CODE_39
                    };

                    var layout = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    var btnTorch = new Button
                    {
                        Text = "Ligar Lanterna"
                    };

                    layout.Children.Add(btnTorch);

                    // The custom layout is placed over the camera view, which is how the torch
                    // button appears on the scanner page.
                    var scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage(optionsDefault, layout);

                    btnTorch.Clicked += (r, s) =>
                    {
                        scanPage.ToggleTorch();
                    };


                    // Scanning is switched off first so a label still in front of the camera
                    // raises no further results; the pop and the text update are posted to the
                    // main thread because the callback may run off the UI thread.
                    scanPage.OnScanResult += (result) =>
                    {
                        scanPage.IsScanning = false;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();
                            // Filling the entry does not start the search; the user still presses
                            // Movimentar or completes the entry.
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

            // Completed fires when the user confirms the entry from the keyboard, so typing a code
            // and pressing enter runs the same search as the button.
            _txtCodigoBarras.Completed += (sender, e) =>
            {
                BuscaEnderecamento();
            };

            Button btnMovimentar = new Button
            {
                Text = "Movimentar",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            btnMovimentar.Clicked += async(sender, e) =>
            {
                BuscaEnderecamento();
            };

            var layoutHorizontal = new StackLayout
            {
                Padding = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {                   
                    _txtCodigoBarras,
                    btnLerEndereco,
                    btnMovimentar
                }
            };

            var scrollPage = new ScrollView()
            {
                Content = layoutHorizontal
            };

            Content = scrollPage;
        }

        /// <summary>
        /// async void, so callers cannot await it; each failed check shows a message and returns,
        /// leaving the page open for another barcode.
        /// </summary>
        public async void BuscaEnderecamento()
        {
            if (string.IsNullOrWhiteSpace(_txtCodigoBarras.Text))
            {
                Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de destino");
                _txtCodigoBarras.Focus();
                return;
            }
            // Trims surrounding whitespace and drops embedded line feeds, e.g. " 12\n34 " becomes
            // "12\n34" and then "1234".
            var codigoBarras = _txtCodigoBarras.Text.Trim().Replace("\n", "");
            if (string.IsNullOrWhiteSpace(codigoBarras))
            {
                Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de destino");
                _txtCodigoBarras.Focus();
                return;
            }

            /* Validações Endereço Destino*/
            var endereco = new AppWms.Classes.Enderecamento();
            // The lookup runs on a separate task that reads Result inside it, and Wait blocks this
            // thread until endereco has been replaced; the restriction check and the movement call
            // below follow the same pattern.
            System.Threading.Tasks.Task newTask = new System.Threading.Tasks.Task(() => {
                endereco = EnderecamentoWs.DetalhePorCodigoBarras(codigoBarras).Result;
            });
            newTask.Start();
            newTask.Wait();
            // A Codigo of zero or less is taken to mean no address matched the barcode, which
            // leads to the message at the end.
            if (endereco.Codigo>0)
            {
                //consistencia de endereços de outro cliente
                if (endereco.CodCliente > 0 && endereco.CodCliente != App.ClienteOperacao.IdCliente)
                {
                    // Reached when the address is tied to a client other than the operating one,
                    // e.g. operating client 7 and CodCliente 9; CodCliente 0 or 7 passes this
                    // check.
                    Util.ExibeMensagem("Restrição", "Este endereço pertence a outro cliente");
                    return;
                }

                //Endereço bloqueado
                if (endereco.Bloqueado)
                {
                    // Blocked addresses are refused before any restriction or category query is
                    // made.
                    Util.ExibeMensagem("Bloqueado", $"Endereço Bloqueado. Motivo: {endereco.MotivoBloqueio}");
                    return;
                }


                // A restricted client may only use addresses assigned to it, so an address with
                // CodCliente 0, which passed the owner check above, is refused here.
                var clienteRestrito = false;
                var newTask1 = new System.Threading.Tasks.Task(() => {
                    clienteRestrito = ClienteWs.VerificaClienteEnderecamentoRestrito(App.ClienteOperacao.IdCliente).Result;
                });
                newTask1.Start();
                newTask1.Wait();
                if (clienteRestrito)
                {
                    if (endereco.CodCliente == 0)
                    {
                        Util.ExibeMensagem("Restrição", "Este endereço não está no range de endereços do cliente");                       
                        return;
                    }
                }

                // Client settings decide whether categories are checked at all and whether a
                // mismatch can be overridden.
                var detCliente = await ClienteWs.Detalhe(App.ClienteOperacao.IdCliente);

                if (detCliente.UtilizacaoCategorizacaoEnderecoClienteAtivado)
                {
                    //Consistência Categ. Endereço X Produto Sendo Armazenado
                    var mensagem = await EnderecamentoWs.ValidarCompatibilidadeCategoriaArmazenamento(_produtoMovimentacao.CodCategoriaArmazenamento, endereco.CodCategoriaArmazenamento);

                    // An empty or null reply means the product's category fits the address; any
                    // text is the reason for the mismatch.
                    if (!string.IsNullOrEmpty(mensagem))
                    {
                        // With blocking off the user may accept the mismatch and go on; with it on
                        // the message is shown and the movement stops.
                        if (detCliente.BloquearArmazenamentoDivergenciaCategoriaProdutoPosicao == false) {
                            var confirmacaoCategoria = await DisplayAlert("Categorização", mensagem + Environment.NewLine + "Deseja continuar?", "Sim", "Não");
                            if (!confirmacaoCategoria)
                            {
                                return;
                            }
                        }
                        else {                            
                            Util.ExibeMensagem("Categorização", mensagem);
                            return;
                        }
                    }
                }
                

                // Asked only after every check has passed; answering Não leaves everything unmoved
                // and the page open.
                var confirmacao = await DisplayAlert("Movimentar", "Tem certeza que deseja movimentar os itens para o endereço selecionado?", "Sim", "Não");

                if (confirmacao)
                {
                    var movimentou = "";

                    System.Threading.Tasks.Task newTask2 = new System.Threading.Tasks.Task(() => {
                        // The address code is converted to int through its string form; an empty
                        // string back from the service signals success, and any other text is
                        // shown as the reason the move was refused.
                        movimentou = MovimentacaoWs.Movimentar(_produtoMovimentacao.Codigo, _codEnderecoOrigem, int.Parse(endereco.Codigo.ToString()), _quantidade, _produtoMovimentacao.Lote, _produtoMovimentacao.Validade).Result;
                    });
                    newTask2.Start();
                    newTask2.Wait();

                    if (movimentou == "")
                    {
                        Util.ExibeMensagem("Sucesso", "Operação realizada com sucesso");
                        await Util.VoltarPaginasNavegacao(2);
                    }
                    else
                    {
                        Util.ExibeMensagem("Consistência", movimentou);
                    }
                    
                }
            }
            else
            {
                Util.ExibeMensagem("Consistência", "Não foi localizado nenhum endereço com o código de barras informado");
            }
        }


        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // Waits 600 ms before focusing so the request comes after the page is shown; this also
            // runs when the page reappears after the scanner is popped.
            await Task.Delay(600);
            _txtCodigoBarras.Focus();
        }
    }
}
