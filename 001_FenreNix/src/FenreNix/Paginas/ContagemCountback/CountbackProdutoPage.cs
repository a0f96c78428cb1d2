/*
 * A Xamarin.Forms page where the operator records counts for the one product of a countback and
 * then finishes it. The constructor takes the entry fields from a ContagemProdutoView built for
 * the countback's client, wires their events, and lays out that view, the Finalizar and Ok buttons
 * and a list of saved counts. Ok looks the barcode up through ProdutoWs, checks it against the
 * countback's product and its lot, validity and quantity rules, posts a CountbackContagem and
 * reloads the list. OnAppearing and swipe-deletes also reload the list from CountbackWs, each time
 * with a new collection assigned as ItemsSource.
 */
using FenreNix.Implementacoes.ViewsPersonalizadas;
using FenreNix.Models;
using FenreNix.Ws;
using AppWms.Classes.Galrivan;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FenreNix.Paginas.ContagemCountback
{
    public class CountbackProdutoPage : ContentPage
    {
        private Entry _txtEan;
        private Entry _txtLote;
        private Entry _txtQuantidade;
        private Xamarin.Forms.MaskedEntry.MaskedEntry _txtValidade;
        /// <summary>
        /// Supplies Codigo for every CountbackWs call, CodCliente for barcode lookups, and
        /// CodProduto, which every counted barcode must match.
        /// </summary>
        private Countback _countback;
        private ContagemProdutoView _contagemProdutoView;
        private ListView _listView;
        /// <summary>
        /// Replaced with a new collection on each reload rather than edited in place, so the list
        /// refreshes through the ItemsSource reassignment, not through change notifications.
        /// </summary>
        private ObservableCollection<CountbackContagem> _contagens;

        public CountbackProdutoPage(Countback countback)
        {
            Title = "Countback";
            _countback = countback;
            _contagemProdutoView = new ContagemProdutoView(_countback.CodCliente, false, true, false);

            var detalheProduto = _contagemProdutoView.Produto;
            // These are the embedded view's own controls, so anything that view writes into them
            // is read here directly.
            _txtEan = _contagemProdutoView.TxtEan;
            _txtQuantidade = _contagemProdutoView.TxtQuantidade;
            _txtLote = _contagemProdutoView.TxtLote;
            _txtValidade = _contagemProdutoView.TxtValidade;

            // Leaving the EAN field runs ValidaProduto, which may prefill or focus the quantity
            // once the embedded view has identified a product.
            _txtEan.Unfocused += delegate
            {
                ValidaProduto();
            };
            // Pressing Enter in the lot field hands focus to the quantity field after a 600 ms
            // pause.
            _txtLote.Completed += async delegate
            {
                await Task.Delay(600);
                _txtQuantidade.Focus();
            };

            var btnFinalizar = new Button { Text = "Finalizar", HorizontalOptions = LayoutOptions.FillAndExpand };
            btnFinalizar.Clicked += async delegate
            {
                try
                {
                    var financializar = await DisplayAlert("Atenção!", "Tem certeza que deseja finalizar essa contagem?", "Sim", "Não");
                    if (financializar)
                    {
                        // If the server rejects the count, the app root becomes CountbackValidacao
                        // and Finalizar is not called.
                        if (!await CountbackWs.ValidarContagem(_countback.Codigo))
                        {
                            Application.Current.MainPage = new NavigationPage(new CountbackValidacao(_countback));
                            return;
                        }

                        if (await CountbackWs.Finalizar(_countback.Codigo, false))
                        {
                            Util.ExibeMensagem("Sucesso", "Countback finalizado com sucesso!");
                        }
                        else
                        {
                            Util.ExibeMensagem("Aviso", "Ocorreu um erro finalizar o countback!");
                        }

                        // Reached after both a successful and a failed finalize, so the user
                        // leaves this page in either case.
                        Application.Current.MainPage = new NavigationPage(new MainPage());
                    }
                }
                catch (Exception ce)
                {
                    // An exception from the dialog or either web call only shows its message, and
                    // no navigation happens.
                    Util.ExibeMensagem("Erro", ce.Message);
                }
            };

            var btnOk = new Button { Text = "Ok", HorizontalOptions = LayoutOptions.FillAndExpand };
            btnOk.Clicked += async delegate
            {
                if (string.IsNullOrWhiteSpace(_txtEan.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    _txtEan.Focus();
                    return;
                }

                // Removes surrounding whitespace and any embedded line feeds a scanner may add,
                // e.g. "7891\n234 " becomes "7891234".
                string codigoBarras = _txtEan.Text.Trim().Replace("\n", "");

                if (String.IsNullOrWhiteSpace(codigoBarras))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    _txtEan.Focus();
                    return;
                }

                try
                {
                    PreEntradaProdutoGalrivan preEntradaProduto = await ProdutoWs.DetalhePorCodigoBarrasAsync(codigoBarras, _countback.CodCliente, 0);

                    // An IdProduto of zero or less means no product matched the barcode and falls
                    // through to the not-found message.
                    if (preEntradaProduto.IdProduto > 0)
                    {
                        // Only the product the countback was opened for may be counted; any other
                        // valid barcode is rejected.
                        if (preEntradaProduto.IdProduto != _countback.CodProduto)
                        {
                            Util.ExibeMensagem("Consistência", "Informe o produto solicitado no countback.");
                            _txtEan.Focus();
                            return;
                        }

                        // The lot is demanded only for lot-controlled products, and validity below
                        // only for validity-controlled ones whose masked text fails
                        // Util.CheckDate.
                        if (string.IsNullOrEmpty(_txtLote.Text) && preEntradaProduto.ProdutoControladoPorLote)
                        {
                            Util.ExibeMensagem("Consistência", "É obrigatório informar o lote para este produto");
                            _txtLote.Focus();
                            return;
                        }
                        if (_txtValidade == null || !Util.CheckDate(_txtValidade.Text))
                        {
                            if (preEntradaProduto.ProdutoControladoPorValidade)
                            {
                                Util.ExibeMensagem("Consistência", "É obrigatório informar a validade para este produto");
                                return;
                            }
                        }

                        if (string.IsNullOrWhiteSpace(_txtQuantidade.Text))
                        {
                            Util.ExibeMensagem("Consistência", "Informe a quantidade do produto");
                            _txtQuantidade.Focus();
                            return;
                        }

                        // Text that is not a positive number is cleared so the operator can type
                        // it again.
                        if (!Util.IsNumericPositivo(_txtQuantidade.Text))
                        {
                            Util.ExibeMensagem("Consistência", "Informe um número positivo no campo quantidade");
                            _txtQuantidade.Text = "";
                            _txtQuantidade.Focus();
                            return;
                        }

                        var quantidade = Convert.ToDouble(_txtQuantidade.Text.Trim());

                        // The typed amount counts packages: with QuantidadeUnidadePrincipal 12,
                        // typing 3 records 36; values of 1 or less keep the typed amount.
                        if (preEntradaProduto.QuantidadeUnidadePrincipal > 1)
                        {
                            quantidade *= preEntradaProduto.QuantidadeUnidadePrincipal;
                        }

                        // A blank validity is sent as it is; otherwise the text is parsed and sent
                        // as year-month-day. If the call returns false, nothing is shown and every
                        // field keeps its value.
                        if (await CountbackWs.AdicionarContagem(
                            new CountbackContagem
                            {
                                CodigoCountback = _countback.Codigo,
                                QtdContado = quantidade,
                                Lote = _txtLote.Text,
                                DataValidade = string.IsNullOrEmpty(_txtValidade.Text) ? _txtValidade.Text : Convert.ToDateTime(_txtValidade.Text).ToString("yyyy-MM-dd")
                            }))
                        {
                            // Only the quantity is cleared, so the EAN, lot and validity stay
                            // filled for counting the same batch again.
                            List<CountbackContagem> novaLista = await CountbackWs.BuscaCountbackContagens(_countback.Codigo);
                            _contagens = new ObservableCollection<CountbackContagem>(novaLista);
                            _listView.ItemsSource = _contagens;
                            _txtQuantidade.Text = string.Empty;
                            Util.ExibeMensagem("Sucesso", "Contagem adicionada!");
                        }
                    }
                    else
                    {
                        Util.ExibeMensagem("Consistência", "Não foi localizado produto com este código de barras");
                    }
                }
                catch (Exception ex)
                {
                    // Messages carrying the EAN inconsistency text are shown under an "Análise"
                    // title; every other failure is shown as "Erro".
                    if (ex.Message.Contains("Analise: Inconsistência de EAN"))
                    {
                        Util.ExibeMensagem("Análise", ex.Message);
                        return;
                    }

                    Util.ExibeMensagem("Erro", ex.Message);
                }
            };

            Label labelTitulo = new Label() { Text = "Dados do Produto", FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };

            var strProduto = $"Descrição: {_countback.DescricaoProduto}" + Environment.NewLine;
            strProduto += $"UM: {_countback.UnidadeMedidaProduto}" + Environment.NewLine;
            strProduto += $"Cliente: {_countback.NomeCliente}" + Environment.NewLine;
            // System balance, lots, validities and barcodes are shown only to admin users, and
            // each of the last three lines is added only when its text is not empty.
            if (Util.IsUserAdmin()) 
            {
                strProduto += $"Quantidade: {_countback.SaldoSistema}" + Environment.NewLine;
                strProduto += string.IsNullOrEmpty(_countback.Lotes) ? string.Empty : $"Lotes: {_countback.Lotes}" + Environment.NewLine;
                strProduto += string.IsNullOrEmpty(_countback.Validades) ? string.Empty : $"Validade: {_countback.Validades}" + Environment.NewLine;
                strProduto += string.IsNullOrEmpty(_countback.ListaEan) ? string.Empty : $"Códigos Barras: {_countback.ListaEan}";
            }

            Label labelProduto = new Label() { Text = strProduto, FontSize = 16, FontAttributes = FontAttributes.Bold };

            StackLayout stackButtonFinalizar = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
            stackButtonFinalizar.Children.Add(btnFinalizar);
            stackButtonFinalizar.Children.Add(btnOk);

            BindingContext = this;
            // _contagens is still null at this point; the rows first arrive in OnAppearing. The
            // product details are the list header, so they scroll with the rows.
            _listView = new ListView()
            {
                Header = labelProduto,
                ItemsSource = _contagens,
                HasUnevenRows = true,
                HeightRequest = 100,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label labelQtdContado = new Label();
                    // Each row binds to presentation properties of CountbackContagem for quantity,
                    // date and time, and lot with validity.
                    labelQtdContado.SetBinding(Label.TextProperty, "QtdContadoApres");
                    labelQtdContado.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    Label labelDtHrContagem = new Label();
                    labelDtHrContagem.SetBinding(Label.TextProperty, "DataHoraContagemApres");
                    labelDtHrContagem.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));


                    Label labelLoteData = new Label();
                    labelLoteData.SetBinding(Label.TextProperty, "LoteValidadeApres");
                    labelLoteData.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    StackLayout stack = new StackLayout()
                    {
                        Padding = new Thickness(0, 10, 0, 10),
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                            labelQtdContado,
                            labelDtHrContagem,
                            labelLoteData
                        },
                    };

                    SwipeView swipeView = new SwipeView
                    {
                        Content = stack,
                    };

                    SwipeItem swipeItem = new SwipeItem
                    {
                        Text = "Deletar",
                        BackgroundColor = System.Drawing.Color.LightCoral
                    };

                    // Binding to Codigo makes the swipe item's BindingContext the row's id rather
                    // than the row object, which the command converts to an int.
                    swipeItem.SetBinding(BindingContextProperty, "Codigo");

                    swipeItem.Command = new Command(async () =>
                    {
                        try
                        {
                        bool sucesso = false;
                        var id = Convert.ToInt32(swipeItem.BindingContext);
                        var confirmarDelete = await DisplayAlert("Atenção!", "Tem certeza que deseja excluir essa contagem?", "Sim", "Não");
                        if (confirmarDelete)
                        {
                            // After a confirmed delete the list is reloaded whether or not
                            // ExcluirContagem reported success; the success message appears only
                            // when it did.
                            sucesso = await CountbackWs.ExcluirContagem(id);

                            var novaLista = await CountbackWs.BuscaCountbackContagens(_countback.Codigo);
                            _contagens = new ObservableCollection<CountbackContagem>(novaLista);
                            _listView.ItemsSource = _contagens;
                        }

                        if (sucesso)
                        {
                            Util.ExibeMensagem("Sucesso", "A contagem foi excluída com sucesso!");
                        }
                        }
                        catch (Exception ex)
                        {
                            Util.ExibeMensagem("Erro", ex.Message);
                        }
                    });

                    swipeView.RightItems = new SwipeItems { swipeItem };

                    return new ViewCell { View = swipeView };
                })
            };

            var stackPrincipal = new StackLayout { Padding = 10 };
            stackPrincipal.Children.Add(_contagemProdutoView);
            stackPrincipal.Children.Add(stackButtonFinalizar);
            stackPrincipal.Children.Add(labelTitulo);
            stackPrincipal.Children.Add(_listView);

            var scrollPrincipal = new ScrollView { Content = stackPrincipal };
            Content = scrollPrincipal;
        }

        /// <summary>
        /// Consumes the hardware back button, so it does nothing on this page and the operator
        /// leaves through Finalizar.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Reloads the counts every time the page becomes visible; being async void, any load error
        /// must be caught here and is shown as a message.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            try
            {
                var listaContagens = await CountbackWs.BuscaCountbackContagens(_countback.Codigo);
                _contagens = new ObservableCollection<CountbackContagem>(listaContagens);
                _listView.ItemsSource = _contagens;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
            await Task.Delay(600);          
        }

        /// <summary>
        /// Runs as async void from the EAN Unfocused event, so its own catch is the only place its
        /// errors are reported.
        /// </summary>
        async void ValidaProduto()
        {
            try
            {
                // IdentificouProduto and Produto come from the embedded view; when no product was
                // identified, the quantity field is left untouched.
                if (_contagemProdutoView.IdentificouProduto)
                {
                    var detalheProduto = _contagemProdutoView.Produto;
                    // Waits 600 ms before touching the quantity field.
                    await Task.Delay(600);
                    // For the database named here the quantity is left empty and focused; for
                    // other databases a product with QuantidadeUnidadePrincipal above 1 gets one
                    // package pre-filled.
                    if (App.Logado.NomeBancoDados.ToUpper() != "BD_DDSWMS_TWELVE")
                    {
                        if (detalheProduto.QuantidadeUnidadePrincipal > 1)
                        {
                            // One package, which Ok multiplies by QuantidadeUnidadePrincipal.
                            _txtQuantidade.Text = "1";
                        }
                    }
                    else
                    {
                        _txtQuantidade.Focus();
                    }
                }
            }

            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", "Erro ao configurar página (ValidaProduto): " + e.Message);
            }
        }

    }
}
