/*
 * Lets a user choose a destination address so that everything the current client holds at an
 * origin address is moved in one operation. The barcode is typed or scanned, and the Movimentar
 * button or the entry's Completed event runs BuscaEnderecamento. That method repeats the owner,
 * block and restricted-range checks on the looked-up address. When the client uses categorization,
 * it asks the service for a category check keyed by the destination address alone. After
 * confirmation it calls MovimentarPosicao with only the origin and destination codes; an empty
 * reply counts as success, and any exception goes to Util.ExibirExcecao.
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
    public class MovimentacaoEnderecoDestinoMovCompletaGalrivanPage : ContentPage
    {
        Entry _txtCodigoBarras;
        ProdutoMovimentacao _produtoMovimentacao;
        /// <summary>
        /// Origin address whose contents are moved; it is the only data this page receives from its
        /// caller.
        /// </summary>
        int _codEnderecoOrigem;
        double _quantidade;
        public MovimentacaoEnderecoDestinoMovCompletaGalrivanPage(int codEnderecoOrigem)
        {
            Title = "Mov. End. Destino";
            _codEnderecoOrigem = codEnderecoOrigem;

            ToolbarItem tbMenu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Secondary,
            };
            // Replaces the application root with a fresh navigation stack over MainPage, dropping
            // every page pushed in this flow.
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
                Keyboard = Keyboard.Numeric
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
                    // Limits the scanner to these four symbologies; labels in other formats are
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
                    // button reaches the scanner page.
                    var scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage(optionsDefault, layout);

                    btnTorch.Clicked += (r, s) =>
                    {
                        scanPage.ToggleTorch();
                    };


                    // Scanning stops first so the same label raises no further results; popping
                    // and setting the text are posted to the main thread because the callback may
                    // run off it.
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

            // Pressing enter on the keyboard runs the same search as the Movimentar button.
            _txtCodigoBarras.Completed += (sender, e) =>
            {
                BuscaEnderecamento();
            };

            Button btnMovimentar = new Button
            {
                Text = "Movimentar",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            btnMovimentar.Clicked += async (sender, e) =>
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
        /// async void, so callers cannot await it; the surrounding try/catch is what keeps a
        /// failing lookup or service call from escaping, passing it to Util.ExibirExcecao instead.
        /// </summary>
        public async void BuscaEnderecamento()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_txtCodigoBarras.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de destino");
                    _txtCodigoBarras.Focus();
                    return;
                }
                // Trims surrounding whitespace and drops embedded line feeds, e.g. " 12\n34 "
                // becomes "1234".
                var codigoBarras = _txtCodigoBarras.Text.Trim().Replace("\n", "");
                if (string.IsNullOrWhiteSpace(codigoBarras))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de destino");
                    _txtCodigoBarras.Focus();
                    return;
                }

                /* Validações Endereço Destino*/
                var endereco = new AppWms.Classes.Enderecamento();
                
                // Awaited directly, so the UI thread is not held while the lookup runs; the empty
                // Enderecamento created above is replaced by the reply.
                endereco = await EnderecamentoWs.DetalhePorCodigoBarras(codigoBarras);

                // A Codigo of zero or less means no address matched, which falls through to the
                // message near the end.
                if (endereco.Codigo > 0)
                {
                    //consistencia de endereços de outro cliente
                    if (endereco.CodCliente > 0 && endereco.CodCliente != App.ClienteOperacao.IdCliente)
                    {
                        // Reached when the address belongs to another client, e.g. operating
                        // client 7 and CodCliente 9; CodCliente 0 or 7 passes.
                        Util.ExibeMensagem("Restrição", "Este endereço pertence a outro cliente");
                        return;
                    }

                    //Endereço bloqueado
                    if (endereco.Bloqueado)
                    {
                        // Blocked addresses are refused before the restriction and category
                        // queries run.
                        Util.ExibeMensagem("Bloqueado", $"Endereço Bloqueado. Motivo: {endereco.MotivoBloqueio}");
                        return;
                    }

                    var clienteRestrito = await ClienteWs.VerificaClienteEnderecamentoRestrito(App.ClienteOperacao.IdCliente);
                    // For a restricted client an unassigned address, CodCliente 0, is refused even
                    // though it passed the owner check.
                    if (clienteRestrito)
                    {
                        if (endereco.CodCliente == 0)
                        {
                            Util.ExibeMensagem("Restrição", "Este endereço não está no range de endereços do cliente");
                            return;
                        }
                    }

                    // Client settings decide whether the category check runs and whether a
                    // mismatch can be overridden.
                    var detCliente = await ClienteWs.Detalhe(App.ClienteOperacao.IdCliente);

                    if (detCliente.UtilizacaoCategorizacaoEnderecoClienteAtivado)
                    {
                        //Consistência Categ. Endereço X Produto Sendo Armazenado
                        var mensagem = await EnderecamentoWs.ValidarCompatibilidadeCategArmazPosicaoCompleta((Int32)endereco.Codigo);

                        // The category check sends only the destination code, cast to Int32, and
                        // no product category; an empty or null reply means no mismatch, any text
                        // is the reason.
                        if (!string.IsNullOrEmpty(mensagem))
                        {
                            // With blocking off the user may accept the mismatch; with it on the
                            // message is shown and nothing moves.
                            if (detCliente.BloquearArmazenamentoDivergenciaCategoriaProdutoPosicao == false)
                            {
                                var confirmacaoCategoria = await DisplayAlert("Categorização", mensagem + Environment.NewLine + "Deseja continuar?", "Sim", "Não");
                                if (!confirmacaoCategoria)
                                {
                                    return;
                                }
                            }
                            else
                            {
                                Util.ExibeMensagem("Categorização", mensagem);
                                return;
                            }
                        }
                    }


                    // Asked only after every check has passed; answering Não moves nothing and
                    // keeps the page open.
                    var confirmacao = await DisplayAlert("Movimentar", $"Tem certeza que deseja movimentar todos os produtos do cliente do endereço de origem para o endereço de destino?", "Sim", "Não");

                    if (confirmacao)
                    {
                        // Only the two address codes are sent; an empty string back signals
                        // success, any other text is shown as the reason the move was refused.
                        var retorno = await MovimentacaoWs.MovimentarPosicao(_codEnderecoOrigem, int.Parse(endereco.Codigo.ToString()));
                        if (retorno == "")
                        {
                            Util.ExibeMensagem("Sucesso", "Operação realizada com sucesso");
                            await Util.VoltarPaginasNavegacao(2);
                        }
                        else
                        {
                            Util.ExibeMensagem("Consistência", retorno);
                        }

                    }
                }
                else
                {
                    // Shown when the lookup returned a Codigo of zero or less.
                    Util.ExibeMensagem("Consistência", "Não foi localizado nenhum endereço com o código de barras informado");
                    return;
                }



            }
            catch (Exception ex)
            {
                // Catches failures from any step above, including service calls and the int
                // conversion of the address code.
                Util.ExibirExcecao(ex);
            }
        }


        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // Waits 600 ms before focusing so the request comes after the page is shown, including
            // when it reappears after the scanner closes.
            await Task.Delay(600);
            _txtCodigoBarras.Focus();
        }
    }
}
