/*
 * Shows the summary of one derrubada for a client: one card per address with its SKU, unit and box
 * counts and a PENDENTE or CONCLUIDO status, an address entry with a camera scanner, and a button
 * that finishes the conference. The constructor builds the whole page; the local function
 * PopulaLista calls TimerEnderecamentos, which asks DerrubadaWs which addresses still have pending
 * items, stamps each row of the given list and fills listaOrdenada with pending rows first, and
 * then draws one card per row. Scanning, typing an address or tapping a card all end in
 * ListaDerrubadaProdutoAsync and a push of DerrubadaDetalhePage for the five address parts. The
 * finish button asks the service whether anything is pending before it asks the user to confirm.
 */
using FenreNix.Ws;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppWms.Classes;
using FenreNix.Classes.Bribeza;
using Xamarin.Forms;
using FenreNix.Ws;
using AppWms;
using ZXing.Net.Mobile.Forms;
using AppWms.Paginas.Outros;
using ZXing.Mobile;
using ZXing;

namespace FenreNix.Paginas.Derrubada
{
    /// <summary>
    /// Page whose exits all push a new page onto the stack; the hardware back press and the
    /// navigation bar arrow are both turned off.
    /// </summary>
    public class DerrubadaResumoPage : ContentPage
    {
        /// <summary>
        /// Kept as a field so that OnAppearing can put focus back on it each time the page shows
        /// again.
        /// </summary>
        Entry _txtEnderecamento;

        /// <summary>
        /// Returning true consumes the hardware back press, so on Android it does nothing here and
        /// the Voltar toolbar item is the way out.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }
        /// <summary>
        /// codDerrubada keys every service call on this page; the Status field of each row in lista
        /// is overwritten in place by TimerEnderecamentos.
        /// </summary>
        public DerrubadaResumoPage(int codDerrubada, int idCliente, string nomeCliente, List<DerrubadaResumo> lista)
        {
            // Hides the navigation bar arrow, which matches the disabled hardware back button
            // above.
            NavigationPage.SetHasBackButton(this, false);
            BackgroundColor = Color.White;
            Title = "DERRUBADA: " + codDerrubada.ToString() + " - " + nomeCliente;

            var toolbarItemVoltar = new ToolbarItem
            {
                Text = "Voltar",
                Order = ToolbarItemOrder.Secondary
            };
            // Voltar does not pop; it fetches a fresh pending list from the service and pushes a
            // new list page on top of this one.
            toolbarItemVoltar.Clicked += async (sender, e) =>
            {
                var listaDerrubada = await DerrubadaWs.ListaDerrubadaPendenteAsync();
                await Navigation.PushAsync(new ListaDerrubadaPendentePage(listaDerrubada));

            };
            ToolbarItems.Add(toolbarItemVoltar);

            _txtEnderecamento = new Entry()
            {
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Entry)),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.Fill,
                Placeholder = "Endereço",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center
            };

            // Borderless white frame so the entry looks rounded inside the outer grey frame.
            Frame frameEntry = new Frame() { CornerRadius = 15, BackgroundColor = Color.White, Padding = 5, BorderColor = Color.Transparent, Content = _txtEnderecamento };

            Image btnCamera = new Image
            {
                Scale = 0.9,
                Source = "cameraFundoBranco.png"
            };
            // Each tap builds a new scanner page with its own torch button and result handler.
            btnCamera.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    try
                    {
                        // Declared as null first so the torch button handler and the result
                        // handler can capture the variable before it is assigned.
                        ZXingScannerPage scanPage = null;
                        var btnLanterna = new Button
                        {
                            Text = "Ligar Lanterna"
                        };
                        // Only these four barcode formats are decoded; other symbologies are not
                        // reported.
                        scanPage = new ZXingScannerPage(new MobileBarcodeScanningOptions()
                        {
                            //Codigo de produto e EAN
                            PossibleFormats = new List<BarcodeFormat>(new BarcodeFormat[]{BarcodeFormat.EAN_13,BarcodeFormat.CODE_128,BarcodeFormat.QR_CODE,BarcodeFormat.CODE_39})
                        }, new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Children =
                            {
                                btnLanterna
                            }
                        });

                        btnLanterna.Clicked += (c, e) =>
                        {
                            scanPage.ToggleTorch();

                        };

                        // Turning scanning off at the start stops further reads, so a code held in
                        // view is handled once and not once per frame.
                        scanPage.OnScanResult += (result) =>
                        {
                            scanPage.IsScanning = false;

                            // The scan result may arrive off the UI thread, so navigation and
                            // entry updates are moved to the main thread.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                // Removes the scanner page; the call is not awaited, so the
                                // address lookup starts while the page is still closing.
                                Navigation.PopAsync();

                                // Leading zeros are dropped before parsing: "000123" becomes "123"
                                // and parses to 123; a code made only of zeros becomes "" and
                                // fails TryParse, showing the invalid message.
                                var barCode = result.Text.TrimStart('0');

                                if (Int32.TryParse(barCode, out int enderecamento))
                                {
                                    // A Codigo of 0 in the reply is taken to mean that no address
                                    // has that number.
                                    var resultado = await EnderecamentoWs.Detalhe(Int32.Parse(barCode));
                                    if (resultado.Codigo==0)
                                    {
                                        Util.ExibeMensagem("Endereçamento", "Endereço não localizado!");
                                        return;

                                    }
                                    else
                                    {
                                        // Setting the text and raising Completed runs the
                                        // handler below, which splits it into five parts and opens
                                        // the products for that address. Scanning and typing
                                        // therefore share one path.
                                        _txtEnderecamento.Text = "";
                                        _txtEnderecamento.Text = resultado.Galpao + "->" + resultado.Rua + "->" + resultado.Fileira + "->" + resultado.Bloco + "->" + resultado.Nivel;
                                        _txtEnderecamento.SendCompleted();

                                    }

                                }
                                else
                                {
                                    Util.ExibeMensagem("Inválido", "Código de barras inválido! Verifique se o código de barras pertence a um endereçamento.");
                                    return;
                                }
                            });
                        };
                        await Navigation.PushAsync(scanPage);
                    }
                    catch (Exception ex)
                    {
                        // Catches only failures while the scanner page is built and pushed; the
                        // result handler runs later, outside this try.
                        await DisplayAlert("Erro", ex.Message, "Ok");
                    }
                })
            });

            // Two columns are declared, but the children below are placed by span, so the entry
            // spans columns 0 to 4 and the camera icon sits in column 5.
            Grid GridEntryCamera = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },

                },
                ColumnDefinitions =
                {
                    new ColumnDefinition{ },
                    new ColumnDefinition{ }
                }
            };
            GridEntryCamera.Children.Add(frameEntry, 0, 5, 0, 1);
            GridEntryCamera.Children.Add(btnCamera, 5, 6, 0, 1);

            Frame FrameentryCamera = new Frame
            {
                Padding=5,
                BorderColor = Color.LightGray,
                BackgroundColor=Color.Transparent,
                CornerRadius = 10,
                HasShadow = true,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout
                {
                    Children = {
                        GridEntryCamera

                    }
                }
            };

            // Holds the address cards; PopulaLista clears it and adds one frame per row.
            StackLayout ScrollDerrubadaResumo = new StackLayout();

            // Filled by TimerEnderecamentos with the same row objects as lista, ordered pending
            // first.
            var listaOrdenada = new List<DerrubadaResumo>();

            // A constructor cannot await, so the task is discarded and the cards appear once the
            // status call returns; the call sits after the two locals it captures are assigned.
            _ = PopulaLista();

            // Two kinds of input reach this handler, once the entry is completed, so each keystroke
            // while typing does not start a lookup. A raw barcode is resolved to an address and
            // rewritten as "Galpao->Rua->Fileira->Bloco->Nivel". That rewrite raises Completed
            // again, and the second pass splits into five parts and loads the products. Typed text
            // that is neither five parts nor a number shows the invalid-barcode message.
            _txtEnderecamento.Completed += async (object sender, EventArgs e) =>
            {
                // Empty or blank text is ignored here.
                if (_txtEnderecamento.Text.Trim() != "")
                {
                    // A rewritten address such as "G1->R2->F3->B4->N5" splits into 5 parts; a
                    // typed number like "123" gives 1 part and goes to the barcode branch.
                    var enderecoScaneado = _txtEnderecamento.Text.Split(new string[] { "->" }, StringSplitOptions.None);
                    if (enderecoScaneado.Length != 5)
                    {
                        // Any text that is not five parts is treated as an address barcode and
                        // resolved through the service.
                        var barCode = _txtEnderecamento.Text.TrimStart('0');

                        if (Int32.TryParse(barCode, out int enderecamento))
                        {
                            //Localizou o enderecamento
                            var resultado = await EnderecamentoWs.Detalhe(Int32.Parse(barCode));
                            if (resultado.Codigo == 0)
                            {
                                Util.ExibeMensagem("Endereçamento", "Endereço não localizado!");
                                return;

                            }
                            else
                            {
                                // The rewritten text is completed again, which runs the second
                                // pass of this handler.
                                _txtEnderecamento.Text = "";
                                _txtEnderecamento.Text = resultado.Galpao + "->" + resultado.Rua + "->" + resultado.Fileira + "->" + resultado.Bloco + "->" + resultado.Nivel;
                                _txtEnderecamento.SendCompleted();

                            }

                        }
                        else
                        {
                            Util.ExibeMensagem("Inválido", "Código de barras inválido! Verifique se o código de barras pertence a um endereçamento.");
                            return;
                        }
                    }

                    // After the nested pass started by SendCompleted finishes, this outer pass
                    // still holds the one-part split, so the five-part block below is skipped and
                    // products are loaded only once.
                    var produtoEndereco = new List<DerrubadaProduto>();

                    if (enderecoScaneado.Length == 5)
                    {

                        // The parts are passed in the order Galpao, Rua, Fileira, Bloco, Nivel,
                        // the same order used to build the text.
                        produtoEndereco = await DerrubadaWs.ListaDerrubadaProdutoAsync(codDerrubada, enderecoScaneado[0], enderecoScaneado[1], enderecoScaneado[2], enderecoScaneado[3], enderecoScaneado[4]);

                        // An empty list means the address is not part of this derrubada; the entry
                        // is cleared so the next scan starts clean.
                        if (produtoEndereco.Count == 0)
                        {
                            _txtEnderecamento.Text = "";
                            Util.ExibeMensagem("Erro", "Não foi encontrado esse endereço nessa derrubada!");
                            return;
                        }


                        await Navigation.PushAsync(new DerrubadaDetalhePage(codDerrubada, idCliente, nomeCliente, produtoEndereco, enderecoScaneado[0], enderecoScaneado[1], enderecoScaneado[2], enderecoScaneado[3], enderecoScaneado[4]));


                    }
                }
            };

            Button btFinalizarContagem = new Button
            {
                Text = "FINALIZAR CONFERÊNCIA",
                FontAttributes = FontAttributes.Bold,
                FontSize = 18,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions= LayoutOptions.FillAndExpand,
                TextColor = Color.White,
                BackgroundColor = Color.FromRgb(33, 150, 243),
                BorderColor = Color.White,
                BorderWidth = 2,
                CornerRadius = 10
            };

            // Finishing needs three steps in order: the service must report nothing pending, the
            // user must confirm, and the finish call must succeed.
            btFinalizarContagem.Clicked += async (object sender, EventArgs args) =>
            {
                // Empty strings for all five address parts ask about the whole derrubada; a true
                // reply is read as items still pending and blocks finishing.
                var status = await DerrubadaWs.SelecionaStatusEnderecamentoDerrubada(codDerrubada,"","","","","");
                if (status != true) 
                {
                    var resultFinalizarSeparacao = await DisplayAlert("Finalizar Conferência", "Tem certeza que deseja finalizar a conferência dessa derrubada?", "Sim", "Não");
                    if (resultFinalizarSeparacao)
                    {
                        //Finaliza a separação da derrubada
                        var FinalizarDerrubada = await DerrubadaWs.FinalizarSeparacaoDerrubadaApp(codDerrubada, App.Logado.CodUsuario);
                        if (FinalizarDerrubada)
                        {
                            Util.ExibeMensagem("Derrubada", "Separação da Derrubada: " + codDerrubada.ToString() + " finalizada!");
                        }
                        else
                        {
                            Util.ExibeMensagem("Derrubada", "Não foi possivel finalizar a separação dessa derrubada!");
                            // On failure the user stays on this page, so no list reload or
                            // navigation happens.
                            return;
                        }

                        //Redireciona para a lista de derrubadas
                        var listaDerrubada = await DerrubadaWs.ListaDerrubadaPendenteAsync();
                        await Navigation.PushAsync(new ListaDerrubadaPendentePage(listaDerrubada));
                    }
                }
                else
                {
                    Util.ExibeMensagem("Derrubada", "Não foi possivel finalizar a separação, pois ainda existem endereçamentos com itens pendentes de separação.");
                }
              


            };

            // Gets every address row that still has pending items and marks each summary row
            // PENDENTE when a row matches on Galpao, Fileira, Bloco and Nivel, else CONCLUIDO; Rua
            // is not part of the match.
            async Task TimerEnderecamentos()
            {
                // With an empty list no service call is made and listaOrdenada stays empty, so no
                // cards are drawn.
                if (lista.Count > 0)
                {
                    //Pesquisar se todos os itens já foram conferidos
                    var enderecoConferido = await DerrubadaWs.SelecionaStatusEnderecamentoDerrubadaFull(codDerrubada);

                    for (var i = 0; i < lista.Count; i++)
                    {

                        // An address that appears any number of times in the reply counts as
                        // pending; only a count of zero marks it done.
                        var enderecoAux = enderecoConferido.Where(x => x.Galpao == lista[i].Galpao && x.Fileira == lista[i].Fileira && x.Bloco == lista[i].Bloco && x.Nivel == lista[i].Nivel).ToList();
                        if (enderecoAux.Count() > 0)
                        {
                            //existe alguma pendencia
                            lista[i].Status = "PENDENTE";
                        }
                        else
                        {
                            //Todos os itens foram conferidos
                            lista[i].Status = "CONCLUIDO";
                        }
                    }

                    // OrderBy on a bool puts false first, so pending rows lead: statuses
                    // CONCLUIDO, PENDENTE, CONCLUIDO come out as PENDENTE, CONCLUIDO, CONCLUIDO,
                    // with the original order kept within each group.
                    foreach (var item in lista.OrderBy(x => x.Status != "PENDENTE").ThenBy(x => x.Status))
                    {

                        // The items are the same objects as in lista, so the status set above is
                        // what the cards show.
                        listaOrdenada.Add(item);
                    }
                }
            }

            // Draws the cards; statuses must be computed first, which is why TimerEnderecamentos
            // is awaited before the loop.
            async Task PopulaLista()
            {
                ScrollDerrubadaResumo.Children.Clear();

                if (lista.Count > 0)
                {
                    ScrollDerrubadaResumo.Children.Clear();

                    await TimerEnderecamentos();

                    // One card per row of listaOrdenada, in its pending-first order.
                    for (int y = 0; y < listaOrdenada.Count; y++)
                    {

                        //Label do endereço
                        var lblEndereço = new Label
                        {
                            FontSize=18,
                            TextColor=Color.Black,
                            FontAttributes=FontAttributes.Bold,
                            Text = listaOrdenada[y].Galpao + "->" + listaOrdenada[y].Rua + "->" + listaOrdenada[y].Fileira + "->" + listaOrdenada[y].Bloco + "->" + listaOrdenada[y].Nivel,
                            HorizontalOptions = LayoutOptions.Center
                        };

                        // Box count picks singular or plural: 1 gives "1 CAIXA", 3 gives "3
                        // CAIXAS", and 0 also gives "0 CAIXA".
                        var lblSku = new Label
                        {
                            FontSize = 16,
                            TextColor = Color.Black,
                            FontAttributes = FontAttributes.Bold,
                            Text = listaOrdenada[y].Qtd_Sku + " SKU" + " - " + listaOrdenada[y].Qtd_Produto + " UNIDADES" + " - " + listaOrdenada[y].Qtd_CaixasProduto + (listaOrdenada[y].Qtd_CaixasProduto>1? " CAIXAS":" CAIXA"),
                            HorizontalOptions = LayoutOptions.Center
                        };
                        //Label do status
                        var lblStatus = new Label
                        {
                            FontSize = 16,
                            TextColor =listaOrdenada[y].Status =="PENDENTE"? Color.Red:Color.Green,
                            FontAttributes = FontAttributes.Bold,
                            Text =listaOrdenada[y].Status ,
                            HorizontalOptions = LayoutOptions.Center
                        };

                        var frame = new Frame
                        {
                            BorderColor = Color.Black,
                            CornerRadius = 18,
                            BackgroundColor=Color.Transparent,
                            Content = new StackLayout
                            {
                                Children = {
                                    lblEndereço,
                                    lblSku,
                                    lblStatus
                                    }
                            }
                        };

                        //Gesture da lista
                        TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                        // When the service says the address must be scanned, tapping a card only
                        // shows a prompt; otherwise it opens the detail page for that card's
                        // address.
                        tapGestureRecognizer.Command = new Command(async () =>
                        {
                            var status = await DerrubadaWs.ExigirBiparEnderecoDerrubadaSeparacao();
                            if (status == true)
                            {
                               Util.ExibeMensagem("Bipar Endereço", "Realize a bipagem do código de barras do endereço.");
                            }
                            else
                            {
                                // Without a logged user the tap sends the user to the login page
                                // instead of loading products.
                                if (App.Logado == null)
                                {
                                    await Navigation.PushAsync(new LoginPagePage());
                                    return;
                                }

                                // The card label was built with the same separator in the same
                                // order, so splitting it gives back the five address parts for the
                                // product query.
                                var enderecoScaneado = lblEndereço.Text.Split(new string[] { "->" }, StringSplitOptions.None);

                                //Busca
                                var produtoEndereco = await DerrubadaWs.ListaDerrubadaProdutoAsync(codDerrubada, enderecoScaneado[0], enderecoScaneado[1], enderecoScaneado[2], enderecoScaneado[3], enderecoScaneado[4]);

                                await Navigation.PushAsync(new DerrubadaDetalhePage(codDerrubada, idCliente, nomeCliente, produtoEndereco, enderecoScaneado[0], enderecoScaneado[1], enderecoScaneado[2], enderecoScaneado[3], enderecoScaneado[4]));
                            }

                        });
                        frame.GestureRecognizers.Add(tapGestureRecognizer);
                        ScrollDerrubadaResumo.Children.Add(frame);
                    }

                }
            }

            #region Scroll
            Grid gridLista = new Grid();
            // Fixed height request for the list area; the cards scroll inside it rather than
            // pushing the finish button down.
            Frame frameTimerLista = new Frame
            {
                BorderColor = Color.Transparent,
                BackgroundColor=Color.Transparent,
                Padding = new Thickness(8, 5, 8, 5),
                HeightRequest = 900,
                Content = new Frame
                {
                    Padding = 8,
                    CornerRadius = 10,
                    BackgroundColor=Color.White,
                    Content = gridLista

                }
            };
            // Wraps the card stack so that a long list of addresses can scroll.
            ScrollView scrollLista = new ScrollView
            {
                Content = ScrollDerrubadaResumo
            };
            gridLista.Children.Add(scrollLista, 0, 0);
            #endregion

            // From top to bottom: entry with camera, card list, finish button.
            StackLayout layoutPrincipal = new StackLayout
            {
                Children = { FrameentryCamera, frameTimerLista, btFinalizarContagem }
            };

            Frame frameprincipal = new Frame
            {
                Padding = 3,
                Content = layoutPrincipal
            };

            Content = frameprincipal;

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Focus returns to the address entry every time the page appears, including on return
            // from the detail page or the scanner.
            _txtEnderecamento.Focus();
        }
    }
}
