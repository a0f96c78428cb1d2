/*
 * Runs the blind check ("conferência cega") screen for one pallet of a pre-saída. The operator
 * scans an EAN and enters lot, expiry and quantity, and each entry is checked against the
 * pre-saída's product list before it is sent to the server. The constructor loads the client
 * record synchronously, builds the counting view, the OK and Finalizar buttons and the product
 * list, and then calls Listar. Listar blocks while it fetches the pre-saída's products into
 * _lista, then queues Filtrar on the main thread to fill the visible list with the pallet's
 * products. OK validates the input, matches it against _lista, inserts the count and reloads
 * through Listar, while Finalizar is wired once, at construction, to finish either the pallet or
 * the whole check.
 */
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using AppWms.Paginas.Etiqueta;
using AppWms.Paginas.PreEntrada;
using FenreNix;
using FenreNix.Classes.Galrivan;
using FenreNix.Implementacoes.Mediators;
using FenreNix.Implementacoes.ViewsPersonalizadas;
using FenreNix.Paginas.Etiqueta;
using FenreNix.Paginas.Expedicao;
using FenreNix.Paginas.PreSaida;
using FenreNix.Ws;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.MaskedEntry;
using Xamarin.Forms.Xaml;

namespace AppWms.Paginas.PreSaida.ConferenciaCega
{
    public class ListaPreSaidaProdutoConferenciaCegaPage : BasePreSaidaPage
    {
        /// <summary>
        /// Holds every product of the pre-saída as loaded by Listar. OK matches scanned entries
        /// against this set, while the list view shows the pallet's products from Filtrar, so the
        /// two can differ.
        /// </summary>
        private ObservableCollection<PreSaidaProdutoGalrivan> _lista;
        private ListView _listView;
        private Entry _txtEan;
        private Entry _txtLote;
        private Entry _txtQuantidade;
        private PreSaidaGalrivan _preSaida;
        /// <summary>
        /// Pallet label identifier. It scopes the Conferidos query, the visible product list, each
        /// inserted count and the pallet finalization.
        /// </summary>
        private string _idEtiquetaPallet;
        private MaskedEntry _txtValidade;
        private int _idCliente;
        /// <summary>
        /// When true, Filtrar keeps only products with nothing conferred yet; the header button
        /// toggles it.
        /// </summary>
        private bool _exibirSomentePendentes;
        private ContagemProdutoView _contagemProdutoView;
        private Cliente _cliente;
        private Button _btnFinalizar;
        /// <summary>
        /// Passed unchanged to the pallet finalization call; nothing else on this page reads it.
        /// </summary>
        private bool _recontagem;
        /// <summary>
        /// Read each time the list template builds a cell, so the value Listar derives from the
        /// client setting decides whether lot and expiry labels are added. It starts true until the
        /// first Listar.
        /// </summary>
        private bool _visibilidadeLoteValidadeListaProdutos = true;

        public ListaPreSaidaProdutoConferenciaCegaPage(PreSaidaGalrivan preSaida, int idCliente, string idEtiquetaPallet, bool exibirSomentePendentes, bool recontagem = false)
        {
            Mediator.Configurar(OperacaoPreSaida.Conferencia, preSaida.SaidaCodigo, idCliente);
            Title = "Conferência Cega";
            _preSaida = preSaida;
            _idEtiquetaPallet = idEtiquetaPallet;
            _idCliente = idCliente;
            _exibirSomentePendentes = exibirSomentePendentes;
            _recontagem = recontagem;
            // Must run before the first Listar below, which dereferences _cliente to read the
            // client's display settings. It blocks the constructor until the client details have
            // arrived.
            CarregarDependencias();

            _lista = new ObservableCollection<PreSaidaProdutoGalrivan>();

            var toolbarItemProdutosConferidos = new ToolbarItem
            {
                Text = "Conferidos",
                Order = ToolbarItemOrder.Primary
            };
            // Fetches the counts already recorded for this pre-saída and pallet. An empty result
            // only shows a message; otherwise the list is handed to a new page. Any service
            // failure is shown with its message appended.
            toolbarItemProdutosConferidos.Clicked += async (sender, e) =>
            {
                try
                {
                    var listaConferenciaProdutoPreSaida = await PreSaidaConferenciaCegaWs.ListarConferenciasFeitasAsync(_preSaida.SaidaCodigo, _idEtiquetaPallet);

                    if (listaConferenciaProdutoPreSaida.Count == 0)
                    {
                        Util.ExibeMensagem("Conferidos", "Não há conferências feitas com esse pallet!");
                        return;
                    }

                    await Util.AdicionarPaginaNavegacao(new ListaPreSaidaConferenciasFeitasPage(_preSaida.SaidaCodigo, _preSaida.IdCliente, listaConferenciaProdutoPreSaida), false);
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", "Falha ao acessar itens conferidos! " + ex.Message);
                }
            };
            ToolbarItems.Add(toolbarItemProdutosConferidos);

            // The counting view owns the entry fields. The page keeps references to them so its
            // own handlers can read, clear and focus them.
            _contagemProdutoView = new ContagemProdutoView(_idCliente, false,
                false, false);
            _txtEan = _contagemProdutoView.TxtEan;
            _txtQuantidade = _contagemProdutoView.TxtQuantidade;
            _txtLote = _contagemProdutoView.TxtLote;
            _txtValidade = _contagemProdutoView.TxtValidade;
            // Each time the EAN field gets focus, lot and expiry are hidden. Unfocusing it runs
            // ValidaProduto, which moves focus to quantity only when the view identified a
            // product.
            _txtEan.Focused += (sender, e) =>
            {
                _txtValidade.IsVisible = false;
                _txtLote.IsVisible = false;
            };
            _txtEan.Unfocused += (sender, e) =>
            {
                ValidaProduto();
            };

            // Completing the lot moves focus to expiry after a 600 ms pause.
            _txtLote.Completed += async (sender, e) =>
            {
                await Task.Delay(600);
                _txtValidade.Focus();
            };

            var btnOk = new Button
            {
                Text = "OK",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Validates in a fixed order and stops at the first failure, each time showing a
            // message and refocusing the field at fault. The order is: product identified, product
            // id not zero, lot present when lot-controlled, a valid date when expiry-controlled,
            // then a positive quantity. Only after all of these is the entry matched against
            // _lista and sent.
            btnOk.Clicked += async (sender, e) =>
            {
                try
                {
                    if (!_contagemProdutoView.IdentificouProduto)
                    {
                        Util.ExibeMensagem("Consistência", "Informe o produto");
                        await Task.Delay(600);
                        _txtEan.Focus();
                        return;
                    }

                    string codigoBarras, lote, val;
                    // Trimming and removing "\n" turns an input such as " 789\n" into "789" before
                    // it is compared and sent.
                    codigoBarras = _txtEan.Text.Trim().Replace("\n", "");
                    lote = "";
                    if (!string.IsNullOrWhiteSpace(_txtLote.Text))
                    {
                        lote = _txtLote.Text.Trim().Replace("\n", "");
                    }

                    PreEntradaProdutoGalrivan dto = _contagemProdutoView.Produto;

                    if (dto.IdProduto == 0)
                    {
                        Util.ExibeMensagem("Consistência", "Não foi localizado nenhum produto com este código");
                        _txtEan.Text = "";
                        await Task.Delay(600);
                        _txtEan.Focus();
                        return;
                    }

                    if (dto.ProdutoControladoPorLote)
                    {
                        if (string.IsNullOrEmpty(_txtLote.Text))
                        {
                            Util.ExibeMensagem("Consistência", "É obrigatório informar o lote para produtos controlados por lote");
                            _txtLote.Text = "";
                            await Task.Delay(600);
                            _txtLote.Focus();
                            return;
                        }
                    }

                    // For lot-controlled products the lot is re-read with only a trim, so in that
                    // case embedded line breaks are kept.
                    if (dto.ProdutoControladoPorLote)
                    {
                        lote = _txtLote.Text.Trim();
                    }

                    val = "";
                    if (dto.ProdutoControladoPorValidade)
                    {
                        val = _txtValidade.Text.Trim().Replace("\n", "");
                    }
                    if (dto.ProdutoControladoPorValidade && !Util.CheckDate(val))
                    {
                        Util.ExibeMensagem("Consistência", "É obrigatório informar o validade para produtos controlados por validade");
                        await Task.Delay(600);
                        _txtValidade.Focus();
                        return;
                    }

                    // Once the date text has passed Util.CheckDate, the value that is sent and
                    // compared is taken from the view's parsed date in yyyy-MM-dd form, which is
                    // the same format used for list items below.
                    if (dto.ProdutoControladoPorValidade)
                    {
                        val = _contagemProdutoView.GetDataValidade().ToString("yyyy-MM-dd");
                    }

                    if (string.IsNullOrWhiteSpace(_txtQuantidade.Text))
                    {
                        Util.ExibeMensagem("Consistência", "Informe a quantidade do produto");
                        await Task.Delay(600);
                        _txtQuantidade.Focus();
                        return;
                    }


                    if (!Util.IsNumericPositivo(_txtQuantidade.Text))
                    {
                        Util.ExibeMensagem("Consistência", "Informe um número positivo no campo quantidade");
                        _txtQuantidade.Text = "";
                        await Task.Delay(600);
                        _txtQuantidade.Focus();
                        return;
                    }

                    // locConfs records that some item in _lista matches product, lot and expiry.
                    // locConf records that this first match has no separation on the current
                    // pallet. Only the first match is examined because of the break.
                    var locConfs = false;
                    var itemSaidaConf = new PreSaidaProdutoGalrivan();
                    var locConf = false;
                    for (int i = 0; i < _lista.Count; i++)
                    {
                        PreSaidaProdutoGalrivan item = _lista[i];
                        var loteVer = item.Lote;
                        // The list item's lot and expiry are blanked when the scanned product
                        // isn't controlled by them, so those fields take no part in the match.
                        if (!dto.ProdutoControladoPorLote)
                        {
                            loteVer = "";
                        }

                        var validadeVer = item.Validade.ToString("yyyy-MM-dd");
                        if (!dto.ProdutoControladoPorValidade)
                        {
                            validadeVer = "";
                        }

                        // The lot comparison ignores case, hyphens and slashes. A typed "ab-12/3"
                        // and a stored "AB123" both reduce to "AB123" and match.
                        if (item.IdProduto == dto.IdProduto && loteVer.ToUpper().Replace("-", "").Replace("/", "") ==
                            lote.ToUpper().Replace("-", "").Replace("/", "") &&
                            validadeVer == val)
                        {
                            locConfs = true;
                            locConf = !item.PalletsSeparacao.Contains(_idEtiquetaPallet);
                            break;
                        }
                    }

                    // The message names the fields that took part in the match, for example "EAN,
                    // Lote, Validade" for a product controlled by both lot and expiry.
                    var erroDataPrPalletType = "EAN";
                    if (!locConfs)
                    {
                        if (dto.ProdutoControladoPorLote)
                        {
                            erroDataPrPalletType += ", Lote";
                        }
                        if (dto.ProdutoControladoPorValidade)
                        {
                            erroDataPrPalletType += ", Validade";
                        }

                        Util.ExibeMensagem("Consistência", "Não foi localizado produto com este " +
                            erroDataPrPalletType + " para esta Pré-Saída.");
                        return;
                    }

                    // A product of the pre-saída that was not separated onto this pallet is
                    // refused here, before any server call.
                    if (locConf)
                    {
                        Util.ExibeMensagem("Divergência de Pallet", $"O produto com os dados {erroDataPrPalletType} não possui separação no pallet {_idEtiquetaPallet}!");
                        return;
                    }

                    // The quantity sent comes from the view's total rather than straight from the
                    // text field, which was only validated above.
                    var quantidade = _contagemProdutoView.GetQuantidadeTotal();

                    // On success, EAN, quantity and lot are cleared but expiry is left as typed,
                    // and Listar reloads both the pre-saída products and the pallet list. A false
                    // result leaves the fields untouched and shows nothing.
                    if (await PreSaidaConferenciaCegaWs.InsereConferenciaProdutoAsync(_preSaida.SaidaCodigo,
                        dto.IdProduto, codigoBarras, quantidade, lote, val, _idEtiquetaPallet))
                    {
                        Util.ExibeMensagem("Sucesso", "Conferência realizada com sucesso");
                        _txtEan.Text = "";
                        _txtQuantidade.Text = "";
                        _txtLote.Text = "";
                        Listar();
                        await Task.Delay(600);
                        _txtEan.Focus();
                    }

                }
                catch (Exception ex)
                {
                    // Server errors whose message contains the EAN-inconsistency marker are shown
                    // under the "Análise" title; every other exception is shown under "Erro".
                    if (ex.Message.Contains("Analise: Inconsistência de EAN"))
                    {
                        Util.ExibeMensagem("Análise", ex.Message);
                        return;
                    }
                    Util.ExibeMensagem("Erro", ex.Message);
                }
            };

            // Starts disabled. VerificarHabilitacaoFinalizacaoPallet enables it and attaches its
            // single Click handler at the end of the constructor.
            _btnFinalizar = new Button
            {
                Text = "Finalizar",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsEnabled = false
            };

            var stkEnderecoManualButtons = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    btnOk,
                    _btnFinalizar
                }
            };

            var lblRelacaoProdutos = new Label
            {
                Text = "Relação de Produtos",
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            };

            // The caption names the mode a tap will switch to, not the current one.
            var btnExibirTodos = new Button
            {
                FontSize = 10,
                Text = _exibirSomentePendentes ? "Exibir Todos" : "Exibir Somente Pendentes",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 40
            };

            // Flipping the flag and calling Listar reloads everything; the new filter applies when
            // Filtrar runs on the main thread.
            btnExibirTodos.Clicked += async (sender, e) =>
            {
                _exibirSomentePendentes = !_exibirSomentePendentes;
                btnExibirTodos.Text = _exibirSomentePendentes ? "Exibir Todos" : "Exibir Somente Pendentes";

                Listar();
            };

            _listView = new ListView
            {
                Header = new StackLayout
                {
                    Children = {
                        lblRelacaoProdutos,
                        btnExibirTodos
                    }
                },
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var lblProduto = new Label();
                    lblProduto.SetBinding(Label.TextProperty, "ProdutoApres");
                    lblProduto.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblEan = new Label();
                    lblEan.SetBinding(Label.TextProperty, "UnidadeEanApres");
                    lblEan.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblLote = new Label();
                    lblLote.SetBinding(Label.IsVisibleProperty, "LoteVisibleApress");
                    lblLote.SetBinding(Label.TextProperty, "LoteApres");
                    lblLote.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblValidade = new Label();
                    lblValidade.SetBinding(Label.IsVisibleProperty, "ValidadeVisibleApress");
                    lblValidade.SetBinding(Label.TextProperty, "ValidadeApres");
                    lblValidade.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var stackLayoutProdutoLoteValidade = new StackLayout
                    {
                        Padding = 5,
                        Orientation = StackOrientation.Vertical,
                        Children = { lblProduto, lblEan }
                    };

                    // Decided per cell from the current flag, so cells built after Listar follow
                    // the client's setting to hide lot and expiry.
                    if (_visibilidadeLoteValidadeListaProdutos)
                    {
                        stackLayoutProdutoLoteValidade.Children.Add(lblLote);
                        stackLayoutProdutoLoteValidade.Children.Add(lblValidade);
                    }

                    return new ViewCell
                    {
                        View = stackLayoutProdutoLoteValidade
                    };
                })
            };

            // The first load happens before ItemTapped is wired and before the page is shown.
            Listar();

            // A product without an EAN offers to generate a barcode instead of opening labels.
            // After a successful generation the list is reloaded and the user must tap again,
            // because the tapped item still has no EAN. Products with an EAN open the label list
            // for that product.
            _listView.ItemTapped += async (sender, e) =>
            {
                try
                {
                PreSaidaProdutoGalrivan dto = (PreSaidaProdutoGalrivan)e.Item;
                if (dto.Ean == null || dto.Ean == "")
                {
                    if (!await DisplayAlert("Código de Barras", "Este produto não possue código de barras cadastrado. Deseja que o sistema gere um código aleatório?", "Sim", "Não"))
                    {
                        return;
                    }
                    var resultado = await ImpressoraEtiquetaWs.GeraCodigoBarrasProduto(dto.IdProduto);
                    if (resultado)
                    {
                        Util.ExibeMensagem("Sucesso", "Código de Barras gerado com sucesso. Clique novamente sobre o produto para Imprimir a Etiqueta");
                        Listar();
                        return;
                    }
                    else
                    {
                        Util.ExibeMensagem("Erro", "Não foi possível gerar um código de barras aleatório para o produto. Informe ao administrador");
                        return;
                    }
                }
                await Util.AdicionarPaginaNavegacao(new ListarEtiquetaPorProduto(dto.IdProduto, ""), true);
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", ex.Message);
                }

            };

            var conteudoPagina = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            Content = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    _contagemProdutoView,
                    stkEnderecoManualButtons,
                    conteudoPagina
                }
            };

            VerificarHabilitacaoFinalizacaoPallet();
        }

        /// <summary>
        /// Runs the client lookup on the thread pool and waits for it, so the constructor continues
        /// only once _cliente is set. A failure surfaces from Wait as an exception in the
        /// constructor.
        /// </summary>
        private void CarregarDependencias()
        {
            var tskCarregamentoCliente = Task.Run(async () =>
            {
                _cliente = await ClienteWs.Detalhe(_idCliente);
            });
            tskCarregamentoCliente.Wait();
        }

        /// <summary>
        /// Both service calls run off the calling thread and are waited on in sequence. An
        /// exception in either, wrapped by Wait, is caught below and shown by ExibirExcecao,
        /// leaving _lista and the list settings as they were.
        /// </summary>
        private void Listar()
        {
            try
            {
                var listaProduto = new List<PreSaidaProdutoGalrivan>();

                Task tarefa = new Task(() =>
                {
                    listaProduto = PreSaidaConferenciaCegaWs.ListaPreSaidaProdutoConferenciaCegaAsync(_preSaida.SaidaCodigo).Result;
                });

                tarefa.Start();
                tarefa.Wait();

                List<PalletPreSaida> lista = null;

                Task tskListarParaExpedicao = Task.Run(async () =>
                {
                    lista = await PreSaidaConferenciaCegaWs.ListarPalletsComSeparacaoParaConferenciaAsync(_preSaida.SaidaCodigo);
                });
                tskListarParaExpedicao.Wait();

                // The client flags decide whether the product list is shown at all and, through
                // the template flag, whether cells show lot and expiry.
                _listView.IsVisible = !_cliente.OcultarListaProdutosConferenciaSaida;
                _visibilidadeLoteValidadeListaProdutos = !_cliente.OcultarLoteValidadeProdutosConferenciaSaida;
                _lista = new ObservableCollection<PreSaidaProdutoGalrivan>(listaProduto);

                // The inner lambda only queues Filtrar on the main thread and doesn't await it.
                // Wait therefore returns as soon as Filtrar is queued, and the list view fills
                // after Listar has returned.
                Task.Run(() =>
                {
                    MainThread.InvokeOnMainThreadAsync(Filtrar);
                }).Wait();
            }
            catch (Exception ex)
            {
                Util.ExibirExcecao(ex);
            }

        }

        /// <summary>
        /// The visible list comes from the pallet's products, not from _lista. With the pending
        /// filter on, an item whose QuantidadeConferida is 3 is dropped and one with 0 is kept. The
        /// Where is lazy, so it is evaluated when the list view enumerates its source. Errors are
        /// shown and leave the previous ItemsSource in place.
        /// </summary>
        private async Task Filtrar()
        {
            try
            {
                IEnumerable<PreSaidaProdutoGalrivan> lista = await PalletPreSaidaWs.ListaProdutosPalletConferencia(_idEtiquetaPallet);

                if (_exibirSomentePendentes)
                {
                    lista = lista.Where(prod => prod.QuantidadeConferida == 0);
                }

                _listView.ItemsSource = lista;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro ao listar", ex.Message);
            }
        }

        /// <summary>
        /// Returning true consumes the hardware back button, so this page is left only through
        /// navigation the page itself triggers, such as FinalizarPallet going back one page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Runs on every appearance, including returns from pushed pages, so the list is refetched
        /// each time. Focus goes to EAN only when that field is empty.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await Task.Delay(600);
            await MainThread.InvokeOnMainThreadAsync(Filtrar);

            if (string.IsNullOrEmpty(_txtEan.Text))
            {
                _txtEan.Focus();
            }
        }

        /// <summary>
        /// It is async void because the Unfocused handler calls it. Its exceptions are caught here
        /// because the caller cannot observe them.
        /// </summary>
        private async void ValidaProduto()
        {
            try
            {
                if (_contagemProdutoView.IdentificouProduto)
                {
                    await Task.Delay(600);
                    _txtQuantidade.Focus();
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Erro ao configurar página (ValidaProduto): " + ex.Message);
            }
        }

        /// <summary>
        /// Enables the button and attaches exactly one handler chosen by the server flag: pallet
        /// finalization when the flag is true, whole-check finalization otherwise. It is called
        /// once, so the choice stays fixed for the page's lifetime.
        /// </summary>
        private void VerificarHabilitacaoFinalizacaoPallet()
        {
            try
            {
                _btnFinalizar.IsEnabled = true;
                Task.Run(async () =>
                {
                    if (await PalletPreSaidaWs.FinalizacaoPalletHabilitada(_preSaida.SaidaCodigo))
                    {
                        _btnFinalizar.Clicked += FinalizarPallet;
                    }
                    else
                    {
                        _btnFinalizar.Clicked += FinalizarConferencia;
                    }
                }).Wait();
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao iniciar página: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops if the server reports a divergence, then asks for confirmation, then requires a
        /// positive whole number of volumes before anything is finalized.
        /// </summary>
        private async void FinalizarConferencia(object sender, EventArgs e)
        {
            try
            {
                if (await PreSaidaConferenciaCegaWs.VerificaDivergenciaConferenciaCegaAsync(_preSaida.SaidaCodigo))
                {
                    Util.ExibeMensagem("Finalização", "Não é possível finalizar a conferência, pois houve divergência. Informe o Analista.");
                    return;
                }
                if (!await DisplayAlert("Finalizar", "Tem certeza que deseja finalizar a conferência cega?", "Sim", "Não"))
                {
                    return;
                }

                uint qtdVolumes = 0;
                var qtdVolumesString = await Util.InputBox(Navigation, "Qtde. Volume", "Informe a quantidade de volumes para expedição:", "");

                if (qtdVolumesString == null || !Util.IsNumericInteiroPositivo(qtdVolumesString))
                {
                    Util.ExibeMensagem("Consistência", "Informe um número inteiro na quantidade de volumes e tente novamente.");
                    return;
                }

                // uint.Parse throws for a value beyond the uint range, such as 5000000000; that
                // exception reaches the outer catch and ExibirExcecao.
                qtdVolumes = uint.Parse(qtdVolumesString);
                if (qtdVolumes <= 0)
                {
                    Util.ExibeMensagem("Consistência", "Informe um número inteiro na quantidade de volumes maior que zero e tente novamente.");
                    return;
                }

                // An empty string means success; any other text is the server's reason and ends
                // the flow.
                var retorno = await PreSaidaConferenciaCegaWs.FinalizarConferenciaCegaAsync(_preSaida.SaidaCodigo, qtdVolumes);
                if (retorno != "")
                {
                    Util.ExibeMensagem("Conferência", retorno);
                    return;
                }

                await Util.ExibeMensagemAsync("Finalização", "Conferência Cega finalizada com sucesso");

                // For one specific database name, the flow stops after the success message and
                // skips effective-exit processing, printing and expedition.
                if (App.Logado.NomeBancoDadosApres.ToUpper() == "BD_DDSWMS_EVDERIA")
                {
                    return;
                }
                // A new mediator, configured the same way as the page's, processes the effective
                // exit before printing is offered.
                var preSaidaMediator = new PreSaidaMediator();
                preSaidaMediator.Configurar(OperacaoPreSaida.Conferencia, _preSaida.SaidaCodigo, _idCliente);
                await preSaidaMediator.ProcessarEfetivacaoSaidaReal();

                // Declining printing goes straight to the main menu. Accepting opens the volume
                // label page modally, and when that page disappears the user may add the pre-saída
                // to a pending expedition.
                if (!await DisplayAlert("Imprimir", "Deseja imprimir agora as etiquetas de expedição?", "Sim", "Não"))
                {
                    await Util.RetornarParaMenuPrincipal();
                    return;
                }

                var sprintEtq = new ImprimirEtiquetaVolumePage(_preSaida.SaidaCodigo);
                sprintEtq.Disappearing += async (sender2, e2) =>
                {
                    try
                    {
                    if (await DisplayAlert("Expedição", "Deseja incluir esse pedido em uma expedição?", "Sim", "Não"))
                    {
                        var lstExpdPend = await ExpedicaoWs.ListaPendente();
                        await Navigation.PushAsync(new ListaExpedicaoViaSeparacaoConferenciaPage(lstExpdPend, _preSaida, false));
                    }
                    }
                    catch (Exception ex2)
                    {
                        Util.ExibirExcecao(ex2);
                    }
                };
                await Navigation.PushModalAsync(sprintEtq);
            }
            catch (Exception ex)
            {
                Util.ExibirExcecao(ex);
            }
        }

        /// <summary>
        /// Asks for confirmation, then finalizes the pallet on the server with the recount flag
        /// given to the constructor.
        /// </summary>
        private async void FinalizarPallet(object sender, EventArgs e)
        {
            try
            {
                if (!await Util.ObterDecisaoUsuario("Verificação", "Deseja finalizar o pallet?", "Sim", "Não"))
                {
                    return;
                }

                var resultado = await PalletPreSaidaWs.FinalizarPalletConferencia(_idEtiquetaPallet, _recontagem);

                // An empty result means the pallet was finalized; any other text is a validation
                // message and keeps the user on this page.
                if (resultado != "")
                {
                    Util.ExibeMensagem("Validação", resultado);
                    return;
                }

                Util.ExibeMensagem("Concluído", "Pallet finalizado com sucesso!");
                // Leaves this page by going back one step, since the blocked back button gives no
                // other way out.
                await Util.VoltarPaginasNavegacao(1);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao finalizar pallet: " + ex.Message);
            }
        }
    }
}
