/*
 * Runs the pallet identification step of a blind conference for one pré-saída. The operator types
 * or scans a 12-digit pallet code, and the page checks it against the pallets loaded from the
 * service before opening it in ListaPreSaidaProdutoConferenciaCegaPage. Each time the page
 * appears, ListarPallets reloads _palletsSeparados and the ListView and decides whether Finalizar
 * is enabled. Entry completion, the OK button and the Recontar swipe action all go through
 * VerificarPalletInformado, which passes a valid code to SelecionaPreSaidaAsync for the
 * server-side permission check. Finalizar checks for divergence, finalizes with a volume count,
 * may run PreSaidaMediator, and then offers label printing and inclusion in an expedição.
 */
using FenreNix.Classes.Galrivan;
using FenreNix.Paginas.Expedicao;
using FenreNix.Ws;
using AppWms;
using AppWms.Classes.Galrivan;
using AppWms.Paginas.Etiqueta;
using AppWms.Paginas.PreSaida.ConferenciaCega;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace FenreNix.Paginas.PreSaida.Separacao
{
    public class PreSaidaIdentificacaoPalletConfCegaGalrivanPage : ContentPage
    {
        /// <summary>
        /// Shared input for pallet codes, filled by typing or by the scanner. It is cleared and
        /// refocused after most validation failures and on every OnAppearing.
        /// </summary>
        Entry _txtCodBarrasIdPallet;
        private int _idCliente;
        private PreSaidaGalrivan _preSaida;
        private ListView _listPallets;
        private Button _btnFinalizar;
        /// <summary>
        /// Latest pallet list from ListarPallets. VerificarPalletInformado rejects any code not
        /// found here, so a code can only be accepted once a list has loaded. It starts empty, so a
        /// check made before the first load finds nothing.
        /// </summary>
        private List<PalletPreSaida> _palletsSeparados = new List<PalletPreSaida>();
        /// <summary>
        /// Row template built by CriarTemplate and read once when _listPallets is constructed.
        /// </summary>
        private DataTemplate _template;
        private string PalletSelecionado = "";
        




        /// <summary>
        /// SaidaCodigo from preSaida must match the first six digits of every accepted pallet code
        /// and is sent to every service call. idCliente is only passed on to the product conference
        /// page and the mediator.
        /// </summary>
        public PreSaidaIdentificacaoPalletConfCegaGalrivanPage(PreSaidaGalrivan preSaida, int idCliente)
        {
            this.Title = "Ident. Pallet";

            // Must run before _listPallets is created below, because the ListView takes _template
            // as its ItemTemplate at construction. If it ran later, the list would be built with a
            // null template.
            CriarTemplate();            

            _idCliente = idCliente;
            _preSaida = preSaida;

            //Botao Menu
            ToolbarItem btnMenu = new ToolbarItem();
            btnMenu.Text = "Menu";
            btnMenu.Order = ToolbarItemOrder.Primary;
            // OnBackButtonPressed swallows the hardware back button, so this toolbar item is the
            // way out of the page. It delegates to Util.VoltarPaginasNavegacao with 2.
            btnMenu.Clicked += async (sender, e) => await Util.VoltarPaginasNavegacao(2);
            ToolbarItems.Add(btnMenu);

            _txtCodBarrasIdPallet = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código Ident. do Pallet",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center
            };
            // Fires when the keyboard's completion key is pressed and applies the same checks as
            // the OK button. Setting Text from code, as the scanner does, does not raise this
            // event, so a scanned code still needs OK or completion.
            _txtCodBarrasIdPallet.Completed += new EventHandler(async (object sender, EventArgs e) =>
            {
                // Empty or whitespace-only input shows a message, clears the entry, refocuses it
                // and stops before any further check.
                if (string.IsNullOrWhiteSpace(_txtCodBarrasIdPallet.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras da etiqueta de pallet");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }
                else if (!Util.IsNumericInteiroPositivo(_txtCodBarrasIdPallet.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras da etiqueta de pallet");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }
                else
                {
                    // Trim drops surrounding whitespace and Replace removes any line feed left
                    // inside. For example "004512000003\n" becomes "004512000003", which then
                    // passes the exact 12-character length check in VerificarPalletInformado.
                    VerificarPalletInformado(_txtCodBarrasIdPallet.Text.Trim().Replace("\n", ""));
                }
            });

            Button btnLeitor = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End
            };
            // Opens a ZXing scanner page limited to EAN-13, Code 128, QR and Code 39, with a torch
            // toggle button. Any exception while building or pushing the page is shown in an alert
            // instead of escaping the async handler.
            btnLeitor.Clicked += async (object sender, EventArgs e) =>
            {
                try
                {
                    StackLayout layoutScan = new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                    };

                    Button btnLigarLanterna = new Button()
                    {
                        Text = "Ligar Lanterna"
                    };

                    var options = new ZXing.Mobile.MobileBarcodeScanningOptions();
                    options.PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.EAN_13, ZXing.BarcodeFormat.CODE_128, ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.CODE_39 };
                    layoutScan.Children.Add(btnLigarLanterna);

                    // layoutScan is handed to the scanner page as its overlay, so the torch button
                    // is drawn over the camera view.
                    var scanPage = new ZXingScannerPage(options, layoutScan);

                    btnLigarLanterna.Clicked += (object s, EventArgs e2) =>
                    {
                        scanPage.ToggleTorch();
                    };

                    // Scanning is switched off first so no further results arrive while the page
                    // is being popped. The pop and the text update are marshalled to the main
                    // thread because this callback is raised by the scanner.
                    scanPage.OnScanResult += (result) =>
                    {
                        scanPage.IsScanning = false;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();
                            // Only fills the entry. Validation waits until the operator presses OK
                            // or the completion key.
                            _txtCodBarrasIdPallet.Text = (result.Text);
                        });
                    };

                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            Button btnOK = new Button
            {
                Text = "OK",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Same validation as the Completed handler above, for operators who tap OK instead of
            // using the keyboard's completion key.
            btnOK.Clicked += new EventHandler((object sender, EventArgs e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtCodBarrasIdPallet.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras da etiqueta de pallet");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }
                else if (!Util.IsNumericInteiroPositivo(_txtCodBarrasIdPallet.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras da etiqueta de pallet");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }
                else
                {
                    VerificarPalletInformado(_txtCodBarrasIdPallet.Text.Trim().Replace("\n", ""));
                }
            });

            // Starts hidden and becomes visible only when ListarPallets finds pallet finalization
            // enabled on the server.
            _listPallets = new ListView
            {
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                Header = new Label
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Text = "Pallets"
                },
                ItemTemplate = _template,
                IsVisible = false
            };

            // Starts disabled so Finalizar cannot be used before ListarPallets has loaded and
            // evaluated the pallets.
            _btnFinalizar = new Button
            {
                Text = "Finalizar",
                IsEnabled = false,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            _btnFinalizar.Clicked += new EventHandler(async (object sender, EventArgs e) =>
            {                
                try
                {
                // The server-side divergence check runs before the confirmation dialog. A
                // pré-saída with divergence therefore stops here with a message, and the operator
                // is never asked to confirm.
                var emDivergencia = await Ws.PreSaidaConferenciaCegaWs.VerificaDivergenciaConferenciaCegaAsync(_preSaida.SaidaCodigo);

                if (emDivergencia)
                {
                    Util.ExibeMensagem("Finalização", "Não é possível finalizar a conferência, pois houve divergência. Informe o Analista.");
                    return;
                }

                if (await DisplayAlert("Finalizar", "Tem certeza que deseja finalizar a conferência cega?", "Sim", "Não"))
                {
                    uint qtdVolumes = 0;
                    var result = await Util.InputBox(Navigation, "Qtde. Volume", "Informe a quantidade de volumes para expedição:", "");
                    // A dismissed input box (null) or non-numeric text aborts the finalization.
                    // For example "3" becomes 3. uint.Parse throws OverflowException for values
                    // above uint.MaxValue, which is reported by the outer catch.
                    if (result != null && Util.IsNumericInteiroPositivo(result)) qtdVolumes = uint.Parse(result);
                    else
                    {
                        Util.ExibeMensagem("Consistência", "Informe um número inteiro na quantidade de volumes e tente novamente.");
                        return;
                    }
                    // Rejects zero, for example an input of "0" that passed the numeric check.
                    if (qtdVolumes <= 0)
                    {
                        Util.ExibeMensagem("Consistência", "Informe um número inteiro na quantidade de volumes maior que zero e tente novamente.");
                        return;
                    }

                    // An empty return means success. Any other text is the service's reason for
                    // refusing and is shown unchanged.
                    string retFinalizacao = await PreSaidaConferenciaCegaWs.FinalizarConferenciaCegaAsync(_preSaida.SaidaCodigo, qtdVolumes);

                    if (retFinalizacao != "")
                    {
                        Util.ExibeMensagem("Conferência", retFinalizacao);
                        return;
                    }

                    await Util.ExibeMensagemAsync("Finalização", "Conferência Cega finalizada com sucesso");

                    // When the logged-in presentation database name upper-cases to this constant,
                    // the flow ends after the success message. The mediator and label printing are
                    // skipped.
                    if (App.Logado.NomeBancoDadosApres.ToUpper() == "BD_DDSWMS_EVDERIA") return;

                    // The mediator is configured with the Conferencia operation, the saída code
                    // and the client. ProcessarEfetivacaoSaidaReal is then awaited before the
                    // printing question.
                    var finalizarSaidaReal = new FenreNix.Implementacoes.Mediators.PreSaidaMediator();
                    finalizarSaidaReal.Configurar(FenreNix.Implementacoes.Mediators.OperacaoPreSaida.Conferencia, _preSaida.SaidaCodigo, _idCliente);
                    await finalizarSaidaReal.ProcessarEfetivacaoSaidaReal();

                    //Imprimir Etiquetas
                    var resultado = await DisplayAlert("Imprimir", "Deseja imprimir agora as etiquetas de expedição?", "Sim", "Não");

                    // Declining printing returns straight to the main menu, so the expedição
                    // question below is never asked.
                    if (resultado == false)
                    {
                        await Util.RetornarParaMenuPrincipal();
                        return;
                    }

                    var paginaImprimirEtiqueta = new ImprimirEtiquetaVolumePage(_preSaida.SaidaCodigo);
                    // The expedição question is attached to Disappearing of the modal print page,
                    // so it appears after the operator leaves that page. It has its own try/catch
                    // because it runs after the outer handler has already returned.
                    paginaImprimirEtiqueta.Disappearing += async (sender2, e2) =>
                    {
                        try
                        {
                        if (await DisplayAlert("Expedição", "Deseja incluir esse pedido em uma expedição?", "Sim", "Não"))
                        {
                            var expedicoes = await ExpedicaoWs.ListaPendente();

                            // The pending expedições are passed to the list page together with the
                            // pré-saída and a false flag.
                            await Navigation.PushAsync(new ListaExpedicaoViaSeparacaoConferenciaPage(expedicoes, preSaida, false));
                        }
                        }
                        catch (Exception ex2)
                        {
                            Util.ExibeMensagem("Erro", "Falha ao listar expedições: " + ex2.Message);
                        }
                    };
                    await Navigation.PushModalAsync(paginaImprimirEtiqueta);
                }
                }
                catch (Exception ex)
                {
                    // Reports failures from the divergence check, finalization, volume parsing,
                    // the mediator or navigation, each with this single prefix.
                    Util.ExibeMensagem("Erro", "Falha ao finalizar conferência: " + ex.Message);
                }
            });

            StackLayout areaLeitura = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    _txtCodBarrasIdPallet,
                    btnLeitor
                }
            };
            StackLayout actionsButtons = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    btnOK,
                    _btnFinalizar
                }
            };
            StackLayout stackLayout = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { areaLeitura, actionsButtons, _listPallets }
            };

            this.Content = stackLayout;
        }

        /// <summary>
        /// Builds the row template: each pallet is a framed two-by-two grid inside a SwipeView,
        /// with a double-tap to print its label and a Recontar swipe action for divergent pallets.
        /// </summary>
        private void CriarTemplate()
        {
            _template = new DataTemplate(() =>
            {
                var lblIdentificadorPallet = new Label()
                {
                    TextColor = Color.Black,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };
                // Shows the pallet code as "Pallet: {0}" from IdentificadorPallet.
                lblIdentificadorPallet.SetBinding(Label.TextProperty, "IdentificadorPallet", stringFormat: "Pallet: {0}");

                var lblQtdSeparada = new Label()
                {
                    TextColor = Color.Black,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };
                // The quantity labels are bound only for admins. For other users they stay empty
                // and sit in a zero-width column.
                if (App.Logado.Admin) lblQtdSeparada.SetBinding(Label.TextProperty, "QtdSeparada", stringFormat: "Qtd. Separada: {0}");

                var lblQtdConferida = new Label()
                {
                    TextColor = Color.Black,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };
                if (App.Logado.Admin) lblQtdConferida.SetBinding(Label.TextProperty, "QtdConferida", stringFormat: "Qtd. Conferida: {0}");

                var lblSituacaoConferencia = new Label()
                {
                    TextColor = Color.Black,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };
                lblSituacaoConferencia.SetBinding(Label.TextProperty, "SituacaoConferencia");

                // The second column is 1* for admins and 0* otherwise, so non-admin rows give the
                // full width to code and situation. Children are placed as (view, column, row):
                // code (0,0), situation (0,1), separated quantity (1,0), conferred quantity (1,1).
                var gridPallet = new Grid()
                {
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength (1, GridUnitType.Star) },
                        new RowDefinition { Height = new GridLength (1, GridUnitType.Star) }
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength (App.Logado.Admin ? 1 : 0, GridUnitType.Star) }
                    },
                    Children =
                    {
                        {lblIdentificadorPallet, 0, 0},
                        {lblSituacaoConferencia, 0, 1},
                        {lblQtdSeparada, 1, 0},
                        {lblQtdConferida, 1, 1}
                    },
                    RowSpacing = 0,
                    ColumnSpacing = 0
                };

                var frameConteudo = new Frame
                {
                    BorderColor = Color.Black,
                    Padding = new Thickness(5),
                    Margin = new Thickness(5),
                    BackgroundColor = Color.Transparent,
                    Content = gridPallet,
                };
                // Once bound, the frame background comes from the item's CorFundoItem instead of
                // the Transparent value set above.
                frameConteudo.SetBinding(Frame.BackgroundColorProperty, "CorFundoItem");

                // A double tap prints the pallet label. The parameter is the frame itself, and
                // ImprimirEtiquetaPallet reads the pallet from the frame's inherited
                // BindingContext.
                var actionDoublePress = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 2,
                    CommandParameter = frameConteudo,
                    Command = new Command(ImprimirEtiquetaPallet)
                };

                var localizacaoSwipeView = new SwipeView { Content = frameConteudo };
                localizacaoSwipeView.GestureRecognizers.Add(actionDoublePress);
                // Binding the swipe view to the row item lets the frame inherit it. The double-tap
                // handler and the BindingContextChanged handler below both see the PalletPreSaida
                // through it.
                localizacaoSwipeView.SetBinding(BindableObject.BindingContextProperty, new Binding("."));

                var actionRelendo = new SwipeItem
                {
                    Text = "Recontar",
                    BackgroundColor = Color.Gold
                };
                // Recontar receives the whole row item as its command parameter.
                actionRelendo.SetBinding(MenuItem.CommandParameterProperty, ".");
                actionRelendo.Command = new Command(async (p) =>
                {
                    var pallet = (PalletPreSaida)p;
                    if (await DisplayAlert("Atenção!", "Tem certeza que deseja iniciar a recontagem?", "Sim", "Não"))
                    {
                        // Recontagem first deletes the divergent product counts on the server.
                        // Only when Sucesso is true is the pallet reopened through
                        // VerificarPalletInformado with recontagem true, which reruns every local
                        // check.
                        var retRecont = await PalletPreSaidaWs.ExcluirContagemProdutoDivergente(pallet.IdentificadorPallet);
                        if (retRecont.Sucesso)
                        {
                            VerificarPalletInformado(pallet.IdentificadorPallet, true);
                        }
                        else
                        {
                            Util.ExibeMensagem("Erro!", "Não foi possível iniciar a recontagem do pallet! " + retRecont.Mensagem);
                        }
                    }
                });

                localizacaoSwipeView.RightItems.Add(actionRelendo);

                localizacaoSwipeView.BindingContextChanged += (s, e) =>
                {
                    // Removes the swipe actions whenever the bound situation is not exactly "COM
                    // DIVERGÊNCIA", so Recontar is offered only for divergent pallets. The action
                    // is added once when the cell is built, so a cell that has been cleared does
                    // not get it back.
                    if (((PalletPreSaida)localizacaoSwipeView.BindingContext).SituacaoConferencia != "COM DIVERGÊNCIA")
                    { 
                        localizacaoSwipeView.RightItems.Clear();                            
                    }
                };

                return new ViewCell { View = localizacaoSwipeView };
            });
        }

        /// <summary>
        /// Loads the pallets of this saída and the pallet-finalization flag, then updates
        /// Finalizar, the list's visibility, its items and _palletsSeparados.
        /// </summary>
        private void ListarPallets()
        {
            try
            {
                List<PalletPreSaida> lista = null;
                bool finalizacaoPallet = false;

                // Both service calls run on a thread-pool task, and Wait blocks the calling thread
                // until both finish. This guarantees lista and finalizacaoPallet are set before
                // they are read below. A service error surfaces from Wait as an AggregateException
                // and is handled by the catch.
                Task.Run(async () =>
                {
                    lista = await PreSaidaConferenciaCegaWs.ListarPalletsComSeparacaoParaConferenciaAsync(_preSaida.SaidaCodigo);
                    finalizacaoPallet = await PalletPreSaidaWs.FinalizacaoPalletHabilitada(_preSaida.SaidaCodigo);
                }).Wait();

                // When the server does not enable pallet finalization, Finalizar stays enabled
                // whatever the pallet situations are.
                _btnFinalizar.IsEnabled = true;

                if (finalizacaoPallet)
                {
                    // With finalization enabled, every pallet must be "CONFERIDO". For example,
                    // three pallets with one "COM DIVERGÊNCIA" make Any return true and disable
                    // the button. An empty list makes Any return false and enables it.
                    _btnFinalizar.IsEnabled = !lista.Any(pallet => pallet.SituacaoConferencia != "CONFERIDO");
                    _listPallets.IsVisible = true;
                }

                _palletsSeparados = lista;
                _listPallets.ItemsSource = lista;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao listar pallets! " + ex.Message);
            }
        }

        private void ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var pallet = (PalletPreSaida)e.Item;
        }

        /// <summary>
        /// Local validation chain. Each failing step shows a message and stops. Length and numeric
        /// checks come first so that Substring and int.Parse below always get six digits.
        /// </summary>
        private void VerificarPalletInformado(string identificadorPallet, bool recontagem = false)
        {
            if (identificadorPallet.Length != 12)
            {
                Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                _txtCodBarrasIdPallet.Text = "";
                _txtCodBarrasIdPallet.Focus();
                return;
            }

            if (!Util.IsNumericInteiroPositivo(identificadorPallet))
            {
                Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                _txtCodBarrasIdPallet.Text = "";
                _txtCodBarrasIdPallet.Focus();
                return;
            }

            // The first six digits must equal SaidaCodigo. For example "004512000003" gives
            // "004512", which parses to 4512 and is accepted only for pré-saída 4512.
            if (int.Parse(identificadorPallet.Substring(0, 6)) != _preSaida.SaidaCodigo)
            {
                Util.ExibeMensagem("Consistência", "Este identificador não pertence a Pré-Saída escolhida");
                _txtCodBarrasIdPallet.Text = "";
                _txtCodBarrasIdPallet.Focus();
                return;
            }

            var existe = _palletsSeparados.Exists(pallet => pallet.IdentificadorPallet == identificadorPallet);

            // Unlike the other failures, this one keeps the typed text in the entry.
            if (existe == false)
            {
                Util.ExibeMensagem("Consistência", "Este identificador de Pallet não foi localizado nos pallets da Separação!");
                _txtCodBarrasIdPallet.Focus();
                return;
            }

            // SelecionaPreSaidaAsync is async void, so this call is not awaited. Its outcome and
            // errors are handled inside it.
            SelecionaPreSaidaAsync(identificadorPallet, recontagem);
        }

        /// <summary>
        /// Command handler for the double tap. It ignores a null parameter or anything that is not
        /// a Frame, and pushes the label page on the main thread.
        /// </summary>
        private void ImprimirEtiquetaPallet(object obj)
        {
            PalletPreSaida pallet;
            try
            {
                if (obj == null) return;

                if (!(obj is Frame frame)) return;

                pallet = (PalletPreSaida)frame.BindingContext;

                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // Opens the pallet label page for this saída and pallet through
                    // Util.AdicionarPaginaNavegacao, with the flag true.
                    await Util.AdicionarPaginaNavegacao(new ImprimirEtiquetaPalletSeparacaoPage(this._preSaida.SaidaCodigo, pallet.IdentificadorPallet), true);
                });
            }
            catch(Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao reimprimir etiqueta de pallet!" + Environment.NewLine + ex.Message);
            }

        }

        /// <summary>
        /// Returning true consumes the hardware back button, so the page can only be left through
        /// Menu or the flows that navigate away.
        /// </summary>
        protected override bool OnBackButtonPressed() { return true; }

        /// <summary>
        /// The server decides whether the pallet may be used in the blind conference, and the
        /// recontagem flag is sent with the request. A non-empty reply is the refusal message.
        /// Because the method is async void, exceptions are caught here.
        /// </summary>
        private async void SelecionaPreSaidaAsync(string identificadorPallet, bool recontagem)
        {
            try
            {
                var retorno = await PalletPreSaidaWs.PermitirUtilizarPalletConferenciaCega(identificadorPallet, _preSaida.SaidaCodigo, recontagem);

                if (retorno != "")
                {
                    Util.ExibeMensagem("Consistência", retorno);
                    return;
                }

                // Opens product conferencing for this pallet, passing true and the recontagem flag
                // through.
                await Navigation.PushAsync(new ListaPreSaidaProdutoConferenciaCegaPage(_preSaida, _idCliente, identificadorPallet, true, recontagem));

            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao acessar conferência: " + ex.Message);
            }

        }

        /// <summary>
        /// Runs every time the page becomes visible, including on return from the product
        /// conference and scanner pages. This keeps pallet situations and the Finalizar state in
        /// line with the server.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            ListarPallets();

            // After a 600 ms pause the entry is emptied and focused for the next code.
            // ListarPallets has already blocked until loading finished.
            await Task.Delay(600);

            _txtCodBarrasIdPallet.Text = string.Empty;
            _txtCodBarrasIdPallet.Focus();

        }
    }
}
