/*
 * Shows the products of one derrubada at a single address as framed rows with a checkbox each, and
 * lets the operator identify a product by typing or scanning a code. Leaving the EAN entry runs
 * IdentificarProduto, which resets and fills the shared fields _codProduto, _lote, _validade and
 * the two control flags, and shows the lot or validity entries when those still have to be typed.
 * VerificarProdutoLista then reads those fields and enables the checkbox of each matching row.
 * Checking a box reports the item status to the server, and once every box is checked the page
 * either opens the summary or offers to finalize. Rows are read back by child index, so the child
 * order built in CarregarProdutosDerrubada must stay fixed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FenreNix.Classes.Bribeza;
using AppWms.Classes.Galrivan;
using Xamarin.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Globalization;
using ZXing.Net.Mobile.Forms;

namespace FenreNix.Paginas.Derrubada
{
    /// <summary>
    /// The page builds its whole layout in code. All state lives in the fields below and in the row
    /// frames held by _scrollDerrubadaProduto.
    /// </summary>
    public class DerrubadaDetalhePage: ContentPage
    {
        /// <summary>
        /// Losing focus on this entry is what triggers product identification, for typed codes and
        /// for scanned codes alike.
        /// </summary>
        Entry _txtEan;
        /// <summary>
        /// Hidden until a lot-controlled product is identified without a lot in its barcode.
        /// VerificarProdutoLista hides it again after every check.
        /// </summary>
        Entry _txtLote;
        /// <summary>
        /// The mask yields text shaped like dd/MM/yyyy, the same shape as the validity shown on
        /// each row, so the two can be compared as strings.
        /// </summary>
        Xamarin.Forms.MaskedEntry.MaskedEntry _txtValidade;
        /// <summary>
        /// Holds one Frame per product row. Code elsewhere casts each child to Frame and its
        /// content to StackLayout.
        /// </summary>
        StackLayout _scrollDerrubadaProduto;
        /// <summary>
        /// Set on every identification. Forced to false for B2C transport or for any client other
        /// than 26, otherwise taken from the product record.
        /// </summary>
        bool _controladoPorLote;
        bool _controladoPorValidade;
        /// <summary>
        /// Filled first from the barcode fields. VerificarProdutoLista overwrites it with the entry
        /// text while the lot entry is visible.
        /// </summary>
        string _lote;
        /// <summary>
        /// Holds either the barcode value reformatted to dd/MM/yyyy or the typed masked text. It is
        /// compared as a string against the row label.
        /// </summary>
        string _validade;
        /// <summary>
        /// Compared with the first space-separated token of each row's product label.
        /// </summary>
        string _codProduto;
        int _idCliente;
        int _idDerrubada;

        /// <summary>
        /// The five address parts only build the title and an unused label. The list is rendered
        /// immediately, and the ids are kept for the server calls made by the buttons and
        /// checkboxes.
        /// </summary>
        public DerrubadaDetalhePage(int codDerrubada, int idCliente, string nomeCliente, List<DerrubadaProduto> lista, string galpao, string rua, string fileira, string bloco, string nivel)
        {
            _idCliente = idCliente;
            _idDerrubada = codDerrubada;

            _scrollDerrubadaProduto = new StackLayout();

            // Without the system back button, the only way out is the Voltar toolbar item or the
            // finalize flow. Both push a new page instead of popping this one.
            NavigationPage.SetHasBackButton(this, false);

            BackgroundColor = Color.White;

            //titulo da tela
            Title = galpao + "->" + rua + "->" + fileira + "->" + bloco + "->" + nivel;

            var txtcliente = new Label
            {
                Text = galpao + "->" + rua + "->" + fileira + "->" + bloco + "->" + nivel,                
            };

            ToolbarItem btnVoltar = new ToolbarItem()
            {
                Text = "Voltar",
                Order = ToolbarItemOrder.Primary
            };
          
            // The handler reads _txtEan when it is clicked, so it can be wired up here even though
            // the entry is only created further down.
            btnVoltar.Clicked += async (sender, e) =>
            {
                // An empty EAN makes IdentificarProduto return at once if the entry loses focus
                // while navigating away.
                _txtEan.Text = "";

                var lsDerrubada = await Ws.DerrubadaWs.ListaDerrubadaResumoAsync(_idDerrubada);

                // The summary page is pushed on top of this one, so this page stays on the
                // navigation stack underneath it.
                await Navigation.PushAsync(new DerrubadaResumoPage(_idDerrubada, _idCliente, nomeCliente, lsDerrubada));

            };

            ToolbarItems.Add(btnVoltar);

            _txtEan = new Entry
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.Fill,
                FontAttributes = FontAttributes.Bold,
                Placeholder = "EAN",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center,                
            };         

            _txtLote = new Entry
            {
                IsVisible = false,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                TextColor = Color.Black,
                FontAttributes = FontAttributes.Bold,
                Keyboard = Keyboard.Text,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Lote",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                MaxLength = 20,
                HorizontalTextAlignment = TextAlignment.Center
            };

            // Its Text starts as an empty string, so the blank checks in the Completed handlers
            // treat it as not yet filled.
            _txtValidade = new Xamarin.Forms.MaskedEntry.MaskedEntry
            {
                IsVisible = false,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                TextColor = Color.Black,
                FontAttributes = FontAttributes.Bold,
                Mask = "XX/XX/XXXX",
                Keyboard = Keyboard.Numeric,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Validade",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                Text = "",
                HorizontalTextAlignment = TextAlignment.Center
            };

            var frameEan = new Frame
            {
                CornerRadius = 15,
                BackgroundColor = Color.White,
                Padding = 5,
                BorderColor = Color.Transparent,
                Content = _txtEan
            };

            var cameraIcon = new Image
            {
                Scale = 0.90,
                Source = "cameraFundoBranco.png"
            };

            // Tapping the camera opens a ZXing scanner page limited to EAN-13, Code 128, QR and
            // Code 39, with a torch toggle button placed in its overlay.
            cameraIcon.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    try
                    {
                        var overlay = new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand
                        };

                        var btnLanterna = new Button
                        {
                            Text = "Ligar Lanterna"
                        };

                        var opcoesScan = new ZXing.Mobile.MobileBarcodeScanningOptions
                        {
                            PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.EAN_13, ZXing.BarcodeFormat.CODE_128, ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.CODE_39 }
                        };

                        overlay.Children.Add(btnLanterna);

                        var scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage(opcoesScan, overlay);

                        btnLanterna.Clicked += (s, args) =>
                        {
                            scanPage.ToggleTorch();
                        };

                        // The scanner hands the result back through the EAN entry itself, so
                        // scanned and typed codes follow the same identification path.
                        scanPage.OnScanResult += (result) =>
                        {
                            // Stops further reads while the scanner page is being removed.
                            scanPage.IsScanning = false;
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                // Popping first returns to this page before the entry is touched.
                                await Navigation.PopAsync();

                                // Focus before setting the text, then Unfocus after the delay, is
                                // what raises Unfocused and so runs IdentificarProduto on the
                                // scanned text.
                                _txtEan.Focus();

                                _txtEan.Text = result.Text;                            

                                await Task.Delay(700);

                                _txtEan.Unfocus();
                               
                            });
                        };

                        await Navigation.PushAsync(scanPage);
                    }
                    catch (Exception ex)
                    {
                        // Any failure while opening the scanner is only shown as an alert, and the
                        // page stays as it is.
                        await DisplayAlert("Erro", ex.Message, "Ok", null);
                    }
                })
            });

            Grid gridSearchTools = new Grid
            {
                RowDefinitions = {new RowDefinition{ Height = new GridLength(1, GridUnitType.Star)}},
                ColumnDefinitions = {
                    new ColumnDefinition(),
                    new ColumnDefinition()
                }
            };

            // The EAN entry spans columns 0 to 4 and the camera icon takes column 5, all in the
            // single row.
            gridSearchTools.Children.Add(_txtEan, 0, 5, 0, 1);
            gridSearchTools.Children.Add(cameraIcon, 5, 6, 0, 1);

            Frame borderSearch = new Frame
            {
                Padding = 5,
                BorderColor = Color.LightGray,
                BackgroundColor = Color.Transparent,
                CornerRadius = 10,
                HasShadow = true,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,

                Content = new StackLayout
                {
                    Children = {
                        gridSearchTools,_txtLote,_txtValidade
                    }
                }
            };

            // Called without await, so the constructor finishes while the rows are still being
            // loaded one server call at a time.
            CarregarProdutosDerrubada(lista, nomeCliente);

            // Identification runs on focus loss, not on Completed, so tabbing away or the
            // scanner's Unfocus both start it.
            _txtEan.Unfocused += IdentificarProduto;
            // Enter in the lot entry moves to the validity entry if that is still required and
            // blank. Otherwise, with a lot present, it checks the list.
            _txtLote.Completed += (senders, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtLote.Text))
                {
                    Util.ExibeMensagem("Produto controlado por lote", "Informe o lote do produto!");
                }
                else if (_controladoPorValidade && _txtValidade.IsVisible && string.IsNullOrWhiteSpace(_txtValidade.Text))
                {
                    _txtValidade.Focus();
                }
                else
                {
                    VerificarProdutoLista();
                }

            };

            // Enter in the validity entry requires non-blank text that Util.CheckDate accepts.
            // Then it moves to the lot entry if that is still needed, or else checks the list.
            _txtValidade.Completed += (senders, e) =>
            {                                
                if (string.IsNullOrWhiteSpace(_txtValidade.Text))
                {
                    Util.ExibeMensagem("Produto controlado por validade", "Informe a validade do produto!");
                }
                else if (!Util.CheckDate(_txtValidade.Text))
                {                    
                    Util.ExibeMensagem("Produto controlado por validade", "Informe uma data de validade válida!");
                    _txtValidade.Focus();
                }
                else if (_controladoPorLote && _txtLote.IsVisible && string.IsNullOrWhiteSpace(_txtLote.Text))
                {                    
                    _txtLote.Focus();
                }
                else
                {
                    VerificarProdutoLista();
                }
            };

            var containerView = new Grid();

            // The fixed height of 900 bounds the list area so the inner ScrollView can scroll
            // through the rows.
            Frame borderList = new Frame
            {
                BorderColor = Color.Transparent,
                BackgroundColor = Color.White,
                Padding = new Thickness(8, 5, 8, 5),
                HeightRequest = 900,
                Content = new Frame
                {
                    Padding = 8,
                    CornerRadius = 10,
                    BackgroundColor = Color.White,
                    Content = containerView
                }
            };

            var button = new Button
            {
                Text = "FINALIZAR CONFERÊNCIA",
                FontAttributes = FontAttributes.Bold,
                FontSize = 18,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions =  LayoutOptions.FillAndExpand,
                TextColor = Color.White,
                BackgroundColor = Color.FromRgb(33, 150, 243),
                BorderColor= Color.White,
                BorderWidth = 2,
                CornerRadius = 10
                
            };

            containerView.Children.Add(new ScrollView() { Content = _scrollDerrubadaProduto }, 0, 0);

            // Finalizing asks the server about the address status first. A true result is treated
            // as items still pending, and the operator is sent to the summary instead.
            button.Clicked += async (sender, args) =>
            {

                // Called with the derrubada id and five empty strings. The same call is repeated
                // when the last checkbox is checked.
                var retorno = await Ws.DerrubadaWs.SelecionaStatusEnderecamentoDerrubada(_idDerrubada, "", "", "","","");

                if (retorno == false)
                {
                    // Finalization needs an explicit Sim. Answering Não leaves the page unchanged.
                    var confirmarFinalizacao = await DisplayAlert("Finalizar Conferência", "Tem certeza que deseja finalizar a conferência dessa derrubada?", "Sim", "Não");
                    if (confirmarFinalizacao)
                    {
                        // The finishing user is taken from App.Logado.CodUsuario.
                        var retorno2 = await FenreNix.Ws.DerrubadaWs.FinalizarSeparacaoDerrubadaApp(_idDerrubada, App.Logado.CodUsuario);

                        if (retorno2)
                        {
                            // On success, the pending-derrubada list is fetched and pushed as the
                            // next page.
                            Util.ExibeMensagem("Derrubada", "Separação da Derrubada: " + _idDerrubada.ToString() + " finalizada!");

                            var listaDerrubadaPendente = await Ws.DerrubadaWs.ListaDerrubadaPendenteAsync();

                            await Navigation.PushAsync(new ListaDerrubadaPendentePage(listaDerrubadaPendente));
                        }
                        else
                        {
                            Util.ExibeMensagem("Derrubada", "Não foi possivel finalizar a separação dessa derrubada!");
                        }

                    }
                }
                else {
                   
                    // The message is shown, and then the summary page is pushed so the pending
                    // addresses can be handled.
                    Util.ExibeMensagem("Derrubada", "Não foi possivel finalizar a separação, pois ainda existem endereçamentos com itens pendentes de separação.");                                       

                    var lsDerrubada = await Ws.DerrubadaWs.ListaDerrubadaResumoAsync(_idDerrubada);

                    await Navigation.PushAsync(new DerrubadaResumoPage(_idDerrubada, _idCliente, nomeCliente, lsDerrubada));

                }
                                
            };

            var stackPage = new StackLayout
            {
                Children =
                {
                    borderSearch,
                    borderList,
                    button
                }
            };

            var frameRoot = new Frame
            {
                Padding = 3
            };

            frameRoot.Content = stackPage;

            Content = frameRoot;


        }

        /// <summary>
        /// Rebuilds the rows from the list. Each row's checkbox starts from the status stored on
        /// the server for that item, and each status is fetched with its own awaited call in list
        /// order. When the server requires scanning, every checkbox starts disabled and grey and
        /// can only be enabled by VerificarProdutoLista. An empty list leaves the area empty.
        /// </summary>
        async Task CarregarProdutosDerrubada(List<DerrubadaProduto> lista, string nomeCliente)
        {
            _scrollDerrubadaProduto.Children.Clear();

            // The server answer is converted with Convert.ToBoolean before it is used to lock the
            // checkboxes.
            bool exigirBiparEan = Convert.ToBoolean(await Ws.DerrubadaWs.ExigirBiparEanDerrubadaSeparacao());

            // The blue used here is the same one VerificarProdutoLista sets when it enables a box,
            // so an enabled box always looks the same.
            Color corCheck = exigirBiparEan ? Color.FromRgb(177, 177, 205) : Color.FromRgb(33, 150, 243);

            if (lista.Count > 0)
            {
                _scrollDerrubadaProduto.Children.Clear();

                for (var i = 0; i < lista.Count; i++)
                {
                    // Hidden label that carries the pre-saida item id. The CheckedChanged handler
                    // parses it back to update that item.
                    var lblPreSaidaItem = new Label
                    {
                        Text = lista[i].IdItemPreSaida.ToString(),
                        IsVisible = false
                    };

                    // VerificarProdutoLista splits this text on spaces and takes the first token
                    // as the product code, so a label "A10 - Parafuso" yields "A10".
                    var lblProduto = new Label
                    {
                        FontSize = 16,
                        TextColor = Color.Black,
                        FontAttributes = FontAttributes.Bold,
                        Text = lista[i].CodProduto + " - " + lista[i].DescricaoProduto,
                        HorizontalOptions = LayoutOptions.Center
                    };

                    var lblCaixaQtd = new Label
                    {
                        FontSize = 16,
                        TextColor = Color.Black,
                        FontAttributes = FontAttributes.None,
                        Text = "CAIXA: " + lista[i].CaixaDerrubada.ToString() + " - QTD: " + lista[i].QtdProduto.ToString(),
                        HorizontalOptions = LayoutOptions.Center
                    };

                    // VerificarProdutoLista splits this text on ':' and uses piece 2. For example
                    // "NFE: 123    LOTE: L01" splits into "NFE", " 123    LOTE" and " L01", and
                    // the trimmed lot is "L01".
                    var lblNfeLote = new Label
                    {
                        FontSize = 16,
                        TextColor = Color.Black,
                        FontAttributes = FontAttributes.None,
                        Text = "NFE: " + lista[i].NotaFiscalSaida + "    LOTE: " + lista[i].LoteProduto,
                        HorizontalOptions = LayoutOptions.Center
                    };

                    // Split on ':' this gives the dd/MM/yyyy part at index 1, which is compared
                    // with the masked or reformatted validity.
                    var lblValidade = new Label
                    {
                        FontSize = 16,
                        TextColor = Color.Black,
                        FontAttributes = FontAttributes.None,
                        Text = "VALIDADE: " + lista[i].ValidadeProduto.ToString("dd/MM/yyyy"),
                        HorizontalOptions = LayoutOptions.Center
                    };

                    // Child index 5 in the row stack. IsChecked is set in the initializer, before
                    // the CheckedChanged handler is attached, so loading a stored status sends no
                    // update back to the server.
                    var checkProduto = new CheckBox
                    {
                        IsChecked = await Ws.DerrubadaWs.SelecionaStatusDerrubadaPreSaidaItem(lista[i].IdItemPreSaida),
                        Color = corCheck,
                        Scale = 1.4,
                        HorizontalOptions = LayoutOptions.Center,
                        IsEnabled = !exigirBiparEan
                    };

                    // Hidden label holding the product id used to fetch the image.
                    var lblIdProduto = new Label
                    {
                        Text = lista[i].IdProduto.ToString(),
                        IsVisible = false
                    };

                    var btnVerImagem = new Button
                    {
                        Text = "Ver Imagem"
                    };

                    var imagemProduto = new Image
                    {
                        Source = "",
                        WidthRequest = 200,
                        IsVisible = false
                    };

                    var frameProduto = new Frame
                    {
                        BorderColor = Color.Black,
                        CornerRadius = 18,
                        BackgroundColor = Color.White,
                        Content = new StackLayout
                        {
                            Children =
                            {
                                lblPreSaidaItem,
                                lblProduto,
                                lblCaixaQtd,
                                lblNfeLote,
                                lblValidade,
                                checkProduto,
                                lblIdProduto,
                                btnVerImagem,
                                imagemProduto
                            }
                        }
                    };

                    // Every change, whether checking or unchecking, starts the separation on the
                    // server and stores the item status as 1 or 0. After that, all rows are
                    // scanned for an unchecked box.
                    checkProduto.CheckedChanged += async (sender, e) =>
                    {
                        int statusItem = e.Value ? 1 : 0;

                        await Ws.DerrubadaWs.IniciarSeparacaoDerrubadaApp(_idDerrubada);

                        // The middle argument is always 0 here. Only the item id and the 1/0
                        // status vary.
                        await Ws.DerrubadaWs.AtualizarStatusDerrubadaPreSaidaItem(int.Parse(lblPreSaidaItem.Text), 0, statusItem);

                        // The loop returns at the first unchecked box, so the remaining steps run
                        // only when every row is checked.
                        for (var j = 0; j < _scrollDerrubadaProduto.Children.Count; j++)
                        {
                            // Relies on each child being a Frame whose content is the row
                            // StackLayout, with the checkbox at index 5.
                            StackLayout itens = ((_scrollDerrubadaProduto.Children[j] as Frame).Content) as StackLayout;

                            if (!(itens.Children[5] as CheckBox).IsChecked)
                                return;
                        }

                        var retorno = await Ws.DerrubadaWs.SelecionaStatusEnderecamentoDerrubada(_idDerrubada, "", "", "", "", "");

                        // A true answer means addresses are still pending, so the summary is
                        // opened instead of finalizing.
                        if (retorno)
                        {
                            var lsDerrubada = await Ws.DerrubadaWs.ListaDerrubadaResumoAsync(_idDerrubada);

                            await Navigation.PushAsync(new DerrubadaResumoPage(_idDerrubada, _idCliente, nomeCliente, lsDerrubada));
                        }
                        else
                        {
                            var confirmarFinalizacao = await DisplayAlert("Finalizar Conferência", "Deseja finalizar a conferência dessa derrubada?", "Sim", "Não");

                            if (!confirmarFinalizacao)
                                return;

                            var finalizou = await Ws.DerrubadaWs.FinalizarSeparacaoDerrubadaApp(_idDerrubada, App.Logado.CodUsuario);

                            if (finalizou)
                            {
                                Util.ExibeMensagem("Derrubada", "Separação da Derrubada: " + _idDerrubada.ToString() + " finalizada!");

                                var listaDerrubadaPendente = await Ws.DerrubadaWs.ListaDerrubadaPendenteAsync();

                                await Navigation.PushAsync(new ListaDerrubadaPendentePage(listaDerrubadaPendente));
                            }
                            else
                            {
                                Util.ExibeMensagem("Derrubada", "Não foi possivel finalizar a separação dessa derrubada!");
                            }
                        }
                    };

                    // Each click fetches the image again, even when the click only hides it. A
                    // stream with length greater than zero counts as an existing image.
                    btnVerImagem.Clicked += async (sender, e) =>
                    {
                        bool achouImagemS3 = false;

                        var imagemStream = await Ws.ProdutoWs.ImagemProduto(int.Parse(lblIdProduto.Text));

                        // The source factory returns the same stream instance that was just
                        // fetched.
                        imagemProduto.Source = ImageSource.FromStream(() => imagemStream);

                        if (imagemStream.Length > 0)
                        {
                            achouImagemS3 = true;
                        }

                        // The button text acts as the state. "Ver Imagem" with an image shows it,
                        // and "Esconder Imagem" hides it. "Ver Imagem" with an empty stream falls
                        // to the message that the product has no image.
                        if (btnVerImagem.Text == "Ver Imagem" && achouImagemS3)
                        {
                            imagemProduto.IsVisible = true;
                            btnVerImagem.Text = "Esconder Imagem";
                        }
                        else if (btnVerImagem.Text == "Esconder Imagem")
                        {
                            imagemProduto.IsVisible = false;
                            btnVerImagem.Text = "Ver Imagem";
                        }
                        else
                        {
                            Util.ExibeMensagem("Produto", "Produto não possui cadastro de imagem, por favor cadastrar a imagem do Produto pelo sistema WMS.");
                            imagemProduto.IsVisible = false;
                        }
                    };

                    _scrollDerrubadaProduto.Children.Add(frameProduto);
                }
            }
        }

        /// <summary>
        /// Runs when the EAN entry loses focus. It resets the shared scan state, resolves the
        /// product on the server, decides whether lot and validity are controlled, and either asks
        /// for missing values or goes straight to VerificarProdutoLista. Being async void, its
        /// results reach the page only through the fields and controls it changes.
        /// </summary>
        async void IdentificarProduto(object sender, FocusEventArgs e)
        {
            string codBarra = _txtEan.Text;

            if (string.IsNullOrWhiteSpace(_txtEan.Text))
                return;
                       
            // Clearing these first means a failed or unknown scan leaves no lot, validity or code
            // from the previous product.
            _codProduto = "";
            _lote = "";
            _validade = "";
            _controladoPorLote = false;
            _controladoPorValidade = false;
            string[] campos = codBarra.Split(';');
            int codProduto = 0;


            // A code with exactly seven ';' fields and an integer in the last one is read as a
            // composite label. For "x;L01;v;a;b;c;123", the lot is "L01", the validity is "v" and
            // the product code is 123. Any other text is looked up whole as a barcode.
            if (campos.Length == 7 && int.TryParse(campos[6], out codProduto))
            {
                _lote = campos[1];
                _validade = campos[2];

            }

            PreEntradaProdutoGalrivan produto = new PreEntradaProdutoGalrivan();

            try
            {
                // A composite label is resolved by product code with an empty barcode. Otherwise
                // the raw text is resolved with code 0.
                if (codProduto > 0)
                {
                    produto = await Ws.ProdutoWs.DetalhePorCodigoBarrasAsync("", _idCliente, codProduto);
                }
                else
                {
                    produto = await Ws.ProdutoWs.DetalhePorCodigoBarrasAsync(codBarra, _idCliente, 0);
                }
            }
            catch (Exception ex)
            {
                // A lookup error is shown and identification stops. The EAN text is left in place.
                Util.ExibeMensagem("Divergência no cadastro de produto", ex.Message);
                return;
            }

            // An IdProduto of 0 counts as not found for this client, so the entry is cleared and
            // refocused for the next attempt.
            if (produto.IdProduto == 0)
            {
                Util.ExibeMensagem("Produto não encontrado", "Ean não localizado para esse cliente!");

                _txtEan.Text = "";
                _txtEan.Focus();
                return;
            }

            var tipoOperacaoTransportadora = "";
            // The transport operation type is requested for this derrubada, with 0 as the first
            // argument.
            tipoOperacaoTransportadora = await Ws.TransportadoraWs.RetornaTipoOperacaoTransportadora(0, _idDerrubada);

            // Lot and validity are enforced only when the operation is not B2C and the client id
            // is 26. In every other case both flags stay false.
            if (tipoOperacaoTransportadora == "B2C" || _idCliente != 26)
            {
                _controladoPorLote = false;
                _controladoPorValidade = false;
            }
            else
            {
                _controladoPorLote = produto.ProdutoControladoPorLote;
                _controladoPorValidade = produto.ProdutoControladoPorValidade;
            }

            _codProduto = produto.CodProduto;

            string msg = "";

            // A lot that is already known from the barcode skips the lot entry even when the
            // product is lot-controlled.
            if (string.IsNullOrWhiteSpace(_lote) && _controladoPorLote)
            {
                _txtLote.IsVisible = true;
                msg += "Produto controlado por lote, informe o lote.\n";
                _txtLote.Focus();
            }

            // When both values are missing, this Focus runs last, so the validity entry ends up
            // with focus.
            if (string.IsNullOrWhiteSpace(_validade) && _controladoPorValidade)
            {
                _txtValidade.IsVisible = true;

                msg += "Produto controlado por validade, informe a validade.";
                _txtValidade.Focus();
            }

            // Validity read from the barcode is expected as yyyy.MM.dd and is rewritten as
            // dd/MM/yyyy to match the row labels, also when only the lot still has to be typed. If
            // parsing fails, dt keeps its default value and that value is what gets compared.
            if (_controladoPorValidade && !string.IsNullOrWhiteSpace(_validade))
            {
                DateTime dt = new DateTime();
                DateTime.TryParseExact(_validade, "yyyy.MM.dd", CultureInfo.InvariantCulture,
                               DateTimeStyles.None, out dt);
                _validade = dt.ToString("dd/MM/yyyy");
            }

            // If anything still has to be typed, the check waits for the Completed handlers of the
            // lot and validity entries. Otherwise the list is checked immediately.
            if (!string.IsNullOrWhiteSpace(msg))
            {
                Util.ExibeMensagem("Controle Produto", msg);                              

                return;
            }
            else
            {
                VerificarProdutoLista();

            }



        }

        /// <summary>
        /// Matches the identified product against every row, using the code, then the lot and
        /// validity when those are controlled. It enables and colours blue the checkbox of each row
        /// that matches on every controlled value, reports a missing code or a lot or validity that
        /// matched no row, and finally clears and hides all inputs.
        /// </summary>
        async void VerificarProdutoLista()
        {
            bool ExisteEndereco = false;

            // These start true for any value that is not controlled. They become true for a
            // controlled value when at least one row with the same code matches it, and they drive
            // the final messages.
            bool OkControladoPorLote = !_controladoPorLote;
            bool OkControladoPorValidade = !_controladoPorValidade;

            // Typed values replace the barcode values only while their entry is visible, that is,
            // when they were requested.
            if (_txtLote.IsVisible)
            {
                _lote = _txtLote.Text;
            }

            if (_txtValidade.IsVisible)
            {
                _validade = _txtValidade.Text;
            }

            //formata a data
            Util.ConverteDate("");

            string msg = "";

            for (var i = 0; i < _scrollDerrubadaProduto.Children.Count; i++)
            {
                // Per-row flags. A row is enabled only if that same row matches the lot and the
                // validity, so a product on two rows with lots L01 and L02 and a typed L02 enables
                // only the second row.
                bool OkControladoPorLoteChecked = !_controladoPorLote;
                bool OkControladoPorValidadeChecked = !_controladoPorValidade;

                StackLayout linha = ((_scrollDerrubadaProduto.Children[i] as Frame).Content) as StackLayout;

                var produto = (Label)linha.Children[1];
                var lote = (Label)linha.Children[3];
                var validade = (Label)linha.Children[4];

                var produtoQtd = produto.Text.Split(' ');
                var loteArr = lote.Text.Split(':');
                var validadeArr = validade.Text.Split(':');

                var codProdLista = produtoQtd[0];
                var loteLista = loteArr[2];
                var validadeLista = validadeArr[1];

                // This method only ever enables checkboxes and never disables one.
                var checkImage = (CheckBox)linha.Children[5];

                try
                {
                    if (codProdLista.Trim() == _codProduto.Trim())
                    {
                        ExisteEndereco = true;

                        bool Ok = true;

                        if (_controladoPorLote)
                        {
                            if (loteLista.Trim() == _lote.Trim())
                            {
                                OkControladoPorLote = true;
                                OkControladoPorLoteChecked = true;
                            }
                        }

                        if (_controladoPorValidade)
                        {
                            if (validadeLista.Trim() == _validade.Trim())
                            {
                                OkControladoPorValidade = true;
                                OkControladoPorValidadeChecked = true;
                            }
                        }

                        if (Ok && OkControladoPorLoteChecked && OkControladoPorValidadeChecked)
                        {
                            checkImage.IsEnabled = true;
                            checkImage.Color = Color.FromRgb(33, 150, 243);
                        }
                    }

                }
                catch (Exception ex)
                {
                    // An error while reading one row is shown and the loop moves on to the next
                    // row.
                    Util.ExibirExcecao(ex);
                }

            }

            // No row with the code gives only the address message. Otherwise lot and validity
            // messages are added for each controlled value that matched no row.
            if (!ExisteEndereco)
            {
                msg = "Ean não encontrado nesse endereço!";
            }
            else
            {
                if (!OkControladoPorLote)
                {
                    msg += "Verfique o lote do produto.\n";
                }
                if (!OkControladoPorValidade)
                {
                    msg += "Verfique a validade do produto.";
                }
            }

            if (!string.IsNullOrWhiteSpace(msg))
            {
                Util.ExibeMensagem("Produto não encontrado", msg);                
            }

            // Inputs are cleared and hidden after every check, matched or not. The empty EAN makes
            // a later focus loss return early from IdentificarProduto.
            _txtEan.Text = "";
            _txtLote.Text = "";
            _txtValidade.Text = "";

            _txtLote.IsVisible = false;
            _txtValidade.IsVisible = false;
        }
       
        /// <summary>
        /// Putting focus on the EAN entry each time the page appears, including after the scanner
        /// page is popped, lets the next code be entered without a tap.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            _txtEan.Focus();
        }

        /// <summary>
        /// Subscribes this page to "BiparProduto" messages that carry a string from a
        /// ZXingScannerPage. The handler repeats the pop, focus, set text, delay and unfocus
        /// sequence used by OnScanResult, so the scanned text goes through IdentificarProduto.
        /// </summary>
        protected void ConfigurarMessagingCenter()
        {
            MessagingCenter.Subscribe<ZXing.Net.Mobile.Forms.ZXingScannerPage, string>(this, "BiparProduto", (sender, resultadoScan) =>
            {
                // The try only covers queuing the work on the main thread. The awaited steps
                // inside the lambda run later, outside it.
                try
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PopAsync();

                        _txtEan.Focus();

                        _txtEan.Text = resultadoScan;


                        await Task.Delay(700);

                        _txtEan.Unfocus();

                    });
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", "Erro durante escaneamento: " + ex.Message);
                }
            });
        }


    }
}
