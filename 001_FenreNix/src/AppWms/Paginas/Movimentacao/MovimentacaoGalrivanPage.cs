/*
 * Shows the products stored at one origin warehouse position and sends a chosen product and
 * quantity on to a destination page. The constructor builds the screen around a
 * ContagemProdutoView and starts an unawaited load of the position's products into _lista, which
 * also works out a single client id for the view. BuscaProduto, run by the OK button, checks the
 * scanned or typed code, batch, expiry and quantity. It matches them against _lista, checks
 * available stock and any open inventory, then pushes the destination page. A match can only
 * succeed once the load has replaced _lista, because the constructor leaves it empty.
 */
using FenreNix;
using FenreNix.Implementacoes.ViewsPersonalizadas;
using FenreNix.Paginas.Etiqueta;
using FenreNix.Ws;
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using static FenreNix.Util;

namespace AppWms.Paginas.Movimentacao
{
    public class MovimentacaoGalrivanPage : ContentPage
    {
        Entry _txtCodigoBarras;
        Entry _txtQuantidade;
        ListView _listView;
        /// <summary>
        /// Origin position code; it goes to both destination pages and is the key used to load the
        /// product list.
        /// </summary>
        int _codigoOrigem;
        string _galpaoOrigem;
        string _ruaOrigem;
        string _fileiraOrigem;
        string _blocoOrigem;
        string _nivelOrigem;
        /// <summary>
        /// Client of every product at the position, or 0 when they belong to different clients;
        /// ListarProdutoEnderecoAsync sets it and the open-inventory check reads it.
        /// </summary>
        int _idCliente;
        private Entry _txtLote;
        private Xamarin.Forms.MaskedEntry.MaskedEntry _txtValidade;
        private ContagemProdutoView _contagemProdutoView;
        /// <summary>
        /// Source for both the list view and the match in BuscaProduto; the load assigns a new
        /// collection here rather than adding to this one.
        /// </summary>
        private ObservableCollection<ProdutoMovimentacao> _lista;
        private Label LblQtdTotal;

        public MovimentacaoGalrivanPage(int codigoOrigem, string galpaoOrigem, string ruaOrigem, string fileiraOrigem, string blocoOrigem, string nivelOrigem)
        {
            this.Title = "Movimentação";
            this._lista = new ObservableCollection<ProdutoMovimentacao>();
            this._codigoOrigem = codigoOrigem;
            this._galpaoOrigem = galpaoOrigem;
            this._ruaOrigem = ruaOrigem;
            this._fileiraOrigem = fileiraOrigem;
            this._blocoOrigem = blocoOrigem;
            this._nivelOrigem = nivelOrigem;
            // Starts at 0 so the counting view is built without a client; the load later passes
            // the real value through AlterarIdCliente.
            this._idCliente = 0;

            ToolbarItem tbMenu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Secondary
            };
            tbMenu.Clicked += async (sender, e) =>
            {
                // Replaces the whole navigation stack with a fresh main page instead of pushing
                // onto it, so Back cannot return here.
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };
            ToolbarItems.Add(tbMenu);

            ToolbarItem tbCarregar = new ToolbarItem
            {
                Text = "Mov. Posição",
                Order = ToolbarItemOrder.Secondary
            };
            tbCarregar.Clicked += async (sender, e) =>
            {
                // Opens a destination page with only the origin code, with no product or quantity
                // chosen.
                await AdicionarPaginaNavegacao(new MovimentacaoEnderecoDestinoMovCompletaGalrivanPage(codigoOrigem), false);
            };
            ToolbarItems.Add(tbCarregar);

            Label lblOrigem = new Label
            {
                Text = "Origem: ",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };

            // Breadcrumb such as "A > 01 > 02 > 03 > 04"; the trailing newline adds an empty line
            // under it.
            Label lblEnd = new Label
            {
                Text = _galpaoOrigem + " > " + _ruaOrigem + " > " + _fileiraOrigem + " > " + _blocoOrigem + " > " + _nivelOrigem + Environment.NewLine,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };

            _contagemProdutoView = new ContagemProdutoView(_idCliente, false, false, false);
            // The page keeps the view's inner entries so BuscaProduto can read, fill and clear
            // them directly.
            _txtCodigoBarras = _contagemProdutoView.TxtEan;
            _txtQuantidade = _contagemProdutoView.TxtQuantidade;
            _txtLote = _contagemProdutoView.TxtLote;
            _txtValidade = _contagemProdutoView.TxtValidade;

            // Focusing the barcode entry clears and hides batch and expiry, so values from the
            // previous product are not reused in the next lookup.
            _txtCodigoBarras.Focused += (sender, e) =>
            {
                _txtLote.Text = "";
                _txtValidade.Text = "";
                _txtValidade.IsVisible = false;
                _txtLote.IsVisible = false;
            };
            // Leaving the barcode entry moves focus to quantity, but only when the counting view
            // has identified the product.
            _txtCodigoBarras.Unfocused += (sender, e) =>
            {
                ValidaProduto();
            };

            Button btnOk = new Button
            {
                Text = "OK",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            btnOk.Clicked += async (sender, e) =>
            {
                BuscaProduto();
            };

            Button btnAvancar = new Button
            {
                Text = "Avançar",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            btnAvancar.Clicked += async (sender, e) =>
            {
            };

            StackLayout slButtons = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = {
                    btnOk
                }
            };


            // Each row binds to ProdutoMovimentacao properties by name; a renamed property leaves
            // its label blank, because Xamarin.Forms bindings fail silently.
            _listView = new ListView
            {
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label lblNome = new Label();
                    lblNome.SetBinding(Label.TextProperty, "ProdutoApres");
                    lblNome.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));

                    Label lblOperador = new Label();
                    lblOperador.SetBinding(Label.TextProperty, "LoteValidadeApres");
                    lblOperador.SetBinding(Label.IsVisibleProperty, "LoteValidadeVisibleApress");
                    lblOperador.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));

                    Label lblEAN = new Label();
                    lblEAN.SetBinding(Label.TextProperty, "EanApres");
                    lblEAN.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));

                    Label lblQtd = new Label();
                    lblQtd.SetBinding(Label.TextProperty, "SaldoReservacoQtdMovimentacaoApres");
                    lblQtd.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));

                    Label lblCodigoCliente = new Label();
                    lblCodigoCliente.SetBinding(Label.TextProperty, "ClienteApres");
                    lblCodigoCliente.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));


                    return new ViewCell
                    {
                        View = new StackLayout()
                        {
                            Padding = new Thickness(0, 5),
                            Orientation = StackOrientation.Vertical,
                            Children = {
                            lblNome,
                            lblEAN,
                            lblOperador,
                            lblQtd,
                            lblCodigoCliente
                            }
                        }
                    };
                })
            };
            // Not awaited (the method is async void), so the constructor finishes before the list
            // arrives; load errors are shown inside the method.
            ListarProdutoEnderecoAsync(codigoOrigem.ToString());

            _listView.ItemTapped += async (sender, e) =>
            {                
                // Tapping a row opens the label listing for that product's Codigo, with an empty
                // second argument.
                await AdicionarPaginaNavegacao(new FenreNix.Paginas.Etiqueta.ListarEtiquetaPorProduto(((ProdutoMovimentacao)(e.Item)).Codigo, string.Empty), true);
            };

            ScrollView scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            StackLayout _stackLayout = new StackLayout
            {
                Padding = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    lblOrigem,
                    lblEnd,
                    _contagemProdutoView,
                    slButtons,
                    scrollView
                }
            };
            Content = _stackLayout;
        }

        /// <summary>
        /// Each check stops at the first failure, shows a message, waits 600 ms and puts focus back
        /// on the field to correct; async void, so any exception must be handled by the catch
        /// below.
        /// </summary>
        public async void BuscaProduto()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_txtCodigoBarras.Text))
                {
                    ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    await Task.Delay(600);
                    _txtCodigoBarras.Focus();
                    return;
                }
                // Line breaks inside the text would otherwise become part of the code sent to the
                // product service.
                string ean = _txtCodigoBarras.Text.Trim().Replace("\n", "");
                if (string.IsNullOrWhiteSpace(ean))
                {
                    ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    await Task.Delay(600);
                    _txtCodigoBarras.Focus();
                    return;
                }

                // A composite code split on ';': field 0 is the EAN, 1 the batch and 2 the expiry;
                // fields 3 to 6 are read and discarded. A code with fewer than seven fields
                // throws, and the catch below reports it as product not found.
                if (ean.Contains(";"))
                {
                    string[] eanArray = ean.Split(';');
                    string EAN = eanArray[0];
                    string LoteCompleto = eanArray[1];
                    // Dots become dashes before DateTime.Parse, and the result is written back in
                    // day/month/year form; an empty expiry field leaves that entry untouched.
                    string DataValidade = eanArray[2].Replace(".", "-");
                    _ = eanArray[3];
                    _ = eanArray[4];
                    _ = eanArray[5];
                    _ = eanArray[6];

                    // The split parts are written back into their entries, so the later batch and
                    // expiry checks see them like typed values.
                    _txtCodigoBarras.Text = EAN;
                    _txtLote.Text = LoteCompleto;
                    if (!string.IsNullOrEmpty(DataValidade))
                    {
                        _txtValidade.Text = DateTime.Parse(DataValidade).ToString("dd/MM/yyyy");
                    }

                    ean = EAN;
                }
                
                string lote = "";
                if (!string.IsNullOrWhiteSpace(_txtLote.Text))
                {
                    lote = _txtLote.Text.Trim().Replace("\n", "");
                }

                // The lookup uses App.ClienteOperacao.IdCliente, not _idCliente; an IdProduto of 0
                // means no product was found.
                var detalheProduto = await ProdutoWs.DetalhePorCodigoBarrasAsync(ean, App.ClienteOperacao.IdCliente, 0);
                if (detalheProduto.IdProduto == 0)
                {
                    ExibeMensagem("Consistência", "Não foi localizado nenhum produto com este código");
                    _txtCodigoBarras.Text = "";
                    await Task.Delay(600);
                    _txtCodigoBarras.Focus();
                    return;
                }

                // Batch-controlled products must carry a batch; for other products the batch is
                // ignored on both sides of the match.
                if (detalheProduto.ProdutoControladoPorLote && string.IsNullOrEmpty(this._txtLote.Text))
                {
                    ExibeMensagem("Consistência", "É obrigatório informar o lote para produtos controlados por lote");
                    _txtLote.Text = "";
                    await Task.Delay(600);
                    _txtLote.Focus();
                    return;
                }
                else if (detalheProduto.ProdutoControladoPorLote)
                {
                    lote = _txtLote.Text.Trim();
                }
                else
                {
                    // An empty batch here, together with the empty list-side batch below, makes
                    // the match ignore the batch.
                    lote = "";
                }

                string validade = "";
                // For products without expiry control, validade stays empty so it equals the
                // emptied list-side date in the match.
                if (detalheProduto.ProdutoControladoPorValidade)
                {
                    validade = _txtValidade.Text.Trim().Replace("\n", "");
                }

                if (detalheProduto.ProdutoControladoPorValidade && !CheckDate(validade))
                {
                    ExibeMensagem("Consistência", "É obrigatório informar o validade para produtos controlados por validade");
                    await Task.Delay(600);
                    _txtValidade.Focus();
                    return;
                }
                else if (detalheProduto.ProdutoControladoPorValidade)
                {
                    // The match compares this value with the list item's expiry formatted as
                    // yyyy-MM-dd, so both must be in the same form for a match.
                    validade = ConverteDataFormatoAmericano(_txtValidade.Text);
                }

                if (string.IsNullOrWhiteSpace(_txtQuantidade.Text))
                {
                    ExibeMensagem("Consistência", "Informe a quantidade do produto");
                    await Task.Delay(600);
                    _txtQuantidade.Focus();
                    return;
                }

                // Only the text is checked here; the quantity actually moved comes from the view's
                // total below.
                if (!IsNumericPositivo(_txtQuantidade.Text))
                {
                    ExibeMensagem("Consistência", "Informe um número positivo no campo quantidade");
                    _txtQuantidade.Text = "";
                    await Task.Delay(600);
                    _txtQuantidade.Focus();
                    return;
                }

                // An item matches on the same product id and the same batch (ignoring case) and
                // expiry. Its EAN must also contain the scanned code, or its Referencia must
                // contain it ignoring case. There is no break, so the last matching item wins;
                // substring matching means scanning "789" matches an EAN "7891234".
                ProdutoMovimentacao produtoMovimentacao = null;
                for (int i = 0; i < this._lista.Count; i++)
                {
                    if (this._lista[i].Codigo == detalheProduto.IdProduto)
                    {
                        string pmlote = this._lista[i].Lote;
                        if (!detalheProduto.ProdutoControladoPorLote)
                            pmlote = "";

                        string pmvalidade = this._lista[i].Validade.ToString("yyyy-MM-dd");
                        if (!detalheProduto.ProdutoControladoPorValidade)
                            pmvalidade = "";

                        if (pmlote.ToUpper() == lote.ToUpper() && pmvalidade == validade)
                        {
                            if (this._lista[i].EAN.Contains(ean) || this._lista[i].Referencia.ToLower().Contains(ean.ToLower()))
                                produtoMovimentacao = this._lista[i];
                        }
                    }
                }
                if (produtoMovimentacao == null)
                {
                    ExibeMensagem("Consistência", "Não foi localizado produto com este EAN, endereço e lote para o endereço informado.");
                    return;
                }

                // Taken from GetQuantidadeTotal rather than parsed from _txtQuantidade.
                double quantidadeTotal = (double)_contagemProdutoView.GetQuantidadeTotal();

                // Available stock is Quantidade minus QuantidadePreSaidaPendente: with 10 stored
                // and 3 pending, up to 7 may be moved, and 8 is rejected.
                if (produtoMovimentacao.Quantidade - produtoMovimentacao.QuantidadePreSaidaPendente < quantidadeTotal)
                {
                    ExibeMensagem("Consistência", "A quantidade deve ser menor ou igual a quantidade disponível para movimentação.");
                    return;
                }

                // Uses _idCliente, which is 0 when the position holds products of several clients.
                bool inventarioAberto = await new InventarioWs().VerificaInventarioAbertoCliente(_idCliente, detalheProduto.IdProduto, 0);
                if (inventarioAberto)
                {
                    ExibeMensagem("Inventário Aberto", "Não é possível realizar a movimentação para este cliente/produto, pois ele possui um inventário aberto");
                    return;
                }

                // After the destination page is pushed, code, batch and quantity are cleared and
                // focus returns to the barcode for the next product.
                await Navigation.PushAsync(new MovimentacaoEnderecoDestinoGalrivanPage(_codigoOrigem, produtoMovimentacao, quantidadeTotal));

                _txtCodigoBarras.Text = "";
                _txtLote.Text = "";
                _txtQuantidade.Text = "";
                await Task.Delay(600);
                _txtCodigoBarras.Focus();
            }
            catch (Exception ex)
            {
                // Service errors carrying this text are shown as they are; any other exception,
                // including a parse failure, gets the generic not-found message.
                if (ex.Message.Contains("Analise: Inconsistência de EAN"))
                {
                    ExibeMensagem("Análise", ex.Message);
                    return;
                }
                ExibeMensagem("Consistência", "Não foi localizado produto com este EAN, endereço e lote para o endereço informado.");
            }
        }

        /// <summary>
        /// Loads the position's products, binds them to the list and works out the single client
        /// id; any failure ends in an error message, not an exception.
        /// </summary>
        private async void ListarProdutoEnderecoAsync(string codigoEndereco)
        {
            try
            {
                // An empty code returns and leaves the list empty; a non-numeric code throws in
                // int.Parse and is reported by the catch.
                if (codigoEndereco == "")
                {
                    return;
                }

                List<ProdutoMovimentacao> listaProduto = new List<ProdutoMovimentacao>();

                // The web call runs on a worker thread and is awaited, so the UI thread stays free
                // while the list loads.
                var task = new Task(() =>
                {
                    // .Result blocks only this worker; a service failure comes back through the
                    // await wrapped in an AggregateException and its message is shown.
                    listaProduto = MovimentacaoWs.ListaProdutoPorEnderecamentoGalrivan(int.Parse(codigoEndereco)).Result;
                });
                task.Start();
                await task;

                // Replacing _lista is what makes products matchable in BuscaProduto; until this
                // line runs, every search finds nothing.
                _lista = new ObservableCollection<ProdutoMovimentacao>(listaProduto);

                IEnumerable<ProdutoMovimentacao> t = _lista;

                _listView.ItemsSource = t;

                // An empty position shows a message and pushes the origin-selection page;
                // _idCliente and the view's client are left unchanged.
                if (listaProduto.Count == 0)
                {
                    ExibeMensagem("Posição", "Não há produtos armazenados nessa posição");
                    await Navigation.PushAsync(new MovimentacaoEnderecoOrigemGalrivanPage());
                    return;
                }

                // Clients 5, 5, 5 give 5; clients 5, 7 give 0. A leading item with client 0 is
                // skipped in effect, so 0, 5 gives 5.
                _idCliente = 0;
                for (int i = 0; i < listaProduto.Count; i++)
                {
                    if (_idCliente == 0)
                        _idCliente = listaProduto[i].IdCliente;
                    else
                    {
                        if (_idCliente != listaProduto[i].IdCliente)
                        {
                            _idCliente = 0;
                            break;
                        }
                    }
                }
                // The counting view then searches within that client, or without one when the
                // result is 0.
                _contagemProdutoView.AlterarIdCliente(_idCliente);

            }
            catch (Exception ex)
            {
                ExibeMensagem("Erro", "Falha ao listar produtos: " + ex.Message);
            }

        }

        /// <summary>
        /// Moves focus to quantity after a short wait, only when the counting view reports it
        /// identified the scanned product.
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
                ExibeMensagem("Erro", "Erro ao configurar página (ValidaProduto): " + ex.Message);
            }
        }

        /// <summary>
        /// Also runs when returning from a destination page; focus goes to the barcode only if it
        /// is empty, so a code being typed is not disturbed.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            await Task.Delay(600);
            if (string.IsNullOrWhiteSpace(_txtCodigoBarras.Text))
                _txtCodigoBarras.Focus();
        }
    }
}
