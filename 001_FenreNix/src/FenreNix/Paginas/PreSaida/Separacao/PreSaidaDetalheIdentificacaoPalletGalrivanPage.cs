using FenreNix.Classes.Galrivan;
using FenreNix.Ws;
using AppWms.Classes.Galrivan;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace FenreNix.Paginas.PreSaida.Separacao
{
    public class PreSaidaDetalheIdentificacaoPalletGalrivanPage : ContentPage
    {
        /// <summary>
        /// Input for the pallet identification code, filled by typing or by the camera scanner;
        /// most failing checks clear it and give it focus again.
        /// </summary>
        Entry _txtCodBarrasIdPallet;
        /// <summary>
        /// Pre-exit id received by the constructor and sent as the query value in every server
        /// request on this page.
        /// </summary>
        int _idPreSaida;
        /// <summary>
        /// Full item list of the pre-exit as last returned by the server; each successful load
        /// replaces it, and the filter and the checks all read it.
        /// </summary>
        List<PreSaidaGalrivanItem> _listaBean;
        /// <summary>
        /// Collection currently bound to the list view; Listar creates a new one on every call
        /// instead of changing it in place.
        /// </summary>
        ObservableCollection<PreSaidaGalrivanItem> _lista;
        ListView _listView;
        /// <summary>
        /// Header label pairs (caption and value) that DetalhePreSaida fills after the detail
        /// request succeeds; they stay empty if it fails.
        /// </summary>
        Label _lblIdPreSaida, _lblDataPreSaida, _lblNfe, _lblCliente, _lblCabecalhoIdPreSaida, _lblCabecalhoDataPreSaida, _lblCabecalhoNfe, _lblCabecalhoCliente;

        /// <summary>
        /// Flag que indica se todos os items serão exibidos nessa página, ou apenas os itens com status pendente
        /// </summary>
        bool _exibirTodos = false;

        /// <summary>
        /// Builds the toolbar and controls, loads the pre-exit synchronously and only then assigns
        /// Content.
        /// </summary>
        public PreSaidaDetalheIdentificacaoPalletGalrivanPage(int idPreSaida)
        {
            Title = "Ident. Pallet";

            _idPreSaida = idPreSaida;

            //---------

            //-- mennu
            ToolbarItem i = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary,
            };

            // Replaces the application's root page with a new MainPage inside a NavigationPage,
            // which drops this page and its navigation stack.
            i.Clicked += async (sender, e) =>
            {
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };

            ToolbarItems.Add(i);
            //--

            //--
            ToolbarItem toolBarExibirTodos = new ToolbarItem
            {
                Text = "Exibir Todos",
                Order = ToolbarItemOrder.Secondary,
            };

            // Flips the filter flag and renames the item to describe the next action, then
            // refilters the cached _listaBean without calling the server.
            toolBarExibirTodos.Clicked += async (sender, e) =>
            {
                if (_exibirTodos)
                {
                    _exibirTodos = false;
                    toolBarExibirTodos.Text = "Exibir Todos";
                }
                else
                {
                    _exibirTodos = true;
                    toolBarExibirTodos.Text = "Exibir Apenas Pendentes";
                }

                Listar();
            };

            ToolbarItems.Add(toolBarExibirTodos);
            //--

            #region Componentes
            _txtCodBarrasIdPallet = new Entry { FontSize = 16, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.FillAndExpand, Placeholder = "Código Ident. do Pallet", PlaceholderColor = Color.FromHex("#D3D3D3"), HorizontalTextAlignment = TextAlignment.Center };

            // Enter in the field only runs format checks: blank or non-numeric text returns with
            // no message, and a bad length shows a message and clears the field.
            _txtCodBarrasIdPallet.Completed += (sender, e) =>
            {
                if (String.IsNullOrWhiteSpace(_txtCodBarrasIdPallet.Text))  //-- valida se recebeu um informação
                {
                    return;
                }

                if (!Util.IsNumericInteiroPositivo(_txtCodBarrasIdPallet.Text))  //-- valida se recebeu um informação numerica
                {
                    return;
                }

                // Removes surrounding whitespace and any embedded newline before the length check.
                string identificacaoPallet = _txtCodBarrasIdPallet.Text.Trim().Replace("\n", "");

                // The code must be exactly 12 characters, e.g. "000123456789" passes while an
                // 11-digit code is rejected.
                if (identificacaoPallet.Length != 12)
                {
                    Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                if (!Util.IsNumericInteiroPositivo(identificacaoPallet))  //-- valida se recebeu um informação numerica
                {
                    Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                    _txtCodBarrasIdPallet.Text = "";
                    _txtCodBarrasIdPallet.Focus();
                    return;
                }

                int _numPallet = Int32.Parse(identificacaoPallet.Substring(0, 6));
            };

            var btnOk = new Button { Text = "OK", HorizontalOptions = LayoutOptions.FillAndExpand };
            // Runs the same validation and separation flow that a successful camera scan triggers.
            btnOk.Clicked += async (sender, e) =>
            {
                VerificaPallet();
            };

            // Opens a ZXing scanner page whose overlay holds a torch toggle button; accepted
            // formats are EAN-13, Code 128, QR Code and Code 39.
            var btnLeitor = new Button { ImageSource = "camera.png", WidthRequest = 80, HorizontalOptions = LayoutOptions.End };

            btnLeitor.Clicked += async (c, e) =>
            {
                try
                {
                    var nova = new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    var butlan = new Button
                    {
                        Text = "Ligar Lanterna"
                    };

                    ZXing.Mobile.MobileBarcodeScanningOptions opcao = new ZXing.Mobile.MobileBarcodeScanningOptions
                    {
                        PossibleFormats = new List<ZXing.BarcodeFormat>() {
                            ZXing.BarcodeFormat.EAN_13,
                            ZXing.BarcodeFormat.CODE_128,
                            ZXing.BarcodeFormat.QR_CODE,
                            ZXing.BarcodeFormat.CODE_39
                        }
                    };

                    nova.Children.Add(butlan);

                    // The overlay layout with the torch button is passed as the scanner page's
                    // custom overlay.
                    var scanPage = new ZXingScannerPage(opcao, nova);

                    butlan.Clicked += (r, s) =>
                    {
                        scanPage.ToggleTorch();
                    };

                    // Scanning is stopped first, then UI work is marshalled to the main thread:
                    // the scanner page is popped, the result is written to the field and, when it
                    // is not empty, VerificaPallet runs on it.
                    scanPage.OnScanResult += (result) =>
                    {
                        scanPage.IsScanning = false;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();
                            _txtCodBarrasIdPallet.Text = result.Text;
                            if (_txtCodBarrasIdPallet.Text != null && _txtCodBarrasIdPallet.Text != "")
                            {
                                VerificaPallet();
                            }
                        });
                    };

                    // PushAsync needs this page to be hosted in a NavigationPage, which the menu
                    // and finish actions also create for MainPage.
                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception ex)
                {
                    // Any exception while building or pushing the scanner page is shown as an
                    // alert instead of propagating.
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            StackLayout stPallet = new StackLayout { VerticalOptions = LayoutOptions.Fill, HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Children = { _txtCodBarrasIdPallet, btnLeitor, btnOk } };

            _lblCabecalhoIdPreSaida = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
            _lblIdPreSaida = new Label { TextColor = Color.White, FontSize = 15 };
            _lblCabecalhoDataPreSaida = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
            _lblDataPreSaida = new Label { TextColor = Color.White, FontSize = 15 };
            StackLayout stCabecIdPreSaida = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    _lblCabecalhoIdPreSaida,
                    _lblIdPreSaida,
                    _lblCabecalhoDataPreSaida,
                    _lblDataPreSaida
                }
            };

            _lblCabecalhoNfe = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
            _lblNfe = new Label { TextColor = Color.White, FontSize = 15 };
            StackLayout stCabecNfe = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    _lblCabecalhoNfe,
                    _lblNfe
                }
            };

            _lblCabecalhoCliente = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
            _lblCliente = new Label { TextColor = Color.White, FontSize = 15 };
            StackLayout stCabecCliente = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    _lblCabecalhoCliente,
                    _lblCliente
                }
            };

            // Negative spacing pulls the three header rows closer together.
            StackLayout stCabec = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = -5,
                Children =
                {
                    stCabecIdPreSaida,
                    stCabecNfe,
                    stCabecCliente
                }
            };

            // Each row binds by property name to IdentificacaoPalletApres, ProdutoApres,
            // SeparadoApres and QtdApres; Xamarin.Forms reports no exception for a misspelled or
            // renamed path, so the label just stays empty.
            _listView = new ListView
            {
                HasUnevenRows = true,
                HeightRequest = 40,

                ItemTemplate = new DataTemplate(() =>
                {
                    Label lblIdentificacaoPallet = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), FontAttributes = FontAttributes.Bold, TextColor = Color.White };
                    lblIdentificacaoPallet.SetBinding(Label.TextProperty, "IdentificacaoPalletApres");

                    Label lblProduto = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), TextColor = Color.White };
                    lblProduto.SetBinding(Label.TextProperty, "ProdutoApres");

                    Label lblSeparado = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), TextColor = Color.White };
                    lblSeparado.SetBinding(Label.TextProperty, "SeparadoApres");

                    Label lblQtd = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), TextColor = Color.White };
                    lblQtd.SetBinding(Label.TextProperty, "QtdApres");

                    StackLayout stHorizontaal = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { lblSeparado, lblQtd } };

                    StackLayout st = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Spacing = -3, Children = { lblIdentificacaoPallet, lblProduto, stHorizontaal } };

                    StackLayout stp = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Padding = 5,
                        Children = { st }
                    };

                    return new ViewCell { View = stp };
                })
            };

            var scroll = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = _listView };

            //-----
            var btnFinalizar = new Button { Text = "Finalizar Separação", HorizontalOptions = LayoutOptions.FillAndExpand };
            // Order matters: items are reloaded first so the Separado flags come from the server,
            // and the status check must return false before anything else runs.
            btnFinalizar.Clicked += async (sender, e) =>
            {
                try
                {
                    ListaPreSaidaItem();

                    // A true result means stop: the pre-exit is already separated (and the app has
                    // returned to MainPage), the status was empty, or the request failed.
                    if (!VerificaPreSaidaSeparada())
                    {
                        // The first item not yet separated blocks finishing and names its pallet
                        // code.
                        foreach (PreSaidaGalrivanItem bean in _listaBean)
                        {
                            if (!bean.Separado)
                            {
                                Util.ExibeMensagem("Finalização", "O Pallet " + bean.CodigoBarrasPallet + " ainda não foi separado!");
                                return;
                            }
                        }

                        // An empty string from the server means the user may finish; any other
                        // text is shown as the reason.
                        string resultValidacao = await PreSaidaSeparacaoWs.PermitirUsuarioFinalizarSeparacaoAsync(_idPreSaida);

                        if (resultValidacao != "")
                        {
                            Util.ExibeMensagem("Validação", resultValidacao);
                            return;
                        }

                        if (await DisplayAlert("Finalizar", "Tem certeza que deseja finalizar a separação?", "Sim", "Não"))
                        {
                            // Converts the int item count to uint through its text, e.g. 7 items
                            // gives "7" and then 7u, which is sent as the conference quantity.
                            uint qtdConferencia = UInt32.Parse(_listaBean.Count.ToString());

                            string resultFinalizar = await PreSaidaSeparacaoWs.FinalizarSeparacaoAsync(_idPreSaida, qtdConferencia);

                            // An empty result means success, after which the app returns to a
                            // fresh MainPage; any other text is shown as the server's message.
                            if (resultFinalizar == "")
                            {
                                Util.ExibeMensagem("Finalização", "Separação finalizada com sucesso.");

                                Application.Current.MainPage = new NavigationPage(new MainPage());
                            }
                            else
                            {
                                Util.ExibeMensagem("Separação", resultFinalizar);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the reload, the web service calls or the dialog all end here
                    // as one message.
                    Util.ExibeMensagem("Separação", "Houve um erro ao finalizar a separação. " + ex.Message);
                }
            };
            #endregion

            // Runs before Content is set, so constructing the page waits until the detail request
            // completes.
            DetalhePreSaida();

            this.Content = new StackLayout
            {
                Padding = new Thickness(10, 10, 10, 10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 10,
                Margin = new Thickness(0, 0, 0, 20),
                Children =
                {
                    stCabec,
					stPallet,
                    scroll,
                    btnFinalizar
                }
            };
        }

        /// <summary>
        /// With the flag on, every item is shown; otherwise only items with Separado false, in
        /// server order, e.g. A (separated), B, C shows B and C.
        /// </summary>
        void Listar(string filtro = "")
        {
            try
            {
                if (_exibirTodos)
                {
                    _lista = new ObservableCollection<PreSaidaGalrivanItem>(_listaBean);
                    _listView.ItemsSource = _lista;
                }
                else
                {
                    List<PreSaidaGalrivanItem> listaRetorno = new List<PreSaidaGalrivanItem>();

                    for (int i = 0; i < _listaBean.Count; i++)
                    {
                        if (!_listaBean[i].Separado)
                        {
                            listaRetorno.Add(_listaBean[i]);
                        }
                    }

                    _lista = new ObservableCollection<PreSaidaGalrivanItem>(listaRetorno);
                    _listView.ItemsSource = _lista;
                }

            }
            catch (Exception)
            {
                // Rethrows unchanged, so callers see the original exception.
                throw;
            }
        }

        /// <summary>
        /// Requests the pre-exit header and items, fills the header labels, stores the items in
        /// _listaBean and refreshes the list; failures are reported by message only.
        /// </summary>
        void DetalhePreSaida()
        {
            PreSaidaGalrivan obj = new PreSaidaGalrivan();

            try
            {
                string acao = "PreSaidaGalrivan/DetalhePreSaidaIdentPalletEntrada?idPreSaida=" + _idPreSaida;

                string resultado = "";

                // The request runs on a started Task and the calling thread blocks on Wait, so
                // this method returns only after the response arrives.
                Task tarefa = new Task(() =>
                {
                    resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result;
                });

                tarefa.Start();
                tarefa.Wait();

                // The response is a JSON value, so an error string starts with a quote and the
                // marker is found at index 1 or later, e.g. "\"Erro=>msg\"" gives 1 > 0; it is
                // deserialized to plain text and the "Erro=>" prefix removed.
                if (resultado.IndexOf("Erro=") > 0)
                {
                    string erro = JsonConvert.DeserializeObject<string>(resultado);
                    Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));
                    return;
                }

                obj = JsonConvert.DeserializeObject<PreSaidaGalrivan>(resultado);

                // A SaidaCodigo of 0 is treated as no pre-exit found, and the labels and list stay
                // unchanged.
                if (obj.SaidaCodigo == 0)
                {
                    Util.ExibeMensagem("Pré-Saída", "Não foi póssível exibir os dados da Pré-Saída.");
                    return;
                }

                _lblCabecalhoIdPreSaida.Text = "Pré-Saída: ";
                _lblIdPreSaida.Text = obj.SaidaCodigo.ToString();
                _lblCabecalhoDataPreSaida.Text = "Data: ";
                // DataSaida arrives as text, is parsed with DateTime.Parse under the current
                // culture and shown as day/month/year.
                _lblDataPreSaida.Text = DateTime.Parse((obj.DataSaida)).ToString("dd/MM/yyyy");
                _lblCabecalhoNfe.Text = "NF-e: ";
                _lblNfe.Text = obj.Nf.ToString();
                _lblCabecalhoCliente.Text = "Cliente: ";
                _lblCliente.Text = obj.Cliente.ToString();

                //-- carrego a lista de itens na variavel global
                _listaBean = obj.Itens;

                Listar();
                _txtCodBarrasIdPallet.Text = "";
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Pré-Saída", "Houve um erro ao exibir os dados da Pré-Saída." + ex.Message);
            }

        }

        /// <summary>
        /// Reloads only the item list of the pre-exit into _listaBean and refreshes the view; on
        /// error or an empty list the previous _listaBean is kept.
        /// </summary>
        void ListaPreSaidaItem()
        {
            List<PreSaidaGalrivanItem> obj = new List<PreSaidaGalrivanItem>();

            try
            {
                string acao = "PreSaidaGalrivan/ListaItensPreSaida?idPreSaida=" + _idPreSaida;

                string resultado = "";

                // Same blocking pattern as DetalhePreSaida: the UI thread waits for the request to
                // finish.
                Task tarefa = new Task(() =>
                {
                    resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result;
                });

                tarefa.Start();
                tarefa.Wait();

                // Same error-marker check as the detail request: a JSON string with "Erro=" after
                // its first character is shown without the "Erro=>" prefix.
                if (resultado.IndexOf("Erro=") > 0)
                {
                    string erro = JsonConvert.DeserializeObject<string>(resultado);
                    Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));
                    return;
                }

                obj = JsonConvert.DeserializeObject<List<PreSaidaGalrivanItem>>(resultado);

                // An empty list is reported and does not replace the items already loaded.
                if (obj.Count == 0)
                {
                    Util.ExibeMensagem("Pré-Saída", "Não foi encontrado items nessa pré-saida.");
                    return;
                }

                _listaBean = obj;

                Listar();
                // Clearing the field here is harmless to VerificaPallet, which has already copied
                // the code into a local before it calls this method.
                _txtCodBarrasIdPallet.Text = "";
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Pré-Saída", "Houve um erro ao exibir os itens da Pré-Saída." + ex.Message);
            }

        }

        /// <summary>
        /// Validates the entered code, reloads items from the server, checks the pallet belongs to
        /// this pre-exit and is still pending, then records its separation.
        /// </summary>
        async void VerificaPallet()
        {
            if (String.IsNullOrWhiteSpace(_txtCodBarrasIdPallet.Text))  //-- valida se recebeu um informação
            {
                Util.ExibeMensagem("Consistência", "Informe o código de barras da etiqueta de pallet");
                _txtCodBarrasIdPallet.Text = "";
                _txtCodBarrasIdPallet.Focus();
                return;
            }

            // This first numeric check runs on the raw text, before trimming and newline removal.
            if (!Util.IsNumericInteiroPositivo(_txtCodBarrasIdPallet.Text))  //-- valida se recebeu um informação numerica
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

            if (!Util.IsNumericInteiroPositivo(identificadorPallet))  //-- valida se recebeu um informação numerica
            {
                Util.ExibeMensagem("Consistência", "Código de identificação do pallet inválido");
                _txtCodBarrasIdPallet.Text = "";
                _txtCodBarrasIdPallet.Focus();
                return;
            }

            // Refreshes _listaBean so the membership and already-scanned checks below use the
            // server's current Separado flags, not the cached ones.
            ListaPreSaidaItem();

            bool PertenceLista = false;

            // The first item whose CodigoBarrasPallet matches decides: if it is already separated
            // the scan is refused, otherwise the pallet is accepted.
            for (int i = 0; i < _listaBean.Count; i++)
            {
                if (_listaBean[i].CodigoBarrasPallet == identificadorPallet)
                {
                    if (_listaBean[i].Separado)
                    {
                        Util.ExibeMensagem("Consistência", "O Pallet " + identificadorPallet + " já foi bipado!");
                        _txtCodBarrasIdPallet.Text = "";
                        _txtCodBarrasIdPallet.Focus();
                        return;
                    }
                    else
                    {
                        PertenceLista = true;
                        break;
                    }
                }
            }

            // No item carried this pallet code, so the scan is refused and the field reset.
            if (!PertenceLista)
            {
                Util.ExibeMensagem("Consistência", "O Pallet bipado não pertence a essa pré-saída!");
                _txtCodBarrasIdPallet.Text = "";
                _txtCodBarrasIdPallet.Focus();
                return;
            }

            // Posts one separation per matching item until the web service returns true; that
            // success shows a message, reloads items and returns, while a false result moves on to
            // the next match with no message.
            for (int i = 0; i < _listaBean.Count; i++)
            {
                if (_listaBean[i].CodigoBarrasPallet == identificadorPallet)
                {
                    bool ret = await PreSaidaSeparacaoWs.InsereSeparacaoProdutoAsync
                       (
                           _idPreSaida,
                           _listaBean[i].IdProduto,
                           _listaBean[i].EAN,
                           _listaBean[i].Qtd,
                           _listaBean[i].Lote,
                           _listaBean[i].DataValidade,
                           identificadorPallet,
                           _listaBean[i].IdEnderecamento
                       );

                    if (ret)
                    {
                        Util.ExibeMensagem("Sucesso", "Pallet bipado com sucesso");
                        ListaPreSaidaItem();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Asks the server for the separation status text and returns false only when it is
        /// non-empty and not one of the four finished statuses; every other case, errors included,
        /// returns true.
        /// </summary>
        bool VerificaPreSaidaSeparada()
        {
            string status = "";

            try
            {
                string acao = "PreSaidaGalrivan/VerificaStatusSeparacao?codPreSaida=" + _idPreSaida;

                string resultado = "";

                Task tarefa = new Task(() =>
                {
                    resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result;
                });

                tarefa.Start();
                tarefa.Wait();

                // On a server error message the method returns true, so the finish flow stops
                // after the alert.
                if (resultado.IndexOf("Erro=") > 0)
                {
                    string erro = JsonConvert.DeserializeObject<string>(resultado);
                    Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));
                    return true;
                }

                status = JsonConvert.DeserializeObject<string>(resultado);

                if (status != "")
                {
                    // Any of these four statuses counts as already separated: the user is told and
                    // sent back to a new MainPage.
                    if (status == "Aguardando Conferência" || status == "Aguardando Expedição" || status == "Concluído" || status == "Expedido")
                    {
                        Util.ExibeMensagem("Pré-Saída", "A Pré-Saída informada já foi separada!");
                        Application.Current.MainPage = new NavigationPage(new MainPage());
                        return true;

                    }
                }
                else
                {
                    Util.ExibeMensagem("Pré-Saída", "Não foi possível exibir os dados da Pré-Saída.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Pré-Saída", "Houve um erro ao exibir os dados da Pré-Saída." + ex.Message);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returning true consumes the hardware back button, so this page is left only through the
        /// menu item or a successful finish.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Waits 600 ms and then focuses the pallet field; this also runs when the scanner page is
        /// popped and this page reappears.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await Task.Delay(600);
            _txtCodBarrasIdPallet.Focus();
        }
    }
}
