/*
 * Runs the count-check screen for one pre-entry. The operator identifies a product through a
 * ContagemProdutoView, enters lot, validity and quantity, and presses OK. The product is then
 * checked against the server's product detail and against this pre-entry's product list before the
 * count is sent to PreEntradaWs. The constructor blocks while loading the client, because Listar
 * reads that client to decide whether the list view is visible. Listar fills two collections:
 * _lista holds every product and is used for membership checks, and the list view shows only
 * products with nothing counted yet. FenreNix.App.ResultadoCalculadora and the
 * ListarAoExibirPagina flag carry state back from the pages this one opens, and OnAppearing acts
 * on both.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AppWms.Classes.Galrivan;
using Xamarin.Forms;
using Xamarin.Forms.MaskedEntry;
using AppWms.Ws;
using FenreNix;
using System.Threading.Tasks;
using AppWms.Classes;
using FenreNix.Implementacoes.ViewsPersonalizadas;
using FenreNix.Ws;

namespace AppWms.Paginas.PreEntrada
{
    public class ListaPreEntradaProdutoGalrivanPage : ContentPage
    {
        /// <summary>
        /// Holds every product of the pre-entry, including ones already counted, and is replaced on
        /// each Listar. The OK handler searches it to reject products that do not belong to this
        /// pre-entry, so it must not be swapped for the pending-only list.
        /// </summary>
        ObservableCollection<PreEntradaProdutoGalrivan> _lista;
        ListView _listView;
        Entry _txtEan;
        Entry _txtLote;
        MaskedEntry _txtValidade;
        Entry _txtQuantidade;

        int _codPreEntrada;
        int _idCliente;

        /// <summary>
        /// Set just before the conferences page is pushed, so that the next OnAppearing reloads the
        /// list once and then clears the flag.
        /// </summary>
        bool ListarAoExibirPagina;
        ContagemProdutoView prodView;
        /// <summary>
        /// Loaded by CarregarDependencias. Listar reads its OcultarListaProdutosConferenciaEntrada
        /// flag, so it must be assigned before the first Listar call or that read throws.
        /// </summary>
        AppWms.Classes.Cliente _cliente;
        public ListaPreEntradaProdutoGalrivanPage(int codPreEntrada, string identificadorPallet, int idCliente)
        {
            Title = "Conferência de Produtos";

            _codPreEntrada = codPreEntrada;
            _idCliente = idCliente;

            // Must stay ahead of the Listar call further down, because Listar dereferences
            // _cliente.
            CarregarDependencias();
            
            _lista = new ObservableCollection<PreEntradaProdutoGalrivan>();

            var toolBarItem = new ToolbarItem { Text = "Voltar", Order = ToolbarItemOrder.Secondary };
            // Pushes a freshly loaded pending pre-entry list page instead of popping this one. The
            // hardware back button does nothing here because OnBackButtonPressed returns true.
            toolBarItem.Clicked += async (sender, e) => {
                try
                {
                    var preEntradas = await PreEntradaWs.ListaPreEntradaConferenciaCegaPendenteAsync();
                    await Navigation.PushAsync(new ListaPreEntradaGalrivanPage(preEntradas));
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", ex.Message);
                }
            };
            this.ToolbarItems.Add(toolBarItem);

            var toolBarItemIdentificadorPallet = new ToolbarItem { Text = "Identificador de Pallet", Order = ToolbarItemOrder.Secondary };
            toolBarItemIdentificadorPallet.Clicked += async (sender, e) => {
                await Navigation.PushAsync(new PreEntradaIdentificacaoPalletGalrivanPage(codPreEntrada, idCliente));
            };
            this.ToolbarItems.Add(toolBarItemIdentificadorPallet);

            var toolBarCalculadora = new ToolbarItem { Text = "Calculadora", Order = ToolbarItemOrder.Secondary };
            // Resets the shared result to 0 so a value left over from an earlier calculation is
            // not reused. The quantity is copied here only if the modal push task has already
            // completed. OnAppearing also copies any positive result when this page reappears
            // after the modal closes.
            toolBarCalculadora.Clicked += (sender, e) => {
                FenreNix.App.ResultadoCalculadora = 0;
                if (Navigation.PushModalAsync(new AppWms.Paginas.Outros.CalculadoraPage()).IsCompleted)
                {
                    _txtQuantidade.Text = FenreNix.App.ResultadoCalculadora.ToString();
                }
            };
            this.ToolbarItems.Add(toolBarCalculadora);
            
            var toolBarItemLista = new ToolbarItem { Text = "Conferidos", Order = ToolbarItemOrder.Primary };
            // Loads the counts already recorded for this pre-entry. An empty result only shows a
            // message and keeps the operator on this page.
            toolBarItemLista.Clicked += async (sender, e) => {
                try
                {
                    var conferencias = await PreEntradaWs.ListarConferenciasFeitasAsync(_codPreEntrada);
                    if (conferencias.Count == 0)
                    {
                        Util.ExibeMensagem("Conferências", "Não há conferências feitas nessa Pré-Entrada!");
                        return;
                    }
                    // Raised before navigating so that returning from the conferences page
                    // refreshes the pending list, which may have changed there.
                    ListarAoExibirPagina = true;
                    await Navigation.PushAsync(new ListaPreEntradaConferenciasFeitas(_codPreEntrada, _idCliente, conferencias));
                }
                catch(Exception ex)
                {
                    Util.ExibeMensagem("Erro", $"Falha ao carregar conferências: {ex.ToString()}");
                }
            };
            this.ToolbarItems.Add(toolBarItemLista);
            
            // The view owns the input entries. Its fields are aliased into this page's fields so
            // that the handlers below can read, clear and focus them directly.
            prodView = new ContagemProdutoView(_idCliente, false, true, false);

            _txtEan = prodView.TxtEan;
            _txtQuantidade = prodView.TxtQuantidade;
            _txtLote = prodView.TxtLote;
            _txtValidade = prodView.TxtValidade;

            // When the EAN entry loses focus, ValidaProduto moves focus to the quantity entry if
            // the view has identified a product.
            _txtEan.Unfocused += new EventHandler<FocusEventArgs>((sender, e) => {
                ValidaProduto();
            });
            
            _txtLote.Completed += new EventHandler(async (sender, e) => {
                await Task.Delay(600);
                _txtValidade.Focus();
            });
            
            var btnOK = new Button
            {
                Text = "OK",
                WidthRequest = 100,
                HorizontalOptions = LayoutOptions.FillAndExpand

            };

            // Checks run in this order: EAN, quantity format, server product lookup, lot, validity
            // and shelf life, membership in _lista, lot confirmation, whole-number quantity, unit
            // conversion, insert. Each failing check shows a message and returns before anything
            // is inserted. A shelf-life warning is the exception: it records an analyst pending
            // item and lets the insert go ahead.
            btnOK.Clicked += new EventHandler(async (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtEan.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    _txtEan.Focus();
                    return;
                }

                // Trims outer whitespace and removes embedded line feeds, so " 789\n123 " becomes
                // "789123" before the lookup and the insert.
                var ean = _txtEan.Text.Trim().Replace("\n", "");

                if (string.IsNullOrWhiteSpace(ean))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    _txtEan.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(_txtQuantidade.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe a quantidade do produto");
                    _txtQuantidade.Focus();
                    return;
                }
                if (!Util.IsNumericPositivo(_txtQuantidade.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe um número positivo no campo quantidade");
                    _txtQuantidade.Text = "";
                    _txtQuantidade.Focus();
                    return;
                }
                
                // Sent with the insert. It becomes true only when the remaining days to expiry are
                // below the product's shelf life; the count is still recorded in that case.
                var pendenciaShelfLife = false;
                try
                {
                    var detalheProduto = await ProdutoWs.DetalhePorCodigoBarrasAsync(ean, idCliente, 0);

                    // An IdProduto of 0 or less is treated as "no product for this barcode" and
                    // handled in the else branch.
                    if (detalheProduto.IdProduto > 0)
                    {
                        if (detalheProduto.ProdutoControladoPorLote && string.IsNullOrWhiteSpace(_txtLote.Text))
                        {
                            Util.ExibeMensagem("Consistência", "Este produto é controlado por LOTE, portanto é necessário informá-lo");
                            _txtLote.Focus();
                            return;
                        }

                        // Both values stay empty strings unless filled below. A typed lot is kept
                        // even for products not controlled by lot, while validity is sent only for
                        // products controlled by validity.
                        string validade = ""; string lote = "";
                        if (!string.IsNullOrWhiteSpace(_txtLote.Text))
                        {
                            lote = _txtLote.Text.Trim().Replace("\n","");
                        }

                        if (detalheProduto.ProdutoControladoPorValidade)
                        {
                            if (!Util.CheckDate(_txtValidade.Text))
                            {
                                Util.ExibeMensagem("Consistência", "Este produto é controlado por VALIDADE, portanto é necessário informá-la");
                                _txtValidade.Focus();
                                return;
                            }

                            DateTime dataValidade = Util.ConverteDate(_txtValidade.Text);

                            // Compares against the server's date rather than the device clock. A
                            // validity equal to today's server date is accepted, and only earlier
                            // dates are rejected.
                            var data = await Util.DataHoraServidor();
                            if (dataValidade.Date < data.Date)
                            {
                                Util.ExibeMensagem("Consistência", "A validade do produto não pode estar vencida");
                                return;
                            }

                            // This yyyy-MM-dd string is the form passed to the insert call.
                            validade = dataValidade.ToString("yyyy-MM-dd");

                            if(detalheProduto.QuantidadeShelfLife > 0)
                            {
                                // Whole-day difference between the two dates, for example 10 when
                                // the validity is ten days after the server date. With a
                                // QuantidadeShelfLife of 30, 10 < 30 flags the pending item. A
                                // shelf life of 0 skips this check entirely.
                                var qtdeRestanteValidadade = (dataValidade.Date - data.Date).TotalDays;
                                if(qtdeRestanteValidadade < detalheProduto.QuantidadeShelfLife)
                                {
                                    pendenciaShelfLife = true;

                                    Util.ExibeMensagem("Consistência",
                                        "A quantidade de dias para vencimento está em conflito com o SHELF LIFE informado para este produto. Segregá-lo para posterior verificação do Analista");

                                    // Records a pending item for the analyst on the server. The
                                    // handler does not return afterwards, so the count continues
                                    // to be inserted with pendenciaShelfLife set to true.
                                    await PreEntradaWs.GeraPendenciaAnalista(_codPreEntrada, $@"Pendência de Shelf lite. Produto {detalheProduto.CodProduto}-{detalheProduto.DescricaoProduto}. Qtde. Dias para o Vencimento: {qtdeRestanteValidadade} " +
                                        $@" Qtde. Dias Shelf Life:{detalheProduto.QuantidadeShelfLife.ToString()}");
                                }
                            }
                        }

                        //verifica se existe a palavra do codigo na lista que o recebimento bate.
                        var encontrouCodigoNaLista = false;

                        // Compares by IdProduto against the full list, so a product that is
                        // already counted still passes and can be counted again.
                        for (int x = 0; x < _lista.Count; x++)
                        {
                            if (detalheProduto.IdProduto == _lista[x].IdProduto)
                            {
                                encontrouCodigoNaLista = true;
                                break;
                            }
                        }


                        if (!encontrouCodigoNaLista)
                        {
                            Util.ExibeMensagem("Consistência", "Este produto não está na lista da Pré-Entrada");
                            _txtEan.Focus();
                            return;
                        }

                        if(detalheProduto.ProdutoControladoPorLote)
                        {
                            //verifica se o lote existe no da pré-entrada se não fizer uma confirmação
                            var existeLote = await PreEntradaWs.VerificaLoteExistenteConferenciaCega(_codPreEntrada, detalheProduto.IdProduto, lote);
                            if (!existeLote)
                            {
                                var loteConferido = await Util.InputBox(Navigation, "Lote", "Informe o lote novamente:", "");

                                if (loteConferido == null || loteConferido == "")
                                {
                                    return;
                                }


                                // The comparison ignores case, hyphens and slashes, so "ab-12/3"
                                // matches "AB123". On a match the original typed lot is kept and
                                // the flow continues. Otherwise the re-entered lot is checked on
                                // the server: if found it replaces the lot, and if not the lot
                                // field is cleared and the insert is aborted.
                                if (loteConferido.ToUpper().Replace("-", "").Replace("/", "") != lote.ToUpper().Replace("-", "").Replace("/", ""))
                                {
                                    var existeLote2 = await PreEntradaWs.VerificaLoteExistenteConferenciaCega(_codPreEntrada, detalheProduto.IdProduto, loteConferido);

                                    if (!existeLote2)
                                    {
                                        Util.ExibeMensagem("Lote", "Lote divergente. Informe o analista.");
                                        _txtLote.Text = "";
                                        _txtLote.Focus();
                                        return;
                                    }
                                    else
                                    {
                                        lote = loteConferido;
                                        _txtLote.Text = loteConferido;
                                    }
                                }
                            }
                        }

                        // Stricter than the earlier positive-number check: the quantity must be a
                        // positive whole number at this point.
                        if (!Util.IsNumericInteiroPositivo(_txtQuantidade.Text))
                        {
                            Util.ExibeMensagem("Validação", "Verifique a quantidade!");
                            return;
                        }

                        var qtde = Convert.ToDouble(_txtQuantidade.Text.Trim());
                        // Converts the entered count into the main unit. For example, 3 entered
                        // with QuantidadeUnidadePrincipal 12 is sent as 36, while values of 0 or 1
                        // leave the count unchanged.
                        if(detalheProduto.QuantidadeUnidadePrincipal > 1)
                        {
                            qtde = qtde * detalheProduto.QuantidadeUnidadePrincipal;
                        }

                        // Only a true result clears the inputs and reloads the list so the counted
                        // product leaves the pending view. A false result shows no message and
                        // keeps the inputs as typed.
                        if (await PreEntradaWs.InsereConferenciaProdutoPreEntradaAsync(codPreEntrada, detalheProduto.IdProduto, ean, qtde, lote, validade, identificadorPallet, pendenciaShelfLife))
                        {
                            Util.ExibeMensagem("Sucesso", "Conferência realizada com sucesso");
                            _txtEan.Text = "";
                            _txtLote.Text = "";
                            _txtQuantidade.Text = "";
                            _txtValidade.Text = "";

                            Listar();
                            _txtEan.Focus();
                        }
                    }
                    else
                    {
                        Util.ExibeMensagem("Consistência", "Não foi localizado produto com este código de barras!");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    //verifica se a mensagem que veio no erro é de inconsistencia de ean e exibe diferente
                    if(ex.Message.Contains("Analise: Inconsistência de EAN"))
                    {
                        // Server errors carrying this text are shown under the "Análise" title
                        // instead of "Erro".
                        Util.ExibeMensagem("Análise", ex.Message);
                        return;
                    }
                    Util.ExibeMensagem("Erro", ex.Message);
                }

            });

            var btnFinalizar = new Button
            {
                Text = "Finalizar",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // Only the user the server reports as the main counter for this pre-entry may
            // finalize. The server returns an empty message on success, and any other text is
            // shown as the pending reason while the operator stays on this page.
            btnFinalizar.Clicked += new EventHandler(async (sender, e) =>
            {
              try
              {
                var usuario = await PreEntradaWs.VerificaUsuarioPrincipalConferencia(_codPreEntrada);

                if(usuario == FenreNix.App.Logado.CodUsuario)
                {
                    var mensagem = await PreEntradaWs.FinalizarConferenciaCegaPreEntradaAsync(_codPreEntrada);
                    if (mensagem == "")
                    {
                        Util.ExibeMensagem("Sucesso", "Conferência Cega finalizada com sucesso");

                        var preEntradas = await PreEntradaWs.ListaPreEntradaConferenciaCegaPendenteAsync();

                        // After success, a freshly loaded pending pre-entry list page is pushed,
                        // as the Voltar item does.
                        await Navigation.PushAsync(new ListaPreEntradaGalrivanPage(preEntradas));
                    }
                    else
                    {
                        Util.ExibeMensagem("Pendência", mensagem);
                    }
                }
                else
                {
                    Util.ExibeMensagem("Consistência", "Somente o Conferente principal poderá realizar a finalização da conferência");
                }
              }
              catch (Exception ex)
              {
                  Util.ExibeMensagem("Erro", ex.Message);
              }
            });

            var stckAcaoes = new StackLayout
            {
                Padding = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    btnOK,btnFinalizar
                }
            };

            var lblListHeader = new Label
            {
                Text = "Relação de Produtos Pendentes",
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            };

            // Rows bind ProdutoApres and UnidadeApres of PreEntradaProdutoGalrivan. ItemsSource is
            // set only by Listar.
            this._listView = new ListView
            {
                Header = new StackLayout
                {
                    Children = { lblListHeader }
                },
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var descricao = new Label();
                    descricao.SetBinding(Label.TextProperty, "ProdutoApres");
                    descricao.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));


                    var unidade = new Label();
                    unidade.SetBinding(Label.TextProperty, "UnidadeApres");
                    unidade.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));


                    return new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(0, 10),
                            Orientation = StackOrientation.Vertical,
                            Children =
                            {
                                descricao,
                                unidade
                            }
                        }
                    };
                })
            };

            // The first load happens here, after _listView exists and _cliente was loaded by
            // CarregarDependencias.
            Listar();

            // A product without an EAN first needs a generated barcode. After a successful
            // generation the list is reloaded so the tapped item carries its new EAN, and a second
            // tap opens the label listing for that product.
            _listView.ItemTapped += new System.EventHandler<ItemTappedEventArgs>(async (object sender, ItemTappedEventArgs e) =>
            {
                try
                {
                    var item = (PreEntradaProdutoGalrivan)e.Item;

                    if(string.IsNullOrEmpty(item.Ean))
                    {
                        var gerarAutomaticamente = await DisplayAlert("Código de Barras", "Este produto não possue código de barras cadastrado. Deseja que o sistema gere um código aleatório?", "Sim", "Não");
                        if (!gerarAutomaticamente)
                            return;

                        if(await ImpressoraEtiquetaWs.GeraCodigoBarrasProduto(item.IdProduto))
                        {
                            Util.ExibeMensagem("Sucesso", "Código de Barras gerado com sucesso. Clique novamente sobre o produto para Imprimir a Etiqueta");
                            Listar();
                            return;
                        }

                        Util.ExibeMensagem("Erro", "Não foi possível gerar um código de barras aleatório para o produto. Informe ao administrador");
                        return;
                    }

                    var preEntrada = await PreEntradaWs.DetalheAsync(_codPreEntrada);
                    await Util.AdicionarPaginaNavegacao(new FenreNix.Paginas.Etiqueta.ListarEtiquetaPorProduto(item.IdProduto, ""), true);
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", $"Falha ao imprimir etiqueta! {ex.Message}");
                }
            });

            var listScrollPesagens = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            var stackPage = new StackLayout
            {
                Padding = 10,

                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    prodView, stckAcaoes, listScrollPesagens
                }
            };


            Content = stackPage;
        }

        /// <summary>
        /// Runs the client lookup on a thread-pool thread and blocks the constructor until it
        /// finishes. A failure surfaces from Wait as an AggregateException and aborts page
        /// construction.
        /// </summary>
        private void CarregarDependencias()
        {
            Task.Run(async () =>
            {
                _cliente = await FenreNix.Ws.ClienteWs.Detalhe(_idCliente);
            }).Wait();
            
        }

        protected override bool OnBackButtonPressed()
        {
            return true; //returning true will disable back button allowing current screen to remain open
        }

        /// <summary>
        /// Waits 600 ms, then gives precedence to a positive calculator result: it fills the
        /// quantity and resets the shared value to 0. Otherwise it focuses the EAN entry only when
        /// that entry is empty. The list reload is independent of both branches.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            
            await Task.Delay(600);

            if (FenreNix.App.ResultadoCalculadora > 0)
            {
                _txtQuantidade.Text = FenreNix.App.ResultadoCalculadora.ToString();
                FenreNix.App.ResultadoCalculadora = 0;
            }

            else if (String.IsNullOrWhiteSpace(_txtEan.Text))
            {
                _txtEan.Focus();
            }

            if (ListarAoExibirPagina)
            {
                ListarAoExibirPagina = false;
                Listar();
            }
        }
        
       
        /// <summary>
        /// Blocks the calling thread while the product list is fetched on a thread-pool thread. A
        /// failure from the web call surfaces through Wait and is rethrown unchanged to the caller.
        /// Visibility follows the client's flag. The view shows only products with
        /// QuantidadeConferida equal to 0, while _lista keeps all of them.
        /// </summary>
        void Listar()
        {
            try
            {
                List<PreEntradaProdutoGalrivan> listaProduto = new List<PreEntradaProdutoGalrivan>();

                var task = new Task(() => listaProduto = PreEntradaWs.ListaPreEntradaProdutoAsync(_codPreEntrada).Result);
                task.Start();
                task.Wait();

                _listView.IsVisible = !_cliente.OcultarListaProdutosConferenciaEntrada;
                _lista = new ObservableCollection<PreEntradaProdutoGalrivan>(listaProduto);
                var listaPendente = listaProduto.Where(p => p.QuantidadeConferida == 0).ToList();
                _listView.ItemsSource = listaPendente;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The product is read and discarded, so an exception from the view's Produto getter is
        /// reported here instead of moving focus. Focus goes to quantity only when the view says it
        /// identified a product.
        /// </summary>
        async void ValidaProduto()
        {
            try
            {
                if (prodView.IdentificouProduto)
                {
                    var _ = prodView.Produto;
                    _txtQuantidade.Focus();
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", $"Erro ao configurar página (ValidaProduto): {ex.Message}");
                return;
            }
        }
    }
}
