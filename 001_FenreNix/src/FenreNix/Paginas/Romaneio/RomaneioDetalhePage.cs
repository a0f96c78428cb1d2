/*
 * Builds the page for one romaneio. On construction, DetalheRomaneio loads the header and the NF-e
 * items from the server into _listaBean, and Listar renders them and recomputes the volume totals.
 * A 44-character access key, typed into the hidden entry or read by the camera scanner, goes
 * through Adicionar into VerificaNfe. VerificaNfe either marks an NF-e already on the list as
 * fully read, or checks with the server that the NF-e was conferred and then inserts it. Each
 * server call builds a query path, runs Util.SendRequest on a worker task and blocks until it
 * returns. Deleting, signing and finalizing all work from _listaBean.
 */
using FenreNix.Classes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace FenreNix.Paginas.Romaneio
{
    public class RomaneioDetalhePage : ContentPage
    {
        Entry _txtBusca;
        Entry _txtCodigoBarras;
        /// <summary>
        /// Working list of the romaneio's NF-e items. DetalheRomaneio replaces it with the server's
        /// list, and add and delete change it in place. Totals, the signing check and the signing
        /// page all read it.
        /// </summary>
        List<RomaneioItem> _listaBean;
        /// <summary>
        /// Observable copy of _listaBean. Listar rebuilds it from scratch on every call, so changes
        /// made to it directly are lost on the next refresh.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<RomaneioItem> _lista;
        ListView _listView;
        Label _lblCabecalhoRomaneio;
        Label _lblRomaneio;
        Label _lblCabecalhoDataHora;
        Label _lblDataHora;
        Label _lblCabecalhoTransportadora;
        Label _lblTransportadora;
        Label _lblCabecalhoMotorista;
        Label _lblMotorista;
        Label _lblCabecalhoEnderecoExpedicao;
        Label _lblEnderecoExpedicao;
        Label _lblQtdVolumes;
        /// <summary>
        /// Romaneio id sent on every server call that reads or changes this romaneio.
        /// </summary>
        int _idRomaneio;
        /// <summary>
        /// Dispatch address id. It is sent when loading details and inserting NF-e, and passed on
        /// to the pages this one opens.
        /// </summary>
        int _idEnderecoExpedicao;
        Button btnAssinarRomaneio;

        /// <summary>
        /// Builds the whole layout and wires the handlers. It loads the server data
        /// (DetalheRomaneio) after the labels and list view exist, because that call writes into
        /// them, and only then assigns Content.
        /// </summary>
        public RomaneioDetalhePage(int idRomaneio, int idEnderecoExpedicao)
        {
            _idRomaneio = idRomaneio;
            _idEnderecoExpedicao = idEnderecoExpedicao;
            this.Title = "Romaneio: " + idRomaneio;
            this.BackgroundImageSource = "fundo.png";
            try
            {
                _listaBean = new List<RomaneioItem>();
                var toolbarInicio = new ToolbarItem { Text = "Menu", Order = ToolbarItemOrder.Primary };
                toolbarInicio.Clicked += async (sender, e) => {
                     // Replaces the application's root page with a fresh navigation stack, so this
                     // page and everything pushed before it are dropped, not popped.
                     Application.Current.MainPage = new NavigationPage(new MainPage());
                    };
                this.ToolbarItems.Add(toolbarInicio);

                // The entry is never shown. It acts as the buffer that both keyboard completion
                // and camera scans write the access key into before Adicionar reads it.
                _txtCodigoBarras = new Entry
                {
                    Placeholder = "Código de Barras NF-e...",
                    PlaceholderColor = Color.WhiteSmoke,
                    IsSpellCheckEnabled = false,
                    IsTextPredictionEnabled = false,
                    IsVisible = false
                };

                var btnAdicionar = new Button
                {
                    Text = "Adicionar NF-e"
                };

                btnAdicionar.Clicked += async (sender, e) =>
                {
                    await Navigation.PushAsync(new RomaneioAdicionarNfPage(_idRomaneio, _idEnderecoExpedicao));
                };

                // Completing the hidden entry adds the typed key with viaCamera false, so the
                // scanner is not reopened afterwards.
                _txtCodigoBarras.Completed += async (sender, e) =>
                {
                    await Adicionar(false);
                };

                // This local shadows the field of the same name. The button is visible only when
                // the company flag for driver signature is set.
                var btnAssinarRomaneio = new Button
                {
                    Text = "Assinar Romaneio",
                    IsVisible = App.Empresa.EmpresaHabilitadaAssinaturaMotorista
                };

                btnAssinarRomaneio.Clicked += async (sender, e) =>
                {
                   
                        // Opens the signing page only when the romaneio has NF-e and every one has
                        // all its volumes read. The page receives the live _listaBean list.
                        if (VerificaQtdNotas())
                        {
                            await Navigation.PushAsync(new RomaneioListaNFsMotoristaPage(_idRomaneio, _listaBean, _idEnderecoExpedicao));
                        }
                    
                };

                var btnFinalizarRomaneio = new Button
                {
                    Text = "Finalizar Romaneio"
                };

                // Finalizing needs the same volume check plus a yes/no confirmation before the
                // server is called.
                btnFinalizarRomaneio.Clicked += async (sender, e) =>
                {
                    if (VerificaQtdNotas())
                    {
                        if (await this.DisplayAlert("Aviso", "Deseja finalizar o romaneio?", "Sim", "Não"))
                        {
                            if (await Util.FinalizarRomaneio(_idRomaneio))
                            {
                                await this.DisplayAlert("Sucesso", "Romaneio finalizado com sucesso", "OK");
                                await Navigation.PushAsync(new RomaneioListaPage());
                            }
                            else
                            {
                                await this.DisplayAlert("Erro", "Não foi possível finalizar o romaneio.", "OK");
                                // On failure, a fresh instance of this page is pushed, which
                                // reloads the romaneio from the server instead of reusing the
                                // current state.
                                await Navigation.PushAsync(new RomaneioDetalhePage(_idRomaneio, _idEnderecoExpedicao));
                            }
                        }
                    }
                };

                // The text shown here is replaced by Listar's summary as soon as the data loads.
                _lblQtdVolumes = new Label
                {
                    TextColor = Color.White,
                    FontSize = 15,
                    Text = "Quantidade de Volumes: 0",
                    Padding = 5
                };

                _lblCabecalhoRomaneio = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
                _lblRomaneio = new Label { TextColor = Color.White, FontSize = 15 };
                _lblCabecalhoDataHora = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
                _lblDataHora = new Label { TextColor = Color.White, FontSize = 15 };
                var slCabecalho = new StackLayout()
                {
                 Orientation=StackOrientation.Horizontal,
                 Children=
                 {
                     _lblCabecalhoRomaneio,
                     _lblRomaneio,
                     _lblCabecalhoDataHora,
                     _lblDataHora
                 }
                };

                _lblCabecalhoTransportadora = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
                _lblTransportadora = new Label { TextColor = Color.White, FontSize = 15};
                var slCabecalho2 = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                 {
                     _lblCabecalhoTransportadora,
                     _lblTransportadora
                 }
                };

                _lblCabecalhoMotorista = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
                _lblMotorista = new Label { TextColor = Color.White, FontSize = 15 };
                var slCabecalho3 = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                 {
                     _lblCabecalhoMotorista,
                     _lblMotorista
                 }
                };

                _lblCabecalhoEnderecoExpedicao = new Label { TextColor = Color.White, FontSize = 15, FontAttributes = FontAttributes.Bold };
                _lblEnderecoExpedicao = new Label { TextColor = Color.White, FontSize = 15};
                var slCabecalho4 = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                 {
                     _lblCabecalhoEnderecoExpedicao,
                     _lblEnderecoExpedicao
                 }
                };

                // Negative spacing pulls the four header rows closer together.
                var slCabecalhoPrincipal = new StackLayout()
                {
                    Spacing = -3,
                    Children =
                    {
                      slCabecalho,
                      slCabecalho2,
                      slCabecalho3,
                      slCabecalho4
                    }
                };

                var slBf = new StackLayout
                {
                    Children =
                        {
                            _txtCodigoBarras
                        }
                };

                var slCPrincipalBip = new StackLayout
                {
                    Children =
                        {
                            slCabecalhoPrincipal,
                            slBf
                        }
                };

                // Each cell shows the item's bound presentation properties plus a delete button.
                // The list sits inside a ScrollView that expands to fill the remaining height.
                _listView = new ListView
                {
                    HasUnevenRows = true,
                    HeightRequest = 40,
                    ItemTemplate = new DataTemplate(() =>
                    {

                        Label lblNfeApres = new Label();
                        lblNfeApres.SetBinding(Label.TextProperty, "NfeApres");
                        lblNfeApres.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                        lblNfeApres.FontAttributes = FontAttributes.Bold;
                        lblNfeApres.TextColor = Color.White;

                        Label lblChaveAcessoApres = new Label();
                        lblChaveAcessoApres.SetBinding(Label.TextProperty, "ChaveAcessoApres");
                        lblChaveAcessoApres.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                        lblChaveAcessoApres.TextColor = Color.White;

                        Label lblQtdVolumesTotalApres = new Label();
                        lblQtdVolumesTotalApres.SetBinding(Label.TextProperty, "QtdVolumesTotalApres");
                        lblQtdVolumesTotalApres.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                        lblQtdVolumesTotalApres.TextColor = Color.White;

                        Label lblQtdVolumesLidosApres = new Label();
                        lblQtdVolumesLidosApres.SetBinding(Label.TextProperty, "QtdVolumesLidosApres");
                        lblQtdVolumesLidosApres.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                        lblQtdVolumesLidosApres.TextColor = Color.White;


                        var slLabels = new StackLayout
                        {
                            Spacing = -3,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children =
                            {
                                lblNfeApres,
                                lblChaveAcessoApres,
                                lblQtdVolumesTotalApres,
                                lblQtdVolumesLidosApres
                            }
                        };

                        var btnExcluir = new ImageButton
                        {
                            Source = "lixo48.png",
                            HorizontalOptions = LayoutOptions.End,
                            VerticalOptions = LayoutOptions.Start,
                            HeightRequest = 40,
                            WidthRequest = 40,
                            BackgroundColor = Color.Transparent            
                        };
                        // The access key travels to ExcluirClicked through CommandParameter, which
                        // is how the handler knows which item's button was pressed.
                        btnExcluir.SetBinding(Button.CommandParameterProperty, "ChaveAcesso");
                        btnExcluir.Clicked += ExcluirClicked;

                        var slPrincipal = new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            Padding = 5,
                            Children =
                            {
                                slLabels,
                                btnExcluir
                            }
                        };

                        return new ViewCell { View = slPrincipal };
                    })
                };

                _txtBusca = new Entry
                {
                    Placeholder = "filtrar...",
                    PlaceholderColor = Color.WhiteSmoke,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Keyboard = Keyboard.Numeric
                };
                // Each keystroke re-filters by NF-e number. Listar also assigns ItemsSource itself
                // and returns the same filtered sequence.
                _txtBusca.TextChanged += (sender, e) =>
                {
                    _listView.ItemsSource = Listar(_txtBusca.Text);
                };


                ScrollView scrView = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = _listView };

                DetalheRomaneio();

                var layout = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(10, 10, 10, 20),
                    Children = {
                    slCPrincipalBip,
                    _txtBusca,
                    _lblQtdVolumes,
                    scrView,
                    btnAdicionar,
                    btnAssinarRomaneio,
                    btnFinalizarRomaneio
                }
                };

                this.Content = layout;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the observable copy and shows the entries whose NF-e number contains the
        /// filter. A null or empty filter shows everything. It then rewrites the summary label,
        /// returning the filtered sequence.
        /// </summary>
        IEnumerable<RomaneioItem> Listar(string filtro = "")
        {
            try
            {
                _lista = new System.Collections.ObjectModel.ObservableCollection<RomaneioItem>(_listaBean);

                IEnumerable<RomaneioItem> lstFilter = _lista;

                if (!string.IsNullOrEmpty(filtro))
                {
                    // The filter is lazy: it is re-evaluated over _lista each time the list view
                    // enumerates it. Upper-casing both sides makes the match case-insensitive.
                    lstFilter = _lista.Where(m => m.NumeroNfe.ToString().ToUpper().Contains(filtro.ToUpper()));
                }

                _listView.ItemsSource = lstFilter;

                int qtdVolumes = 0;
                int qtdVolumesLido = 0;
                // Totals come from the full _listaBean, not the filtered view, so the summary does
                // not change while filtering. Example: items with 3/3 and 2/0 volumes (total/read)
                // give total 5, read 3, pending 2.
                for (int i = 0; i < _listaBean.Count; i++)
                {
                    qtdVolumes = qtdVolumes + (_listaBean[i].QtdVolumesTotal);
                    qtdVolumesLido = qtdVolumesLido + (_listaBean[i].QtdVolumesLidos);
                }

                // The note count is the unfiltered _lista count, so a filter that hides items
                // leaves this number unchanged.
                _lblQtdVolumes.Text = "Qtd. Notas: " + _lista.Count().ToString() + " / Qtd. Total Volumes: " + qtdVolumes.ToString() + Environment.NewLine +
                    "Qtd. Volumes Lidos: " + qtdVolumesLido.ToString() + " / Qtd. Volumes Pendentes: " + (qtdVolumes - qtdVolumesLido).ToString();

                return lstFilter;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Finds the first item with the pressed button's access key, deletes it on the server, and
        /// removes it locally only if the server reports success. It then refreshes with no filter,
        /// which shows every item again.
        /// </summary>
        public void ExcluirClicked(object sender, EventArgs e)
        {
            string chaveAcesso = (string)((ImageButton)sender).CommandParameter;

            if (_listaBean.Count > 0)
            {
                for (int i = 0; i < _listaBean.Count; i++)
                {
                    if (_listaBean[i].ChaveAcesso == chaveAcesso)
                    {
                        if (ExcluirNfeRomaneio(chaveAcesso))
                        {
                            // Removing by index inside the loop is followed at once by return, so
                            // the loop never continues over shifted indexes.
                            _listaBean.RemoveAt(i);
                            Listar("");
                            _txtCodigoBarras.Text = "";
                            return;
                        }
                    }
                }
            }
            // Reached when the list is empty, no key matched, or the server refused the deletion.
            // The entry is cleared in all of these cases.
            _txtCodigoBarras.Text = "";
        }

        /// <summary>
        /// Returns true only when the list has at least one item and every item's read count equals
        /// its total. The message names the first item that differs and its two counts.
        /// </summary>
        public bool VerificaQtdNotas()
        {
            if (_listaBean.Count > 0)
            {
                for (int i = 0; i < _listaBean.Count; i++)
                {
                    if (_listaBean[i].QtdVolumesLidos != _listaBean[i].QtdVolumesTotal)
                    {
                        Util.ExibeMensagem("Romaneio", "A Qtd. de Volumes Lidos está divergente da Qtd. Total de Volumes na NF-e" 
                            + _listaBean[i].NumeroNfe + Environment.NewLine + "Qtd. de Volumes Lidos: " + _listaBean[i].QtdVolumesLidos.ToString() + Environment.NewLine + "Qtd. Total de Volumes: " + _listaBean[i].QtdVolumesTotal.ToString());
                        return false;
                    }
                }
            }
            else
            {
                Util.ExibeMensagem("Romaneio", "Não é possível pois não possui NF-e's!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Pushes the scanner page and handles its first result only. The lido flag and
        /// IsScanning=false stop later callbacks from adding the same code twice.
        /// </summary>
        public async Task AtivarCameraAsync()
        {
            ZXingScannerPage scan = new ZXingScannerPage();
            await this.Navigation.PushAsync(scan);
            bool lido = false;
            scan.OnScanResult += (result) =>
            {
                if (lido)
                {
                    return;
                }
                lido = true;
                scan.IsScanning = false;
                // The scan callback is not guaranteed to run on the UI thread. Popping the page
                // and touching the entry are marshalled to the main thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopAsync();

                    // A result with null or empty text just closes the scanner without adding
                    // anything.
                    if (result != null && result.Text != null && result.Text != "")
                    {
                        _txtCodigoBarras.Text = result.Text;
                        // With viaCamera true, a successful add reopens the scanner, so scanning
                        // continues key after key until a read fails or is rejected.
                        await Adicionar(true);
                    }
                });
            };
        }

        /// <summary>
        /// Validates the key in the hidden entry and passes it to VerificaNfe. An empty entry is
        /// ignored silently, and a key whose trimmed length is not 44 is rejected and cleared.
        /// </summary>
        public async Task Adicionar(bool viaCamera)
        {
            if (string.IsNullOrEmpty(_txtCodigoBarras.Text))
            {
                return;
            }

            // 44 is the length of an NF-e access key. Only the trimmed length is checked, and the
            // untrimmed text is what gets sent on.
            if (_txtCodigoBarras.Text.Trim().Length != 44)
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
                        // The short pause lets the previous scanner page finish popping before a
                        // new one is pushed.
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
        /// Returns true when the key either completes an item already in the list or was inserted
        /// as a new item. It returns false when the key is already fully read, when it is not
        /// conferred, when the insert fails, or when an exception is caught.
        /// </summary>
        public bool VerificaNfe(string chaveAcesso)
        {
            try
            {
                //Verifica se a NF-e já passou pelo romaneio.
                if (_listaBean.Count > 0)
                {
                    for (int i = 0; i < _listaBean.Count; i++)
                    {
                        if (_listaBean[i].ChaveAcesso == chaveAcesso)
                        {
                            // Scanning an NF-e that is already on the romaneio counts as reading
                            // all of its remaining volumes at once; there is no per-volume
                            // increment.
                            if (_listaBean[i].QtdVolumesTotal == _listaBean[i].QtdVolumesLidos)
                            {
                                Util.ExibeMensagem("Romaneio", "Todos os volumes da NF-e " + chaveAcesso + " já foram lidos!");
                                return false;
                            }
                            else
                            {
                                if (AtualizarQtdVolumesLida(chaveAcesso))
                                {
                                    // The local count is set to the total only after the server
                                    // accepts the update, so the list matches the server's answer.
                                    _listaBean[i].QtdVolumesLidos = _listaBean[i].QtdVolumesTotal;
                                    Listar("");
                                    _txtCodigoBarras.Text = "";
                                    return true;
                                }
                            }
                        }
                    }
                }

                // From here the key is read from the entry's text rather than the chaveAcesso
                // parameter.
                if (VerificaNfeConferida(_txtCodigoBarras.Text))
                {
                    // A positive result is the NF-e's volume count on the server. Zero or less has
                    // already been reported to the user inside InserirNfeRomaneio.
                    int result = InserirNfeRomaneio(_txtCodigoBarras.Text);

                    if (result > 0)
                    {
                        RomaneioItem item = new RomaneioItem();

                        item.Id = 0;
                        // The NF-e access key layout puts the 3-digit series at offset 22 and the
                        // 9-digit number at offset 25. int.Parse drops the leading zeros, so
                        // "000012345" becomes "12345".
                        item.NumeroNfe = int.Parse(_txtCodigoBarras.Text.Substring(25, 9)).ToString();
                        item.SerieNfe = int.Parse(_txtCodigoBarras.Text.Substring(22, 3)).ToString();
                        item.ChaveAcesso = _txtCodigoBarras.Text;
                        item.QtdVolumesTotal = result;
                        // A newly inserted NF-e is recorded with every volume already read, so it
                        // never holds up signing or finalizing.
                        item.QtdVolumesLidos = result;

                        _listaBean.Add(item);
                        Listar("");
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
        /// Asks the server to mark every volume of the NF-e in this romaneio as read. It returns
        /// the server's boolean and shows a message on refusal, error text or exception.
        /// </summary>
        private bool AtualizarQtdVolumesLida(string chaveAcesso)
        {
            bool retorno = false;
            try
            {
                        string acao = "Romaneio/AtualizarQtdVolumesLidos?idRomaneio=" + _idRomaneio.ToString()
                         + "&chaveAcesso=" + chaveAcesso.ToString();

                        var resultado = "";

                        // The request runs on a pool thread and Wait blocks the caller until it
                        // finishes. An exception inside it reaches the catch below wrapped by
                        // Wait.
                        var task1 = new Task(() =>
                        {
                            resultado = Util.SendRequest(acao, App.UrlPrincipal,App.UrlPorta).Result;
                        });
                        task1.Start();
                        task1.Wait();
                        
                        // Error replies are deserialized as a JSON string, so the text starts with
                        // a quote and Erro= is found at index 1 or later. The "Erro=>" prefix is
                        // stripped before the message is shown.
                        if (resultado.IndexOf("Erro=") > 0)
                        {
                            string erro = JsonConvert.DeserializeObject<string>(resultado);
                            Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));
                            return retorno;
                        }

                        retorno = JsonConvert.DeserializeObject<bool>(resultado);
                        if (retorno == false)
                        {
                            Util.ExibeMensagem("Romaneio", "Não foi póssível atualizar a qtd. de volumes lidos na NF-e: " + chaveAcesso + ".");
                            return retorno;
                        }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Romaneio", "Houve um erro ao atualizar a qtd. de volumes lidos na NF-e: " + chaveAcesso + "." + ex.Message);
            }

            return retorno;
        }

        /// <summary>
        /// Adds the NF-e to this romaneio on the server and returns its volume count. It returns 0
        /// after a failure, an error reply or an exception.
        /// </summary>
        private int InserirNfeRomaneio(string chaveAcesso)
        {
            int retorno = 0;
            try
            {
                        string acao = "Romaneio/InserirNfeRomaneio?idRomaneio=" + _idRomaneio.ToString()
                            + "&chaveAcesso=" + chaveAcesso.ToString()
                            + "&idEnderecoExpedicao=" + _idEnderecoExpedicao.ToString();

                        var resultado = "";

                        var task1 = new Task(() =>
                        {
                            resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result;
                        });
                        task1.Start();
                        task1.Wait();

                        if (resultado.IndexOf("Erro=") > 0)
                        {
                            string erro = JsonConvert.DeserializeObject<string>(resultado);
                            Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));
                            return 0;
                        }

                        retorno = JsonConvert.DeserializeObject<int>(resultado);
                        // A negative reply means the insert was refused. BuscarNumeroRomaneio then
                        // finds which romaneio already holds the key so the message can name it; 0
                        // from that lookup falls back to the generic message.
                        if (retorno < 0)
                        {
                            int numeroRomaneio = BuscarNumeroRomaneio(chaveAcesso);

                            if (numeroRomaneio == 0)
                            {
                                Util.ExibeMensagem("Romaneio", "Não foi póssível adicionar a NF-e: " + chaveAcesso + ".");
                            }
                            else
                            {
                                Util.ExibeMensagem("Romaneio", "A NF-e: " + chaveAcesso + " já foi adicionada no romaneio: " + numeroRomaneio.ToString() + ".");
                            }

                            return 0;
                        }
                        else if(retorno == 0)
                        {
                            Util.ExibeMensagem("Romaneio", "Não foi póssível adicionar a NF-e: " + chaveAcesso + ".");
                            return 0;
                        }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Romaneio", "Houve um erro ao adicionar a NF-e: " + chaveAcesso + "." + ex.Message);
            }

            return retorno;
        }

        /// <summary>
        /// Asks the server whether the NF-e was already conferred. A reply of 0 means it was not,
        /// and a message is shown before returning false.
        /// </summary>
        private bool VerificaNfeConferida(string chaveAcesso)
        {
            try
            {
                        string acao = "Romaneio/VerificaNfeConferida?chaveAcesso=" + chaveAcesso.ToString();

                        var resultado = "";

                        var task1 = new Task(() =>
                        {
                            resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result;
                        });
                        task1.Start();
                        task1.Wait();

                        if (resultado.IndexOf("Erro=") > 0)
                        {
                            string erro = JsonConvert.DeserializeObject<string>(resultado);
                            Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));
                            return false;
                        }

                        int retorno = JsonConvert.DeserializeObject<int>(resultado);

                        if (retorno == 0)
                        {
                            Util.ExibeMensagem("Romaneio", "A NF-e bipada ainda não foi conferida. " + "NF-e: " + chaveAcesso + ".");
                            return false;
                        }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Romaneio", "Houve um erro ao adicionar a NF-e: " + chaveAcesso + "." + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Returns the number of the romaneio the server finds for the key, or 0 on an error reply.
        /// Exceptions are rethrown, so they reach InserirNfeRomaneio's catch.
        /// </summary>
        private int BuscarNumeroRomaneio(string chaveAcesso)
        {
            int numeroRomaneio = 0;
            try
            {
                        string acao = "Romaneio/BuscarNumeroRomaneio?chaveAcesso=" + chaveAcesso.ToString();

                        var resultado = "";

                        var task1 = new Task(() =>
                        {
                            resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result;
                        });
                        task1.Start();
                        task1.Wait();

                        if (resultado.IndexOf("Erro=") > 0)
                        {
                            string erro = JsonConvert.DeserializeObject<string>(resultado);
                            Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));
                            return 0;
                        }

                        numeroRomaneio = JsonConvert.DeserializeObject<int>(resultado);
            }
            catch (Exception)
            {

                throw;
            }

            return numeroRomaneio;
        }

        /// <summary>
        /// Removes the NF-e from this romaneio on the server and returns the server's boolean. It
        /// shows a message when the server refuses, returns error text or throws.
        /// </summary>
        private bool ExcluirNfeRomaneio(string chaveAcesso)
        {
            bool retorno = false;
            try
            {
                        string acao = "Romaneio/ExcluirNfeRomaneio?idRomaneio=" + _idRomaneio.ToString()
                            + "&chaveAcesso=" + chaveAcesso.ToString();

                        var resultado = "";

                        var task1 = new Task(() =>
                        {
                            resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result;
                        });
                        task1.Start();
                        task1.Wait();

                        if (resultado.IndexOf("Erro=") > 0)
                        {
                            string erro = JsonConvert.DeserializeObject<string>(resultado);
                            Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));
                            return retorno;
                        }

                        retorno = JsonConvert.DeserializeObject<bool>(resultado);
                        if (retorno == false)
                        {
                            Util.ExibeMensagem("Romaneio", "Não foi póssível remover a NF-e: " + chaveAcesso + ".");
                            return retorno;
                        }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Romaneio", "Houve um erro ao remover a NF-e: " + chaveAcesso + "." + ex.Message);
            }

            return retorno;
        }

        /// <summary>
        /// Loads the romaneio header and item list and fills the labels. It leaves them empty when
        /// the server returns error text, an Id of 0 or an exception.
        /// </summary>
        private void DetalheRomaneio()
        {
            Classes.Romaneio detalhe = new Classes.Romaneio();
            try
            {
                        string acao = "Romaneio/DetalheRomaneio?idRomaneio=" + _idRomaneio.ToString() + "&idEnderecoExpedicao=" + _idEnderecoExpedicao.ToString();

                        var resultado = "";

                        var task1 = new Task(() => 
                        {
                            resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result;
                        });
                        task1.Start();
                        task1.Wait();

                        if (resultado.IndexOf("Erro=") > 0)
                        {
                            string erro = JsonConvert.DeserializeObject<string>(resultado);
                            Util.ExibeMensagem("Alerta", erro.Replace("Erro=>", ""));
                            return;
                        }

                        detalhe = JsonConvert.DeserializeObject<Classes.Romaneio>(resultado);
                        if (detalhe.Id == 0)
                        {
                            Util.ExibeMensagem("Romaneio", "Não foi póssível exibir os dados do romaneio.");
                            return;
                        }

                        _lblCabecalhoRomaneio.Text = "Romaneio: ";
                        _lblRomaneio.Text = detalhe.Id.ToString();
                        _lblCabecalhoDataHora.Text = "Data/Hora: ";
                        // The server's date/time string is parsed with the device's culture, then
                        // shown as day/month/year hour:minute.
                        _lblDataHora.Text = DateTime.Parse(detalhe.DataHora).ToString("dd/MM/yyyy HH:mm");
                        _lblCabecalhoTransportadora.Text = "Transportadora: ";
                        _lblTransportadora.Text = detalhe.NomeTransportadora.ToString();
                        _lblCabecalhoMotorista.Text = "Motorista: ";
                        _lblMotorista.Text = detalhe.NomeMotorista.ToString();
                        _lblCabecalhoEnderecoExpedicao.Text = "End. de Expedição: ";
                        _lblEnderecoExpedicao.Text = detalhe.EnderecoExpedicao;
                        // The server list replaces _listaBean completely. Items added or removed
                        // locally before this call are not kept.
                        _listaBean = detalhe.ListaItens;
                        Listar();
                        _txtCodigoBarras.Text = "";
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Romaneio", "Houve um erro ao exibir os dados do romaneio." + ex.Message);
            }
        }
    }
}
