/*
 * A Xamarin.Forms page, built entirely in code, lists pending pre-exits for separation and lets
 * the operator pick one by typing a code, scanning a barcode or tapping a row. All three routes
 * end in SelecionaPreSaidaAsync. It asks the web service whether the user may separate that code,
 * looks the code up in the loaded list, blocks clients with an open inventory, stores the client
 * in App.ClienteOperacao and pushes one of three follow-up pages. ListaPreSaida reloads the list
 * from the service in the constructor and whenever a radio button becomes checked. The shared
 * _lista field means a code is only found if it was in the most recent load.
 */
using FenreNix;
using FenreNix.Paginas.PreSaida.Separacao;
using FenreNix.Ws;
using AppWms.Classes.Galrivan;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace AppWms.Paginas.PreSaida.Separacao
{
    public class ListaPreSaidaSeparacaoGalrivanPage : ContentPage
    {
        /// <summary>
        /// Replaced by each ListaPreSaida load and searched by SelecionaPreSaidaAsync, so a valid
        /// code that is missing from this list is reported as not found.
        /// </summary>
        private List<PreSaidaGalrivan> _lista;
        private ListView _listView;
        private Entry _txtCodPreSaida;
        private RadioButton _rdoAtribuidos, _rdoTodos;

        /// <summary>
        /// The list passed in is only shown until the first reload from the service replaces it.
        /// </summary>
        public ListaPreSaidaSeparacaoGalrivanPage(List<PreSaidaGalrivan> lista)
        {
            Title = "Lista de Separação";

            _lista = lista;

            var btnSair = new ToolbarItem { Text = "Menu", Order = ToolbarItemOrder.Primary };
            // Replaces the whole main page with a new navigation stack rooted at MainPage,
            // discarding this page's history; with the back button blocked, this is the way out.
            btnSair.Clicked += (sender, e) => { App.Current.MainPage = new NavigationPage(new MainPage()); };

            ToolbarItems.Add(btnSair);

            #region TITULO E CONTEUDO
            _txtCodPreSaida = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código Barras",
                PlaceholderColor = Color.FromHex("#D3D3D3"),  //LightGray
                HorizontalTextAlignment = TextAlignment.Center
            };

            // Runs when the user confirms the entry; a scanned result only fills the text, so it
            // is submitted here or through the OK button.
            _txtCodPreSaida.Completed += (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtCodPreSaida.Text))
                    return;

                // Non-numeric input is silently ignored here, whereas the OK button shows a
                // message for the same case.
                if (!_txtCodPreSaida.Text.IsNumericInteiroPositivo())
                    return;
                // A 12-digit barcode carries the pre-exit code in its first six digits, and
                // int.Parse drops leading zeros: "000123456789" becomes "000123" and then 123.
                if (_txtCodPreSaida.Text.Trim().Length == 12)
                {
                    _txtCodPreSaida.Text = int.Parse(_txtCodPreSaida.Text.Substring(0, 6)).ToString();
                }
                else if (_txtCodPreSaida.Text.Trim().Length > 12)
                {
                    // Longer codes are ignored; shorter ones are used as typed, for example "4567"
                    // gives 4567. A value beyond int range fails TryParse below and does nothing.
                    return;
                }
                if (int.TryParse(_txtCodPreSaida.Text, out int codPreSaida))
                    SelecionaPreSaidaAsync(codPreSaida);
            };

            var btnBipar = new Button { ImageSource = "camera.png", WidthRequest = 80, HorizontalOptions = LayoutOptions.End };
            btnBipar.Clicked += async (c, e) =>
            {
                try
                {
                    var pag = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
                    var btnTorch = new Button { Text = "Ligar Lanterna" };
                    // Restricts the scanner to these four formats.
                    var option = new MobileBarcodeScanningOptions
                    {
                        PossibleFormats = new List<ZXing.BarcodeFormat>() {
                            ZXing.BarcodeFormat.EAN_13,
                            ZXing.BarcodeFormat.CODE_128,
                            ZXing.BarcodeFormat.QR_CODE,
                            ZXing.BarcodeFormat.CODE_39
                        }
                    };

                    pag.Children.Add(btnTorch);
                    // The StackLayout with the torch button is shown as an overlay on the camera
                    // view.
                    var scanPage = new ZXingScannerPage(option, pag);

                    btnTorch.Clicked += (object r, EventArgs s) =>
                    {
                        scanPage.ToggleTorch();
                    };

                    scanPage.OnScanResult += (result) =>
                    {
                        // Scanning stops first so that later frames raise no further results while
                        // the pop is pending.
                        scanPage.IsScanning = false;
                        // The scan result arrives off the UI thread, so the pop and the Entry
                        // update are marshalled to the main thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();

                            _txtCodPreSaida.Text = result.Text;
                        });
                    };

                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            var btnOk = new Button { Text = "OK", HorizontalOptions = LayoutOptions.FillAndExpand };
            // Applies the same 12-digit normalisation as the Completed handler, but reports empty
            // or non-numeric input and refocuses the entry.
            btnOk.Clicked += (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtCodPreSaida.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras/ Cód. da Pré-Saida");
                    _txtCodPreSaida.Focus();
                    return;
                }

                if (!_txtCodPreSaida.Text.IsNumericInteiroPositivo())
                {
                    Util.ExibeMensagem("Consistência", "Informe o código de barras/ Cód. da Pré-Saida");
                    _txtCodPreSaida.Focus();
                    return;
                }

                if (_txtCodPreSaida.Text.Trim().Length == 12)
                {
                    _txtCodPreSaida.Text = int.Parse(_txtCodPreSaida.Text.Substring(0, 6)).ToString();
                }
                else if (_txtCodPreSaida.Text.Trim().Length > 12)
                {
                    return;
                }
                if (int.TryParse(_txtCodPreSaida.Text, out int codPreSaida))
                    SelecionaPreSaidaAsync(codPreSaida);
            };

            var stlLeitura = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { _txtCodPreSaida, btnBipar, btnOk }
            };

            _listView = new ListView
            {
                HasUnevenRows = true,
                ItemsSource = _lista,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var lblNota = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) };
                    // Bindings use property names as strings, so renaming these properties on
                    // PreSaidaGalrivan would leave the labels blank without a compile error.
                    lblNota.SetBinding(Label.TextProperty, "NfPreSaidaApres");
                    var lblNome = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
                    lblNome.SetBinding(Label.TextProperty, "ClienteApres");
                    var lblLocal = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
                    lblLocal.SetBinding(Label.TextProperty, "DataApres");

                    return new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(0, 10, 0, 0),
                            Orientation = StackOrientation.Vertical,
                            Children = { lblNota, lblNome, lblLocal }
                        }
                    };
                })
            };

            // A tap skips the barcode normalisation and passes the row's SaidaCodigo directly.
            _listView.ItemTapped += async (sender, e) =>
            {
                var selecionado = (PreSaidaGalrivan)e.Item;
                SelecionaPreSaidaAsync(selecionado.SaidaCodigo);
            };

            var scrollView = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = _listView };

            _rdoAtribuidos = new RadioButton { Content = "Atribuidos", IsChecked = false };
            // Both buttons share one handler, which filters on the new checked state.
            _rdoAtribuidos.CheckedChanged += OnRadioButtonCheckedChanged;
            _rdoTodos = new RadioButton { Content = "Todos", IsChecked = true };
            _rdoTodos.CheckedChanged += OnRadioButtonCheckedChanged;

            var stackRadioButton = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { _rdoAtribuidos, _rdoTodos }
            };

            var conteudo = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { stackRadioButton, stlLeitura, scrollView }
            };

            // For these database names the page starts in "Atribuidos" mode. Setting IsChecked
            // here raises CheckedChanged, which already calls ListaPreSaida, so the explicit call
            // below requests the list a second time.
            if ("BD_DDSWMS_TAGPE,BD_DDSWMS_TAGSP2,BD_DDSWMS_TLSMG,BD_DDSWMS_TLSMG,BD_DDSWMS_TLSPI,BD_DDSWMS_TLSPELVALOR".Contains(App.Logado.NomeBancoDadosApres.ToUpper()))
            {
                _rdoAtribuidos.IsChecked = true;
                _rdoTodos.IsChecked = false;
            }

            Content = conteudo;

            ListaPreSaida();

            #endregion
        }

        /// <summary>
        /// Switching raises CheckedChanged on both buttons, one unchecked and one checked; reacting
        /// only when e.Value is true gives a single reload per switch.
        /// </summary>
        private void OnRadioButtonCheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (sender is RadioButton && e.Value)
            {
                ListaPreSaida();
            }
        }

        /// <summary>
        /// Returning true consumes the hardware back button, so the page stays open until the Menu
        /// item is used.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// An empty list or a code of 0 returns without any message.
        /// </summary>
        private async void SelecionaPreSaidaAsync(int codPreSaida)
        {
            try
            {
                if (_lista == null || _lista.Count == 0 || codPreSaida == 0)
                    return;

                // Permission is checked for every code before the list lookup, so a denied user
                // gets the conferente message even for a code that is not listed.
                if (await PreSaidaSeparacaoWs.PermitirUsuarioSeparacaoAsync(codPreSaida))
                {
                    // Linear search; the first row with a matching SaidaCodigo is used.
                    for (int i = 0; i < _lista.Count; i++)
                    {
                        if (_lista[i].SaidaCodigo == codPreSaida)
                        {
                            //verifica se o cliente possui inventario aberto.
                            if (await new InventarioWs().VerificaInventarioAbertoCliente(_lista[i].IdCliente, 0, 0))
                            {
                                Util.ExibeMensagem("Inventário Aberto", "Não é possível realizar o processo de separação para este cliente, pois ele possui um inventário aberto");
                                return;
                            }
                            // The entry is cleared only after the inventory check passes; when
                            // blocked, the code stays in the field.
                            _txtCodPreSaida.Text = "";

                            // The client details are stored in the app-wide App.ClienteOperacao
                            // before any navigation.
                            App.ClienteOperacao = await ClienteWs.Detalhe(_lista[i].IdCliente);

                            // This check blocks the UI thread until the service answers, and a
                            // true result wins over the EtiquetaPallet flag. It also returns false
                            // on errors, so a failed check falls through to the other two pages.
                            if (VerificarGerarSaidaTotalNfeEntrada(codPreSaida))
                            {
                                await Navigation.PushAsync(new PreSaidaDetalheIdentificacaoPalletGalrivanPage(codPreSaida));
                            }
                            else
                            {
                                if (_lista[i].EtiquetaPallet)
                                {
                                    await Navigation.PushAsync(new PreSaidaIdentificacaoPalletGalrivanPage(_lista[i], _lista[i].IdCliente));
                                }
                                else
                                {
                                    await Navigation.PushAsync(new ListaPreSaidaProdutoSeparacaoGalrivanPage(_lista[i], _lista[i].IdCliente, ""));
                                }
                            }

                            return;
                        }
                    }

                    // Reached only when the code is not in the loaded list; it distinguishes a
                    // pending shelf-life approval from an unknown code.
                    if (await PreSaidaSeparacaoWs.VerificarAprovacaoShelfLifePreSaidaAsync(codPreSaida))
                    {
                        Util.ExibeMensagem("Shelf Life", "Pré-Saída com pendência de Shelf Life. Informe o Analista");
                    }
                    else
                    {
                        Util.ExibeMensagem("Pré-Saída", "Pré-Saída não encontrada na lista disponível. Informe o Analista");
                    }
                }
                else
                {
                    Util.ExibeMensagem("Consistência", "Não é possível avançar nesta Pré-Saida, pois já existe outro conferente definido e não foi habilitado ajuda." + Environment.NewLine +
                                                          "Para que você possa participar da conferência desta Pré-Saida uma das opções abaixo deverão ser realizadas pelo Analista:" + Environment.NewLine +
                                                          "1 - Habilitar a opção de Ajuda de Conferência" + Environment.NewLine + "2 - Trocar o conferente atual pelo seu usuário");

                    // After a denial, the entry is cleared and refocused for the next read.
                    _txtCodPreSaida.Text = "";
                    _txtCodPreSaida.Focus();
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Erro", ex.Message, "Ok");
                _txtCodPreSaida.Text = "";
                _txtCodPreSaida.Focus();
            }
        }

        /// <summary>
        /// Asks the service whether the pre-exit's entry type calls for the whole-pallet
        /// identification page; any failure yields false after a message.
        /// </summary>
        private bool VerificarGerarSaidaTotalNfeEntrada(int idPreSaida)
        {
            try
            {
                var url = "PreSaidaGalrivan/VerificaTipoEntrada?codPreSaida=" + idPreSaida;
                var resultado = "";

                // SendRequest runs on a separate task and its Result is read there, while Wait
                // blocks the caller until the response arrives. A request failure comes out of
                // Wait as an AggregateException and reaches the catch below.
                Task task = new Task(() =>
                {
                    resultado = Util.SendRequest(url, App.UrlPrincipal, App.UrlPorta).Result;
                });
                task.Start();
                task.Wait();

                // An error arrives as a JSON string, for example "\"Erro=>text\"", where "Erro="
                // sits at index 1 after the quote. It is deserialized to a string and the "Erro=>"
                // prefix is stripped before display.
                if (resultado.IndexOf("Erro=") > 0)
                {
                    var xxx = JsonConvert.DeserializeObject<string>(resultado);
                    Util.ExibeMensagem("Alerta", xxx.Replace("Erro=>", ""));
                    return false;
                }

                // Otherwise the body is a JSON boolean such as true or false.
                return JsonConvert.DeserializeObject<bool>(resultado);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Pré-Saída", "Houve um erro ao exibir os itens da Pré-Saída." + ex.Message);
            }

            return false;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Refocuses on every appearance, including the return from the scanner or a follow-up
            // page, so the next typed or scanned code lands in the entry.
            _txtCodPreSaida.Focus();
        }

        private void ListaPreSaida()
        {
            try
            {
                // The reload is queued on the main thread, and the method returns before the
                // request completes. The outer catch covers only the scheduling; request errors go
                // to the inner catch.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                    if (_rdoAtribuidos.IsChecked)
                        _lista = await PreSaidaSeparacaoWs.ListaPreSaidaPendenteSepacaoAsync(0, App.Logado.CodUsuario);
                    else
                        _lista = await PreSaidaSeparacaoWs.ListaPreSaidaPendenteSepacaoAsync(0, 0);


                    // _lista and ItemsSource are replaced together, so taps and typed codes search
                    // the same rows that are displayed.
                    _listView.ItemsSource = _lista;
                    }
                    catch (Exception exLista)
                    {
                        Util.ExibirExcecao(exLista);
                    }
                });
            }
            catch (Exception ex)
            {
                Util.ExibirExcecao(ex);
            }
        }
    }
}
