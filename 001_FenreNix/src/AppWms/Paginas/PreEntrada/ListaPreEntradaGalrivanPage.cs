/*
 * Lists the pending pre-entries passed in by the caller and lets the user open one by typing or
 * scanning its code, by tapping a row, or by first narrowing the rows by note number. Every route
 * ends in SelecionaPreEntradaAsync. That method matches the code against the in-memory list and
 * asks the web service whether the current user may join the check. It then stores the client in
 * App.ClienteOperacao and pushes either the pallet identification page or the product list page.
 * The hardware back button is swallowed, so the Menu toolbar item is the way out.
 */
using FenreNix;
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace AppWms.Paginas.PreEntrada
{
    public class ListaPreEntradaGalrivanPage : ContentPage
    {
        /// <summary>
        /// Full list from the constructor and the only source for both lookup and filtering; the
        /// filter builds new collections from it, so this list itself is never narrowed.
        /// </summary>
        List<PreEntradaGalrivan> _lista;

        ListView _listView;

        Entry _txtCodPreEntrada;
        Entry _txtNumeroNotaRemessa = new Entry();


        public ListaPreEntradaGalrivanPage(List<PreEntradaGalrivan> lista)
        {
            Title = "Conf. Cega";
            _lista = lista;

            //=================Menu
            ToolbarItem Menu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };

            Menu.Clicked += (sender, e) =>
            {
                // Replaces the application's root page with a new navigation stack instead of
                // popping, which is the only exit since back is blocked.
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };

            ToolbarItems.Add(Menu);

            //==================================================================

            _txtCodPreEntrada = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código Barras",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center
            };

            // Invalid input is silently ignored here. A 12-character code keeps only its first six
            // digits as a number, e.g. "000123456789" gives "000123" and then "123". Longer codes
            // are dropped, and shorter ones are used as typed. TryParse guards values that do not
            // fit in an int.
            _txtCodPreEntrada.Completed += (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtCodPreEntrada.Text))
                    return;

                if (!Util.IsNumericInteiroPositivo(_txtCodPreEntrada.Text))
                {
                    return;
                }

                if (_txtCodPreEntrada.Text.Trim().Length == 12)
                    _txtCodPreEntrada.Text = int.Parse(_txtCodPreEntrada.Text.Substring(0, 6)).ToString();
                else if (_txtCodPreEntrada.Text.Trim().Length > 12)
                    return;

                if (!int.TryParse(_txtCodPreEntrada.Text, out int codPreEntrada))
                    return;
                SelecionaPreEntradaAsync(codPreEntrada);
            };



            Button btnBuscaImagem = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End,
            };

            // Opens a ZXing scanner page limited to four barcode formats, with a torch toggle
            // button laid over the camera view.
            btnBuscaImagem.Clicked += async (c, e) =>
            {
                try
                {

                    var layout = new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    var btnLanterna = new Button() { Text = "Ligar Lanterna" };

                    var opt = new MobileBarcodeScanningOptions
                    {
                        PossibleFormats = new List<ZXing.BarcodeFormat> {
                            ZXing.BarcodeFormat.EAN_13,
                            ZXing.BarcodeFormat.CODE_128,
                            ZXing.BarcodeFormat.QR_CODE,
                            ZXing.BarcodeFormat.CODE_39
                        }
                    };

                    layout.Children.Add(btnLanterna);

                    var scanPage = new ZXingScannerPage(opt, layout);

                    btnLanterna.Clicked += delegate {
                        scanPage.ToggleTorch();
                    };

                    scanPage.OnScanResult += (result) =>
                    {
                        // Stops decoding at once so later frames do not raise further results
                        // while the page is being closed.
                        scanPage.IsScanning = false;

                        // Scan results can arrive off the UI thread, and both navigation and the
                        // Entry must be touched on the main thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();

                            // Setting Text does not raise Completed, so a scanned code is only
                            // looked up after the user presses OK or completes the entry.
                            _txtCodPreEntrada.Text = result.Text;
                        });
                    };

                    await Navigation.PushAsync(scanPage);

                }
                catch (Exception ex)
                {
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            Button btnBusca = new Button
            {
                Text = "OK",
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            // Applies the same 12-character rule as the Completed handler, but shows a message for
            // empty or non-numeric text. It uses int.Parse without a guard, so an out-of-range
            // value throws and is shown by Util.ExibirExcecao.
            btnBusca.Clicked += (sender, e) =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(_txtCodPreEntrada.Text))
                    {
                        Util.ExibeMensagem("Consistência", "Informe o código de barras/ Cód. da Pré-Entrada");
                        _txtCodPreEntrada.Focus();
                        return;
                    }

                    if (!Util.IsNumericInteiroPositivo(_txtCodPreEntrada.Text))
                    {
                        Util.ExibeMensagem("Consistência", "Informe o código de barras/ Cód. da Pré-Entrada");
                        _txtCodPreEntrada.Focus();
                        return;
                    }

                    if (_txtCodPreEntrada.Text.Trim().Length == 12)
                        _txtCodPreEntrada.Text = int.Parse(_txtCodPreEntrada.Text.Substring(0, 6)).ToString();
                    else if (_txtCodPreEntrada.Text.Trim().Length > 12)
                        return;

                    SelecionaPreEntradaAsync(int.Parse(_txtCodPreEntrada.Text));
                }
                catch (Exception ex)
                {
                    Util.ExibirExcecao(ex);
                }
            };

            StackLayout slConsulta = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = {
                    _txtCodPreEntrada,
                    btnBuscaImagem,
                    btnBusca
                }
            };

            Label tituloLista = new Label
            {
                Text = "Pré-Entradas Pendentes",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            };

            // Starts bound to the plain list. Each row shows four presentation properties of
            // PreEntradaGalrivan in a vertical stack, with the note number in a larger font.
            _listView = new ListView
            {
                ItemsSource = _lista,
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label nf = new Label();
                    nf.SetBinding(Label.TextProperty, "NfPreEntradaApres");
                    nf.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

                    Label cliente = new Label();
                    cliente.SetBinding(Label.TextProperty, "ClienteApres");
                    cliente.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    Label fornecedor = new Label();
                    fornecedor.SetBinding(Label.TextProperty, "FornecedorApres");
                    fornecedor.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    Label notaRemessa = new Label();
                    notaRemessa.SetBinding(Label.TextProperty, "NotaRemessaApres");
                    notaRemessa.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    return new ViewCell()
                    {
                        View = new StackLayout()
                        {
                            Padding = new Thickness(0, 10, 0, 0),
                            Orientation = StackOrientation.Vertical,
                            Children =
                            {
                                nf,
                                cliente,
                                fornecedor,
                                notaRemessa
                            }
                        }
                    };
                })

            };

            // A tapped row skips the code checks and passes its EntradaCodigo straight to the
            // lookup, which then still finds it in _lista.
            _listView.ItemTapped += async (object sender, ItemTappedEventArgs e) =>
            {
                PreEntradaGalrivan itemSelecionado = (PreEntradaGalrivan)e.Item;

                SelecionaPreEntradaAsync(itemSelecionado.EntradaCodigo);
            };


            _txtNumeroNotaRemessa = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Número de NF-e/Remessa",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center
            };

            _txtNumeroNotaRemessa.TextChanged += (sender, e) =>
            {
                // Writing the trimmed text back raises TextChanged once more with leading spaces
                // removed; that second pass changes nothing further.
                _txtNumeroNotaRemessa.Text = _txtNumeroNotaRemessa.Text.TrimStart();

                // Rows stay when the typed text is a substring of the remittance note number, Nf
                // or NfFornecedor, e.g. "12" matches "4120". Clearing the field restores the
                // original list object.
                if (_txtNumeroNotaRemessa.Text != "")
                    //carrega a lista somente com os regs que atendem ao filtro
                    _listView.ItemsSource = new ObservableCollection<PreEntradaGalrivan>(_lista.Where(item => item.NotaRemessaNumero.ToString().Contains(_txtNumeroNotaRemessa.Text) || item.Nf.Contains(_txtNumeroNotaRemessa.Text) || item.NfFornecedor.Contains(_txtNumeroNotaRemessa.Text)));
                else//lista completa
                    _listView.ItemsSource = _lista;


            };


            // The list sits in a ScrollView that expands to fill the remaining height below the
            // search controls.
            var sc = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };



            // Top to bottom: note-number filter, code entry with camera and OK buttons, list
            // title, then the list.
            var stackTela = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    _txtNumeroNotaRemessa,
                    slConsulta,
                    tituloLista,                    
                    sc,
                }
            };

            Content = stackTela;
           
        }

        /// <summary>
        /// Returning true consumes the hardware back press, so the user cannot leave this page that
        /// way.
        /// </summary>
        protected override bool OnBackButtonPressed() { return true; }


        /// <summary>
        /// Declared async void, so callers neither await it nor see its exceptions; the catch block
        /// below is what reports failures. A code of zero or an empty list does nothing. Otherwise
        /// only the first row whose EntradaCodigo matches is used, and the method returns after
        /// handling it whether or not permission was granted.
        /// </summary>
        async void SelecionaPreEntradaAsync(int codPreEntrada)
        {
            try
            {
                if (_lista == null || _lista.Count == 0 || codPreEntrada == 0) return;

                for (int i = 0; i < _lista.Count; i++)
                {
                    if (_lista[i].EntradaCodigo == codPreEntrada)
                    {
                        // The web service decides whether the current user may take part in
                        // checking this pre-entry; the navigation below happens only when it
                        // returns true.
                        if (await Ws.PreEntradaWs.PermitirUsuarioConferencia(codPreEntrada))
                        {
                            _txtCodPreEntrada.Text = "";

                            // A fresh Cliente is set as the app-wide operating client before the
                            // next page is pushed.
                            App.ClienteOperacao = new AppWms.Classes.Cliente();
                            App.ClienteOperacao.IdCliente = _lista[i].IdCliente;
                            App.ClienteOperacao.Nome = _lista[i].Cliente;


                            // EtiquetaPallet chooses the flow: pallet identification first, or
                            // straight to the product list with an empty second argument.
                            if (_lista[i].EtiquetaPallet) //Identificação Pallets
                                await Navigation.PushAsync(new PreEntradaIdentificacaoPalletGalrivanPage(codPreEntrada, _lista[i].IdCliente));
                            else
                                await Navigation.PushAsync(new ListaPreEntradaProdutoGalrivanPage(codPreEntrada, "", _lista[i].IdCliente));
                        }
                        else
                        {
                            // Refusal explains the analyst's two options, then clears and
                            // refocuses the code field for another attempt.
                            Util.ExibeMensagem("Consistência", "Não é possível avançar nesta Pré-Entrada, pois já existe outro conferente definido e não foi habilitado ajuda." + Environment.NewLine +
                                                    "Para que você possa participar da conferência desta Pré-Entrada uma das opções abaixo deverão ser realizadas pelo Analista:" + Environment.NewLine +
                                                    "1 - Habilitar a opção de Ajuda de Conferência" + Environment.NewLine +
                                                    "2 - Trocar o conferente atual pelo seu usuário");
                            _txtCodPreEntrada.Text = "";
                            _txtCodPreEntrada.Focus();
                        }
                        return;
                    }
                }

                // Reached only when the code is not in the list. A true answer means the pre-entry
                // awaits shelf-life approval, which is reported instead of the generic not-found
                // message.
                if (await Ws.PreEntradaWs.VerificarAprovacaoShelfLifePreEntrada(codPreEntrada))
                {
                    Util.ExibeMensagem("Shelf Life", "Pré-Entrada com pendência de Shelf Life. Informe o Analista");
                    return;
                }

                Util.ExibeMensagem("Pré-Entrada", "Pré-Entrada não encontrada na lista disponível. Informe o Analista");
            }
            catch (Exception ex)
            {
                // Errors here are caught and shown, which keeps this fire-and-forget call from
                // crashing the page.
                await DisplayAlert("Erro", ex.Message, "Ok");
                // The field is cleared and refocused after an error, so the next scan or entry
                // starts from an empty field.
                _txtCodPreEntrada.Text = "";
                _txtCodPreEntrada.Focus();
            }
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, including the return from the scanner or a pushed page, so
            // the code field has focus without a tap.
            _txtCodPreEntrada.Focus();
        }
    }
}
