/*
 * Runs a Xamarin.Forms page for scanning pending fractionation movements at their origin, then
 * passes the scanned items to a destination page. The constructor builds the screen around a
 * ColetaProdutoView. Address entry events and a three-state toggle button call Filtrar, which
 * rebuilds the list's ItemsSource from _listaPendentes. AdicionarBipagemProduto asks
 * ValidarBipagem for the one pending item that matches the scanned address, product, lot and
 * expiry, then adds the quantity to that item's QuantidadeBipada. AvancarMovimentacao takes the
 * items that have a scanned quantity and opens DestinoMovimentacaoFracionamentoPage with them.
 */
using FenreNix.Classes.Galrivan;
using FenreNix.Implementacoes.ViewsPersonalizadas;
using FenreNix.Ws;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FenreNix.Paginas.ModuloFracionamento
{
    public class OrigemMovimentacaoFracionamentoPage : ContentPage
    {
        #region ATRIBUTOS
        private ColetaProdutoView _coletaProdView;
        private Fracionamento _fracionamento;
        /// <summary>
        /// Full list received from the caller; it is never reassigned. Each filter builds a new
        /// list from it, so scanned quantities on items survive every change of filter.
        /// </summary>
        private IEnumerable<FracionamentoProdutoMovimentacao> _listaPendentes;
        /// <summary>
        /// Both entries belong to _coletaProdView rather than being created here, so filtering
        /// reads the same text the scanning view validates.
        /// </summary>
        private Entry Txt_Endereco, Txt_Quantidade;
        private CollectionView _cvPendentes;
        private Button Btn_AlternarLista;
        #endregion ATRIBUTOS

        #region CONSTRUTOR
        public OrigemMovimentacaoFracionamentoPage(Fracionamento fracionamento, List<FracionamentoProdutoMovimentacao> pendenciasMovimentacao)
        {
            try
            {
                _fracionamento = fracionamento;
                _listaPendentes = pendenciasMovimentacao;

                this.Title = "Movimentar";

                var tbi_sair = new ToolbarItem();
                tbi_sair.Text = "Menu";
                tbi_sair.Order = ToolbarItemOrder.Secondary;
                // The toolbar handler calls Util.VoltarPaginasNavegacao with 3 only after the user
                // confirms the prompt; choosing Cancelar leaves the page as it is.
                tbi_sair.Clicked += async (sender, e) =>
                {
                    if (await Util.ObterDecisaoUsuario("Menu", "Tem certeza que deseja retornar ao menu? O progresso concluído será perdido!", "Sim", "Cancelar"))
                        await Util.VoltarPaginasNavegacao(3);
                };
                this.ToolbarItems.Add(tbi_sair);

                // The scanning view is built with the fractionation's client code; the three flags
                // are passed through as they stand.
                _coletaProdView = new ColetaProdutoView(_fracionamento.CodCliente, false, true, false);

                Txt_Endereco = _coletaProdView.TxtEndereco;
                // Completed and Unfocused both call Filtrar, so finishing an address with Enter
                // and then leaving the field can filter twice; Filtrar reads the view's own
                // address state, so repeated calls give the same list.
                Txt_Endereco.Completed += (object sender, EventArgs e) => { Filtrar(); };
                Txt_Endereco.Unfocused += (object sender, FocusEventArgs e) => { Filtrar(); };

                Txt_Quantidade = _coletaProdView.TxtQuantidade;

                this.Btn_AlternarLista = new Button
                {
                    Text = "Bipagens feitas",
                    HorizontalOptions = LayoutOptions.Center
                };
                this.Btn_AlternarLista.Clicked += (object sender, EventArgs e) =>
                {
                    switch (this.Btn_AlternarLista.Text)
                    {
                        case "Bipagens feitas":
                            this.Btn_AlternarLista.Text = "Somente pendentes";
                            break;
                        case "Somente pendentes":
                            this.Btn_AlternarLista.Text = "Exibir todos";
                            break;
                        case "Exibir todos":
                            this.Btn_AlternarLista.Text = "Bipagens feitas";
                            break;
                    }
                    Filtrar();
                };

                // Starts with every pending item, which matches the unfiltered default that
                // Filtrar uses for the initial label Bipagens feitas.
                this._cvPendentes = new CollectionView
                {
                    ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems,
                    ItemsSource = new ObservableCollection<FracionamentoProdutoMovimentacao>(_listaPendentes),
                    SelectionMode = SelectionMode.None,
                    Margin = new Thickness(5, 5),
                    ItemTemplate = new DataTemplate(() =>
                    {
                        #region Montagem do CollectionView
                        ContentView cv_retorno;

                        Label l_enderecoOrigem = new Label() { Style = Util.GetStyle("labelItemLista") };
                        Label l_produto = new Label() { Style = Util.GetStyle("labelItemLista") };
                        Label l_lote = new Label() { Style = Util.GetStyle("labelItemLista") };
                        Label l_data_validade = new Label() { Style = Util.GetStyle("labelItemLista") };
                        Label l_quantidade = new Label() { Style = Util.GetStyle("labelItemLista") };
                        Label l_quantidade_movimentada = new Label() { Style = Util.GetStyle("labelItemLista") };
                        Label l_quantidade_bipada = new Label() { Style = Util.GetStyle("labelItemLista") };
                        Label l_codigoBarrasProduto = new Label() { Style = Util.GetStyle("labelItemLista") };

                        // Bindings use property names as strings; a renamed model property leaves
                        // its label empty instead of raising an error.
                        l_enderecoOrigem.SetBinding(Label.TextProperty, "EnderecoOrigem");
                        l_produto.SetBinding(Label.TextProperty, "Produto");
                        l_lote.SetBinding(Label.TextProperty, "Lote", stringFormat: "Lote: {0}");
                        l_data_validade.SetBinding(Label.TextProperty, "DataValidadeApres");
                        l_quantidade.SetBinding(Label.TextProperty, "Quantidade", stringFormat: "Qtd: {0}");
                        l_quantidade_movimentada.SetBinding(Label.TextProperty, "QuantidadeMovimentada", stringFormat: "Qtd Movimentada: {0}");
                        l_quantidade_bipada.SetBinding(Label.TextProperty, "QuantidadeBipada", stringFormat: "Qtd Bipada: {0}");
                        l_codigoBarrasProduto.SetBinding(Label.TextProperty, "CodigoBarras", stringFormat: "Cod.Barras: {0}");

                        var linha_1 = new FlexLayout()
                        {
                            Direction = FlexDirection.Column,
                            JustifyContent = FlexJustify.SpaceBetween,
                            Children = {
                                l_lote,
                                l_data_validade
                        }
                        };

                        var linha_2 = new FlexLayout()
                        {
                            Direction = FlexDirection.Column,
                            JustifyContent = FlexJustify.SpaceBetween,
                            Children = {
                                l_quantidade,
                                l_quantidade_movimentada
                        }
                        };

                        var sl_principal = new StackLayout()
                        {
                            Children = {
                                l_enderecoOrigem,
                                l_produto,
                                linha_1,
                                linha_2,
                                l_quantidade_bipada
                        }
                        };

                        var f = new Frame()
                        {
                            BorderColor = Color.Black,
                            BackgroundColor = Color.Transparent,
                            Padding = new Thickness(5, 5),
                            Margin = new Thickness(10),
                            Content = sl_principal
                        };

                        cv_retorno = new ContentView
                        {
                            Content = f
                        };
                        #endregion

                        return cv_retorno;
                    })
                };

                // Adicionar runs through a Command, while Movimentar uses a Clicked handler; both
                // act on the same shared list.
                Button btn_add = new Button { Text = "Adicionar", Command = new Command(AdicionarBipagemProduto), HorizontalOptions = LayoutOptions.FillAndExpand };
                Button btn_movimentar = new Button { Text = "Movimentar", HorizontalOptions = LayoutOptions.FillAndExpand };
                btn_movimentar.Clicked += this.AvancarMovimentacao;

                StackLayout sl_btns = new StackLayout()
                {
                    Children = {
                        btn_add,
                        btn_movimentar
                    },
                    Orientation = StackOrientation.Horizontal
                };

                StackLayout sl_principal = new StackLayout
                {
                    Children = {
                        _coletaProdView,
                        sl_btns,
                        this.Btn_AlternarLista,
                        this._cvPendentes
                    }
                };
                this.Content = sl_principal;
            }
            catch (Exception e)
            {
                // If construction fails part-way, the error is shown and Content may never be
                // assigned, leaving an empty page.
                Util.ExibeMensagem("Erro", "Falha iniciar! " + e.Message);
                return;
            }
        }
        #endregion CONSTRUTOR

        #region METODOS

        /// <summary>
        /// Collects the items with QuantidadeBipada above zero. For example, items scanned 0, 5 and
        /// 2 pass two items on. It then waits on EnderecamentoWs.Detalhe for the fractionation's
        /// address before navigating. Any exception stops navigation and shows a message.
        /// </summary>
        private async void AvancarMovimentacao(object sender, EventArgs e)
        {
            try
            {
                // ToList makes a new list and Clear empties it, so _listaPendentes itself is
                // untouched while the loop refills listaAvancar.
                var listaAvancar = _listaPendentes.ToList();
                listaAvancar.Clear();
                foreach (var item in _listaPendentes)
                    if (item.QuantidadeBipada > 0)
                        listaAvancar.Add(item);

                if (listaAvancar.Count == 0)
                {
                    Util.ExibeMensagem("Avançar", "É preciso bipar pelo menos um produto para avançar!");
                    return;
                }

                // The result is not kept; if this call throws, the catch below runs and the
                // destination page is not opened.
                await EnderecamentoWs.Detalhe(_fracionamento.CodEnderecamento);
                await Util.AdicionarPaginaNavegacao(new DestinoMovimentacaoFracionamentoPage(_fracionamento, listaAvancar), false);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha avançar! " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// The amount added comes from GetQuantidadeTotal, not from the integer parsed inside
        /// ValidarBipagem. Reset clears the scanning fields, and Filtrar rebuilds the list so the
        /// new QuantidadeBipada shows.
        /// </summary>
        private void AdicionarBipagemProduto()
        {
            if (!this.ValidarBipagem(out FracionamentoProdutoMovimentacao itemLista)) return;

            itemLista.QuantidadeBipada += Convert.ToInt32(_coletaProdView.GetQuantidadeTotal());

            _coletaProdView.Reset();
            Filtrar();
        }

        /// <summary>
        /// Checks run in a fixed order: address, product, lot, expiry, quantity text, quantity
        /// sign, then the match against pending items. The first failure shows its own message and
        /// returns false. itemLista is non-null only when the method returns true.
        /// </summary>
        private bool ValidarBipagem(out FracionamentoProdutoMovimentacao itemLista)
        {
            itemLista = null;

            #region 1. Endereço
            if (!_coletaProdView.EnderecoIdentificado)
            {
                Util.ExibeMensagem("Bipagem", "Verifique o endereço informado!");
                return false;
            }
            #endregion

            #region 2. Produto
            if (!_coletaProdView.IdentificouProduto)
            {
                Util.ExibeMensagem("Bipagem", "Verifique o produto informado!");
                return false;
            }
            #endregion

            #region 3. Lote + Val + Qtd
            if (!_coletaProdView.VerificarLote(out string mensagem))
            {
                Util.ExibeMensagem("Bipagem", mensagem);
                return false;
            }

            if (!_coletaProdView.VerificarValidade(out mensagem))
            {
                Util.ExibeMensagem("Bipagem", mensagem);
                return false;
            }

            // Empty or non-numeric text such as "abc" fails here, while "0" or "-3" parse and are
            // rejected by the next check.
            if (!Int32.TryParse(_coletaProdView.TxtQuantidade.Text, out int qtd))
            {
                Util.ExibeMensagem("Bipagem", "Verifique a quantidade!");
                return false;
            }

            if (qtd <= 0)
            {
                Util.ExibeMensagem("Bipagem", "A quantidade deve ser um número inteiro maior que zero!");
                return false;
            }
            #endregion

            #region 4. Validar
            string lote = _coletaProdView.TxtLote.Text;
            var dataVal = _coletaProdView.GetDataValidade();
            long codEnd = _coletaProdView.Enderecamento.Codigo;
            int codProd = _coletaProdView.Produto.IdProduto;
            var found = false;
            // An item matches only when address, product, lot and the expiry's date part all
            // agree, so a time-of-day difference in DataValidade does not block a match. The first
            // match wins; if it fails a quantity check, the method returns without looking at
            // later items.
            foreach (var item in _listaPendentes)
            {
                if (item.IdEnderecamentoOrigem == codEnd)
                {
                    if (item.IdProduto == codProd)
                    {
                        if (item.Lote == lote)
                        {
                            if (item.DataValidade.Date == dataVal.Date)
                            {
                                // With nothing left to move, the message depends on this session:
                                // a positive QuantidadeBipada means the remainder was already
                                // scanned here, otherwise the item was never pending.
                                if (item.QuantidadeFaltante == 0)
                                {
                                    if (item.QuantidadeBipada > 0)
                                        Util.ExibeMensagem("Bipagem", "A quantidade faltante deste item já foi adicionada nessa sessão de bipagens!");

                                    else
                                        Util.ExibeMensagem("Bipagem", "O item informado não está pendente de movimentação!");

                                    return false;
                                }
                                else if (qtd > item.QuantidadeFaltante)
                                {
                                    Util.ExibeMensagem("Bipagem", "A quantidade digitada supera a quantidade faltante para o item!");
                                    return false;
                                }
                                itemLista = item;
                                found = true;
                                break;
                            }
                        }
                    }
                }
            }
            if (!found)
            {
                Util.ExibeMensagem("Bipagem", "Não foi localizado na lista nenhum item com o Endereço, Produto, Lote e Validade informados!");
                return false;
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Rebuilds the displayed list in two stages: first by scanned address, then by the toggle
        /// label. Being async void, it catches its own exceptions, since none can reach a caller.
        /// </summary>
        private async void Filtrar()
        {
            try
            {
                // Starts from a copy of the full list, so with no identified address only the
                // toggle filter applies.
                var listaFiltradaEnd = _listaPendentes.ToList();

                #region FILTRO_END
                if (_coletaProdView.EnderecoIdentificado)
                {
                    listaFiltradaEnd = _listaPendentes.Where(item => item.IdEnderecamentoOrigem == _coletaProdView.Enderecamento.Codigo).ToList();

                    // No pending items at the scanned address: the list shown is not updated, and
                    // the entry is cleared instead.
                    if (listaFiltradaEnd.Count == 0)
                    {
                        // Unfocus below raises Unfocused, which calls Filtrar again. If the view
                        // still reports the address as identified, this empty-text check ends that
                        // call without repeating the message.
                        if (this.Txt_Endereco.Text == "")
                            return;

                        this.Txt_Endereco.Text = "";
                        this.Txt_Endereco.Focus();
                        // Keeps the entry focused for 400 ms before unfocusing it; the message
                        // appears after the delay.
                        await Task.Delay(400);
                        this.Txt_Endereco.Unfocus();
                        Util.ExibeMensagem("Filtro", "Não há produtos com origem nesse endereço!");
                        return;
                    }
                }
                #endregion FILTRO_END

                #region FILTRO_ALTERNAR
                switch (this.Btn_AlternarLista.Text)
                {
                    case "Somente pendentes":
                        listaFiltradaEnd = listaFiltradaEnd.Where(item => item.QuantidadeBipada > 0).ToList();
                        break;
                    case "Exibir todos":
                        listaFiltradaEnd = listaFiltradaEnd.Where(item => item.QuantidadeMovimentada < item.Quantidade).ToList();
                        break;
                    default:
                        break;
                }
                #endregion FILTRO_ALTERNAR

                // A new collection is assigned on every call, so item templates are recreated and
                // show updated quantities even without change notifications from the items.
                this._cvPendentes.ItemsSource = new ObservableCollection<FracionamentoProdutoMovimentacao>(listaFiltradaEnd);
            }
            catch (Exception e)
            {
                Util.ExibeMensagem("Erro", "Falha ao filtrar itens! " + e.Message);
                return;
            }
        }
        #endregion METODOS
    }
}
