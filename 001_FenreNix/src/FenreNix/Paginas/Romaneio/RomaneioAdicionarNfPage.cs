/*
 * Adds NF-e invoices to a romaneio by typed or camera-scanned access key, and shows the romaneio
 * header and its invoice list with volume totals. The constructor builds the layout and then calls
 * DetalheRomaneio, which loads the header and the item list from the server into _listaBean;
 * Listar renders that list and recomputes the totals. Each key goes through Adicionar and then
 * VerificaNfe. A key already listed gets its read volumes marked complete on the server. A new key
 * must pass the server's conferral check and then be inserted, after which it is added locally
 * with the volume count the server returned. Deleting a row calls the server first and drops the
 * local item only on success.
 */
using FenreNix.Classes;
using System;
using System.Linq;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using FenreNix.Ws;
using static ZXing.Net.Mobile.Forms.ZXingScannerPage;
using System.Threading.Tasks;
using ZXing.Net.Mobile.Forms;
using Newtonsoft.Json;

namespace FenreNix.Paginas.Romaneio
{
    /// <summary>
    /// Page bound to one romaneio and one expedition address. Both ids go into the query string of
    /// every server request the page sends, and the Voltar button hands them on to the detail page.
    /// </summary>
    public class RomaneioAdicionarNfPage : ContentPage
    {
        /// <summary>
        /// _txtCodigoBarras holds the access key being processed, and the add methods read it
        /// directly instead of taking a parameter. It is cleared after each attempt, so the next
        /// scan or entry starts empty.
        /// </summary>
        private Entry _txtBusca, _txtCodigoBarras;
        /// <summary>
        /// Local copy of the romaneio's items and the only list the page changes: DetalheRomaneio
        /// replaces it, VerificaNfe adds to it or updates it, ExcluirClicked removes from it. Every
        /// change is followed by a call to Listar so the screen matches.
        /// </summary>
        private List<RomaneioItem> _listaBean = new List<RomaneioItem>();
        /// <summary>
        /// Rebuilt from _listaBean on each Listar call. It is only a snapshot for binding and
        /// filtering, so edits to it would not persist.
        /// </summary>
        private ObservableCollection<RomaneioItem> _lista;
        private ListView _listView;
        private Label _lblCabecalhoRomaneio, _lblRomaneio, _lblCabecalhoDataHora, _lblDataHora, _lblCabecalhoTransportadora, _lblTransportadora;
        private Label _lblCabecalhoMotorista, _lblMotorista, _lblCabecalhoEnderecoExpedicao, _lblEnderecoExpedicao, _lblQtdVolumes;
        private int _idRomaneio, _idEnderecoExpedicao;

        public RomaneioAdicionarNfPage(int idRomaneio, int idEnderecoExpedicao)
        {
            _idRomaneio = idRomaneio;
            _idEnderecoExpedicao = idEnderecoExpedicao;
            this.Title = "Adicionar NF-e";
            this.BackgroundImageSource = "fundo.png";
            try
            {
                // The system back button is hidden, so leaving the page goes through the Voltar
                // toolbar item.
                NavigationPage.SetHasBackButton(this, false);
                ToolbarItem itemCamera = new ToolbarItem { IconImageSource="codigobarras48.png", Order = ToolbarItemOrder.Primary};
                // Opens the scanner page. The scan result is handled later by the OnScanResult
                // callback that AtivarCameraAsync registers.
                itemCamera.Clicked += async (sender, e) =>
                {
                    await AtivarCameraAsync();
                };
                this.ToolbarItems.Add(itemCamera);

                ToolbarItem itemVoltar = new ToolbarItem { Text="Voltar", Order = ToolbarItemOrder.Primary};
                // Pushes a new detail page for the same romaneio and address onto the navigation
                // stack instead of popping this one.
                itemVoltar.Clicked += async (sender, e) =>
                {
                    await Navigation.PushAsync(new RomaneioDetalhePage(_idRomaneio, _idEnderecoExpedicao));
                };
                this.ToolbarItems.Add(itemVoltar);

                _txtCodigoBarras = new Entry { Placeholder = "Código de Barras NF-e...", PlaceholderColor = Color.WhiteSmoke, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false};

                Button btnAdicionar = new Button { Text = "Adicionar NF-e" };
                // Manual add path. Before adding, it asks the server for expedition addresses and
                // offers to open the warehouse list when none exist. The keyboard Completed path
                // below skips this check and adds directly.
                btnAdicionar.Clicked += async (sender, e) =>
                {
                    if (String.IsNullOrEmpty(_txtCodigoBarras.Text))
                    {
                        Util.ExibeMensagem("Erro", "Informe a NF-e que deseja adicionar.");
                        return;
                    }

                    // The argument values are passed exactly as written here. Only the count of
                    // the returned list is used, as the condition for prompting.
                    var listaEnderecos = new EnderecamentoWs().ListaEnderecoExpedicao(0, "", "", "", "", true);
                    if (listaEnderecos.Count == 0)
                    {
                        // Answering yes leaves the entered key unprocessed and opens
                        // ListaGalpaoPage for this romaneio. Answering no adds the key anyway.
                        var alerta = await DisplayAlert("Aviso", "Romaneio ainda não possui endereço. Deseja adicionar o endereço?", "Sim", "Não");
                        if (alerta)
                        {
                            await Navigation.PushAsync(new ListaGalpaoPage(_idRomaneio));
                        }
                        else
                        {
                            await Adicionar(false);
                        }
                    }
                    else
                    {
                        await Adicionar(false);
                    }
                };

                _txtCodigoBarras.Completed += async (sender, e) =>
                {
                    await Adicionar(false);
                };

                // Placeholder text until the first Listar call replaces it with note and volume
                // counts.
                _lblQtdVolumes = new Label { TextColor = Color.White, FontSize = 15, Text="Quantidade de Volumes: 0", Padding=5};

                _lblCabecalhoRomaneio = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
                _lblRomaneio = new Label { TextColor = Color.White, FontSize = 15 };

                _lblCabecalhoDataHora = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
                _lblDataHora = new Label { TextColor = Color.White, FontSize = 15 };

                StackLayout slRomaneio = new StackLayout() { Orientation = StackOrientation.Horizontal };
                slRomaneio.Children.Add(_lblCabecalhoRomaneio);
                slRomaneio.Children.Add(_lblRomaneio);
                slRomaneio.Children.Add(_lblCabecalhoDataHora);
                slRomaneio.Children.Add(_lblDataHora);

                _lblCabecalhoTransportadora = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
                _lblTransportadora = new Label { TextColor = Color.White, FontSize = 15 };

                StackLayout slTransportadora = new StackLayout() { Orientation = StackOrientation.Horizontal };
                slTransportadora.Children.Add(_lblCabecalhoTransportadora);
                slTransportadora.Children.Add(_lblTransportadora);

                _lblCabecalhoMotorista = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
                _lblMotorista = new Label { TextColor = Color.White, FontSize = 15 };

                StackLayout slMotorista = new StackLayout() { Orientation = StackOrientation.Horizontal};
                slMotorista.Children.Add(_lblCabecalhoMotorista);
                slMotorista.Children.Add(_lblMotorista);

                _lblCabecalhoEnderecoExpedicao = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
                _lblEnderecoExpedicao = new Label { TextColor = Color.White, FontSize = 15 };

                StackLayout slEnderecoExpedicao = new StackLayout() { Orientation = StackOrientation.Horizontal };
                slEnderecoExpedicao.Children.Add(_lblCabecalhoEnderecoExpedicao);
                slEnderecoExpedicao.Children.Add(_lblEnderecoExpedicao);

                // Negative spacing packs the four header rows closer together than the default
                // layout would.
                StackLayout slDetalheRomaneio = new StackLayout() { Spacing = -3};

                slDetalheRomaneio.Children.Add(slRomaneio);
                slDetalheRomaneio.Children.Add(slTransportadora);
                slDetalheRomaneio.Children.Add(slMotorista);
                slDetalheRomaneio.Children.Add(slEnderecoExpedicao);

                StackLayout slEntry = new StackLayout();
                slEntry.Children.Add(_txtCodigoBarras);
                slEntry.Children.Add(btnAdicionar);

                StackLayout slMaster1 = new StackLayout();
                slMaster1.Children.Add(slDetalheRomaneio);
                slMaster1.Children.Add(slEntry);

                // Each row is built in code: four bound labels and a delete button.
                _listView = new ListView { HasUnevenRows = true, HeightRequest = 40 };
                _listView.ItemTemplate = new DataTemplate(() =>
                {
                    Label lblNfe = new Label();
                    // The bound property names must match RomaneioItem's presentation properties.
                    // A misspelled path fails silently and leaves the label empty.
                    lblNfe.SetBinding(Label.TextProperty,"NfeApres");
                    lblNfe.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    lblNfe.FontAttributes = FontAttributes.Bold;
                    lblNfe.TextColor = Color.White;

                    Label lblChave = new Label();
                    lblChave.SetBinding(Label.TextProperty, "ChaveAcessoApres");
                    lblChave.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
                    lblChave.TextColor = Color.White;

                    Label lblqtdVolumes = new Label();
                    lblqtdVolumes.SetBinding(Label.TextProperty, "QtdVolumesTotalApres");
                    lblqtdVolumes.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
                    lblqtdVolumes.TextColor = Color.White;

                    Label lblqtdVolumesLidos = new Label();
                    lblqtdVolumesLidos.SetBinding(Label.TextProperty, "QtdVolumesLidosApres");
                    lblqtdVolumesLidos.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
                    lblqtdVolumesLidos.TextColor = Color.White;

                    StackLayout slNota = new StackLayout() { Spacing = -3, HorizontalOptions = LayoutOptions.FillAndExpand};
                    slNota.Children.Add(lblNfe);
                    slNota.Children.Add(lblChave);
                    slNota.Children.Add(lblqtdVolumes);
                    slNota.Children.Add(lblqtdVolumesLidos);

                    ImageButton btnRemover = new ImageButton { Source = "lixo48.png", HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Start, HeightRequest = 40, WidthRequest=40, BackgroundColor = Color.Transparent };
                    // The row's access key travels as the button's CommandParameter, so
                    // ExcluirClicked can tell which item was tapped without looking up the row.
                    btnRemover.SetBinding(Button.CommandParameterProperty, "ChaveAcesso");
                    btnRemover.Clicked += ExcluirClicked;

                    StackLayout slMaster = new StackLayout() { Orientation = StackOrientation.Horizontal, Padding=5 };
                    slMaster.Children.Add(slNota);
                    slMaster.Children.Add(btnRemover);

                    return new ViewCell { View = slMaster };
                });

                _txtBusca = new Entry { Placeholder = "filtrar...", PlaceholderColor = Color.WhiteSmoke, HorizontalTextAlignment = TextAlignment.Center, Keyboard = Keyboard.Numeric };

                // Refilters on every keystroke. Listar also rebuilds the list and recomputes the
                // totals label, which always reflects the whole romaneio, not the filtered rows.
                _txtBusca.TextChanged += (sender, e) =>
                {
                    _listView.ItemsSource = Listar(_txtBusca.Text);
                };

                ScrollView svMaster = new ScrollView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Content = _listView
                };

                // Must run after the labels, _listView and _lblQtdVolumes exist, because it writes
                // the header labels and calls Listar. It catches its own errors, so a failed load
                // still leaves a usable empty page.
                DetalheRomaneio();

                StackLayout slPrincipal = new StackLayout() {  VerticalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(10, 10, 10, 20) };
                slPrincipal.Children.Add(slMaster1);
                slPrincipal.Children.Add(_txtBusca);
                slPrincipal.Children.Add(_lblQtdVolumes);
                slPrincipal.Children.Add(svMaster);

                this.Content = slPrincipal;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Copies _listaBean into a fresh ObservableCollection and applies an optional
        /// case-insensitive substring filter on the invoice number. It binds the result to the list
        /// view and returns it so callers can assign it too.
        /// </summary>
        private IEnumerable<RomaneioItem> Listar(string filtro = "")
        {
            try
            {
                _lista = new ObservableCollection<RomaneioItem>(_listaBean);
                IEnumerable<RomaneioItem> filteredList = _lista;

                if (!String.IsNullOrEmpty(filtro))
                {
                    // Matches anywhere in the number. For example, filter "12" keeps invoices 12,
                    // 120 and 3125.
                    filteredList = _lista.Where(m => (m.NumeroNfe.ToString().ToUpper().Contains(filtro.ToUpper())));
                }

                _listView.ItemsSource = filteredList;
                int qtdTotal = 0;
                int qtdLida = 0;
                // Totals are summed over every item in _listaBean, whatever the filter. For
                // example, items of 3/3 and 5/2 volumes give "Qtd. Notas: 2 / Qtd. Total Volumes:
                // 8", then "Qtd. Volumes Lidos: 5 / Qtd. Volumes Pendentes: 3".
                for (int i = 0; i < _listaBean.Count; i++)
                {
                    qtdTotal = qtdTotal + _listaBean[i].QtdVolumesTotal;
                    qtdLida = qtdLida + _listaBean[i].QtdVolumesLidos;
                }
                _lblQtdVolumes.Text = "Qtd. Notas: " + _lista.Count().ToString() + " / Qtd. Total Volumes: " + qtdTotal.ToString() + Environment.NewLine + "Qtd. Volumes Lidos: " + qtdLida.ToString() + " / Qtd. Volumes Pendentes: " + (qtdTotal - qtdLida).ToString();
                return filteredList;
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Handles a row's delete button. It removes the matching item locally only after the
        /// server confirms the deletion, then refreshes the list unfiltered. The key entry is
        /// cleared in every case.
        /// </summary>
        public void ExcluirClicked(object sender, System.EventArgs e)
        {
            var chaveAcesso = (string)((ImageButton)(sender)).CommandParameter;

            if (_listaBean.Count > 0)
            {
                for (int i = 0; i < _listaBean.Count; i++)
                {
                    if(_listaBean[i].ChaveAcesso == chaveAcesso)
                    {
                        // ExcluirNfeRomaneio shows its own message on failure. When it returns
                        // false, the loop keeps scanning and the method ends at the final clear.
                        if (ExcluirNfeRomaneio(chaveAcesso))
                        {
                            _listaBean.RemoveAt(i);
                            Listar();
                            _txtCodigoBarras.Text = "";
                            // Returns right after RemoveAt so the loop never goes on with indexes
                            // shifted by the removal.
                            return;
                        }
                    }
                }
            }

            _txtCodigoBarras.Text = "";
        }

        /// <summary>
        /// Returns true only when the romaneio has at least one invoice and each invoice's read
        /// volumes equal its total. It reports the first mismatch found. For example, an invoice
        /// with 4 read of 5 stops the check and shows both numbers.
        /// </summary>
        public bool VerificaQtdNotas()
        {
            if(_listaBean.Count > 0)
            {
                for (int i = 0; i < _listaBean.Count; i++)
                {
                    if(_listaBean[i].QtdVolumesLidos != _listaBean[i].QtdVolumesTotal)
                    {
                        Util.ExibeMensagem("Romaneio", "A Qtd. de Volumes Lidos está divergente da Qtd. Total de Volumes na NF-e" + _listaBean[i].NumeroNfe + Environment.NewLine + "Qtd. de Volumes Lidos: " + _listaBean[i].QtdVolumesLidos.ToString() + Environment.NewLine + "Qtd. Total de Volumes: " + _listaBean[i].QtdVolumesTotal.ToString());
                        return false;
                    }
                }
            }
            else
            {
                Util.ExibeMensagem("Romaneio", "Não é possível assinar o romaneio pois ele não possui NF-e's!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Pushes the ZXing scanner page and processes only its first result. Scanning is then
        /// stopped, the page is popped on the main thread, and a non-empty text is fed through
        /// Adicionar with viaCamera set to true.
        /// </summary>
        public async Task AtivarCameraAsync()
        {
            ZXingScannerPage scan = new ZXingScannerPage();
            await Navigation.PushAsync(scan);
            // Per-scan flag shared with the callback. The scanner can raise OnScanResult several
            // times before it stops, so Interlocked.Exchange lets only the first call, which finds
            // 0 and stores 1, through.
            int lido = 0;
            scan.OnScanResult += (result) =>
            {
                if (System.Threading.Interlocked.Exchange(ref lido, 1) == 1)
                    return;
                scan.IsScanning = false;
                // Navigation and entry updates must happen on the UI thread, and the scan callback
                // may run on another thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopAsync();

                    if (result != null)
                    {
                        if (result.Text != null)
                        {
                            if (result.Text != "")
                            {
                                _txtCodigoBarras.Text = result.Text;
                                await Adicionar(true);
                            }
                        }
                    }
                });
            };
        }

        /// <summary>
        /// Validates the entry text and hands it to VerificaNfe. An NF-e access key has 44 digits,
        /// so any other trimmed length is rejected and the entry is cleared. After a successful
        /// camera read it reopens the scanner, so scanning keeps going until a read is rejected or
        /// the user leaves the scanner.
        /// </summary>
        public async Task Adicionar(bool viaCamera)
        {
            if (String.IsNullOrEmpty(_txtCodigoBarras.Text))
                return;
            
            if(_txtCodigoBarras.Text.Trim().Length != 44)
            {
                Util.ExibeMensagem("Validação NF-e", "Informe uma NF-e válida!");
                _txtCodigoBarras.Text = "";
                return;
            }

            try
            {
                if (VerificaNfe(_txtCodigoBarras.Text))
                {
                    _txtCodigoBarras.Text = "";

                    if (viaCamera)
                    {
                        // Short pause between popping the previous scanner page and pushing a new
                        // one.
                        await Task.Delay(600);
                        await AtivarCameraAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Não foi possível obter os dados do Código de Barras. " + ex.Message);
                _txtCodigoBarras.Text = "";
            }
        }

        /// <summary>
        /// Returns true when the key was either completed on an existing item or inserted as a new
        /// item. Three cases: a listed key that is already fully read is refused; a listed key that
        /// is not yet complete is updated on the server and set to fully read locally; an unlisted
        /// key must pass VerificaNfeConferida and InserirNfeRomaneio. Any exception is reported,
        /// and the method returns false.
        /// </summary>
        public bool VerificaNfe(string chaveAcesso)
        {
            try
            {
                if (_listaBean.Count > 0)
                {
                    for (int i = 0; i < _listaBean.Count; i++)
                    {
                        if (_listaBean[i].ChaveAcesso == chaveAcesso)
                        {
                            if (_listaBean[i].QtdVolumesTotal == _listaBean[i].QtdVolumesLidos)
                            {
                                Util.ExibeMensagem("Romaneio", "Todos os volumes da NF-e " + chaveAcesso + " já foram lidos!");
                                return false;
                            }
                            else if (AtualizarQtdVolumesLida(chaveAcesso))
                            {
                                // The server call marks the whole invoice as read, so the local
                                // count jumps straight to the total instead of going up by one
                                // volume per scan.
                                _listaBean[i].QtdVolumesLidos = _listaBean[i].QtdVolumesTotal;

                                Listar();
                                _txtCodigoBarras.Text = "";
                                return true;
                            }
                        }
                    }
                }

                if (VerificaNfeConferida(_txtCodigoBarras.Text))
                {
                    // The returned count is greater than 0 only on success. Zero covers every
                    // failure, and InserirNfeRomaneio has already shown the matching message.
                    var qtdVolumes = InserirNfeRomaneio(_txtCodigoBarras.Text);

                    if (qtdVolumes > 0)
                    {
                        // The new item counts as fully read, with its read volumes set to the
                        // total. Series and number are cut from the standard access key layout:
                        // characters 22 to 24 hold the series, 25 to 33 the number. Parsing drops
                        // leading zeros, so "001" becomes "1" and "000012345" becomes "12345".
                        RomaneioItem item = new RomaneioItem
                        {
                            Id = 0,
                            NumeroNfe = Int32.Parse(_txtCodigoBarras.Text.Substring(25, 9)).ToString(),
                            SerieNfe = Int32.Parse(_txtCodigoBarras.Text.Substring(22, 3)).ToString(),
                            ChaveAcesso = _txtCodigoBarras.Text,
                            QtdVolumesTotal = qtdVolumes,
                            QtdVolumesLidos = qtdVolumes,
                        };
                        _listaBean.Add(item);
                        Listar();
                        _txtCodigoBarras.Text = "";
                        return true;
                    }
                    else
                    {
                        _txtCodigoBarras.Text = "";
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Romaneio", "Houve um erro ao verificar a NF-e: " + chaveAcesso + "." + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Asks the server to set the invoice's read volumes for this romaneio, and expects a JSON
        /// boolean back. An error reply, false, or an exception each shows a message and yields
        /// false.
        /// </summary>
        private bool AtualizarQtdVolumesLida(string chaveAcesso)
        {
            bool resultado = false;

            try
            {
                string acao = "Romaneio/AtualizarQtdVolumesLidos?idRomaneio=" + _idRomaneio.ToString() + "&chaveAcesso=" + chaveAcesso.ToString();
                string dados = "";

                // Runs the async request on a pool thread and blocks the caller until it finishes.
                // The caller here is the UI thread, so the screen waits for the reply. The same
                // pattern is used by every server method below.
                var task = new Task(() => dados = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result);
                task.Start();
                task.Wait();

                // A JSON string reply starts with a quote, so an "Erro=" marker inside one is
                // found at index 1 or later. Such a reply is decoded as a string and shown without
                // its "Erro=>" prefix.
                if (dados.IndexOf("Erro=") > 0)
                {
                    var erro = JsonConvert.DeserializeObject<string>(dados);
                    Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));

                    return resultado;
                }

                resultado = JsonConvert.DeserializeObject<bool>(dados);

                if (!resultado)
                {
                    Util.ExibeMensagem("Romaneio", "Não foi póssível atualizar a qtd. de volumes lidos na NF-e: " + chaveAcesso + ".");
                    return resultado;
                }

            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Romaneio", "Houve um erro ao atualizar a qtd. de volumes lidos na NF-e: " + chaveAcesso + "." + ex.Message);
            }

            return resultado;
        }

        /// <summary>
        /// Inserts the invoice into the romaneio at this expedition address. The server's integer
        /// reply is read as follows: a positive value is the invoice's volume count and is
        /// returned; a negative value means the key already belongs to a romaneio; zero means
        /// failure. Every non-success case shows a message and returns 0.
        /// </summary>
        private int InserirNfeRomaneio(string chaveAcesso)
        {
            int resultado = 0;

            try
            {
                string acao = "Romaneio/InserirNfeRomaneio?idRomaneio=" + _idRomaneio.ToString() + "&chaveAcesso=" + chaveAcesso.ToString()  + "&idEnderecoExpedicao=" + _idEnderecoExpedicao.ToString();
                string dados = "";

                var task = new Task(() => dados = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result);
                task.Start();
                task.Wait();

                if (dados.IndexOf("Erro=") > 0)
                {
                    var erro = JsonConvert.DeserializeObject<string>(dados);
                    Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));

                    return 0;
                }

                resultado = JsonConvert.DeserializeObject<int>(dados);

                if(resultado < 0)
                {
                    // On a negative reply, looks up which romaneio already holds the key so the
                    // message can name it. A lookup result of 0 falls back to the generic failure
                    // message.
                    int numeroRomaneio = BuscarNumeroRomaneio(chaveAcesso);

                    if(numeroRomaneio == 0)
                    {
                        Util.ExibeMensagem("Romaneio", "Não foi póssível adicionar a NF-e: " + chaveAcesso + ".");
                    }
                    else
                    {
                        Util.ExibeMensagem("Romaneio", "A NF-e: " + chaveAcesso + " já foi adicionada no romaneio: " + numeroRomaneio.ToString() + ".");
                    }
                    return 0;
                }

                if (resultado == 0)
                {
                    Util.ExibeMensagem("Romaneio", "Não foi póssível adicionar a NF-e: " + chaveAcesso + ".");
                    return 0;
                }

            }
            catch (Exception ex)
            {
                // Also catches exceptions rethrown by BuscarNumeroRomaneio. The method then
                // returns whatever resultado holds at that point.
                Util.ExibeMensagem("Romaneio", "Houve um erro ao adicionar a NF-e: " + chaveAcesso + "." + ex.Message);
            }

            return resultado;
        }

        /// <summary>
        /// Asks the server whether the invoice has been conferred. A reply of 0 means not
        /// conferred, and any other integer counts as conferred. Error replies and exceptions show
        /// a message and return false, which stops the insert in VerificaNfe.
        /// </summary>
        private bool VerificaNfeConferida(string chaveAcesso)
        {
            bool resultado = false;

            try
            {
                string acao = "Romaneio/VerificaNfeConferida?chaveAcesso=" + chaveAcesso.ToString();
                string dados = "";

                var task = new Task(() => dados = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result);
                task.Start();
                task.Wait();

                if (dados.IndexOf("Erro=") > 0)
                {
                    var erro = JsonConvert.DeserializeObject<string>(dados);
                    Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));

                    return false;
                }
                
                var retorno = JsonConvert.DeserializeObject<int>(dados);

                if (retorno == 0)
                {
                    Util.ExibeMensagem("Romaneio", "A NF-e bipada ainda não foi conferida. NF-e: " + chaveAcesso + ".");
                    return false;
                }

            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Romaneio", "Houve um erro ao adicionar a NF-e: " + chaveAcesso + "." + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the number of the romaneio that already contains the key, as an integer reply.
        /// An error reply gives 0. Exceptions are rethrown to InserirNfeRomaneio, which reports
        /// them.
        /// </summary>
        private int BuscarNumeroRomaneio(string chaveAcesso)
        {
            int resultado = 0;

            try
            {
                string acao = "Romaneio/BuscarNumeroRomaneio?chaveAcesso=" + chaveAcesso.ToString();
                string dados = "";

                var task = new Task(() => dados = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result);
                task.Start();
                task.Wait();

                if (dados.IndexOf("Erro=") > 0)
                {
                    var erro = JsonConvert.DeserializeObject<string>(dados);
                    Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));

                    return 0;
                }

                resultado = JsonConvert.DeserializeObject<int>(dados);
                
            }
            catch (Exception)
            {
                throw;
            }

            return resultado;
        }

        /// <summary>
        /// Removes the invoice from this romaneio on the server, and expects a JSON boolean. It
        /// returns true only on a true reply. Errors, false and exceptions each show a message.
        /// </summary>
        private bool ExcluirNfeRomaneio(string chaveAcesso)
        {
            bool resultado = false;

            try
            {
                string acao = "Romaneio/ExcluirNfeRomaneio?idRomaneio=" + _idRomaneio.ToString() + "&chaveAcesso=" + chaveAcesso.ToString();
                string dados = "";

                var task = new Task(() => dados = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result);
                task.Start();
                task.Wait();

                if (dados.IndexOf("Erro=") > 0)
                {
                    var erro = JsonConvert.DeserializeObject<string>(dados);
                    Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));

                    return resultado;
                }

                resultado = JsonConvert.DeserializeObject<bool>(dados);

                if (!resultado)
                {
                    Util.ExibeMensagem("Romaneio", "Não foi póssível remover a NF-e: " + chaveAcesso + ".");
                    return resultado;
                }

            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Romaneio", "Houve um erro ao remover a NF-e: " + chaveAcesso + "." + ex.Message);
            }

            return resultado;
        }

        /// <summary>
        /// Loads the romaneio header and items in one request. It fills the header labels and
        /// replaces _listaBean with the server's item list, then renders it through Listar. An
        /// error reply or an Id of 0 leaves the labels and the list as they were.
        /// </summary>
        private void DetalheRomaneio()
        {
            Classes.Romaneio objeto = new Classes.Romaneio();
            try
            {
                string acao = "Romaneio/DetalheRomaneio?idRomaneio=" + _idRomaneio.ToString() + "&idEnderecoExpedicao=" + _idEnderecoExpedicao.ToString();
                string dados = "";

                var task = new Task(() => dados = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result);
                task.Start();
                task.Wait();

                if (dados.IndexOf("Erro=") > 0)
                {
                    var erro = JsonConvert.DeserializeObject<string>(dados);
                    Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));
                    return;
                }

                objeto = JsonConvert.DeserializeObject<Classes.Romaneio>(dados);

                if (objeto.Id == 0)
                {
                    Util.ExibeMensagem("Romaneio", "Não foi póssível exibir os dados do romaneio.");
                    return;
                }

                _lblCabecalhoRomaneio.Text = "Romaneio: ";
                _lblRomaneio.Text = objeto.Id.ToString();
                _lblCabecalhoDataHora.Text = "Data/Hora: ";
                // DataHora arrives as text and is reformatted to day/month/year and 24-hour time.
                // If DateTime.Parse cannot read it, the catch below shows the load error and the
                // remaining labels and list are left unset.
                _lblDataHora.Text = DateTime.Parse(objeto.DataHora).ToString("dd/MM/yyyy HH:mm");
                _lblCabecalhoTransportadora.Text = "Transportadora: ";
                _lblTransportadora.Text = objeto.NomeTransportadora.ToString();
                _lblCabecalhoMotorista.Text = "Motorista: ";
                _lblMotorista.Text = objeto.NomeMotorista.ToString();
                _lblCabecalhoEnderecoExpedicao.Text = "End. de Expedição: ";
                _lblEnderecoExpedicao.Text = objeto.EnderecoExpedicao;

                // The page now holds the deserialized list itself rather than a copy, so later
                // adds and removes change that list.
                _listaBean = objeto.ListaItens;
                Listar();
                _txtCodigoBarras.Text = "";
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Romaneio", "Houve um erro ao exibir os dados do romaneio." + ex.Message);
            }
            return;
        }
    }
}
