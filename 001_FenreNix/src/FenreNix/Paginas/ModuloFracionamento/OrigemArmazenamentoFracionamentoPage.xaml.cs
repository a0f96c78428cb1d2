/*
 * Collects scans for a fracionamento's storage move and marks each accepted scan on one pending
 * item. Each scan is entered in a ColetaProdutoView and checked by ValidarBipagem.
 * AdicionarBipagemProduto then adds the quantity to that item's QuantidadeBipada and calls
 * Filtrar. Filtrar rebuilds the CollectionView from _listaPendentes, using the scanned address and
 * the mode stored in Btn_AlternarLista's text. AvancarArmazenamento hands only the items with a
 * positive QuantidadeBipada to DestinoArmazenamentoFracionamentoPage. The item objects in
 * _listaPendentes are shared: scans change them in place, and the filters, the list and the next
 * page all read them.
 */
using FenreNix.Classes.Galrivan;
using FenreNix.Implementacoes.ViewsPersonalizadas;
using FenreNix.Ws;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FenreNix.Paginas.ModuloFracionamento
{
    public class OrigemArmazenamentoFracionamentoPage : ContentPage
    {
        private readonly ColetaProdutoView _coletaProdView;
        private readonly CollectionView _cvPendentes;
        private readonly Entry Txt_Endereco;
        private readonly Entry Txt_Quantidade;
        /// <summary>
        /// Its text doubles as the list filter mode that Filtrar reads.
        /// </summary>
        private readonly Button Btn_AlternarLista;

        private readonly Fracionamento _fracionamento;
        /// <summary>
        /// The same item objects are changed by scans, shown in the list and passed to the next
        /// page, so their QuantidadeBipada carries the session's progress.
        /// </summary>
        private readonly IEnumerable<FracionamentoProdutoArmazenamento> _listaPendentes;

        public OrigemArmazenamentoFracionamentoPage(Fracionamento fracionamento, IEnumerable<FracionamentoProdutoArmazenamento> pendenciasMovimentacao)
        {
            try
            {
                _fracionamento = fracionamento;
                _listaPendentes = pendenciasMovimentacao;

                Title = "Armazenar";
                ToolbarItem toolbarItem = new ToolbarItem
                {
                    Text = "Menu",
                    Order = ToolbarItemOrder.Secondary
                };
                // It navigates only when the user confirms. Cancelling keeps the page and its
                // bipagens untouched.
                toolbarItem.Clicked += async (sender, e) =>
                {
                    if (await Util.ObterDecisaoUsuario("Menu", "Tem certeza que deseja retornar ao menu? O progresso concluído será perdido!", "Sim", "Cancelar"))
                        await Util.VoltarPaginasNavegacao(3);
                };
                ToolbarItems.Add(toolbarItem);

                _coletaProdView = new ColetaProdutoView(_fracionamento.CodCliente, false, true, false);
                Txt_Endereco = _coletaProdView.TxtEndereco;
                // Both events refilter, so the list narrows to the typed address whether the user
                // confirms the entry or leaves the field. One entry can therefore run Filtrar
                // twice.
                Txt_Endereco.Completed += (sender, e) => Filtrar();
                Txt_Endereco.Unfocused += (sender, e) => Filtrar();
                Txt_Quantidade = _coletaProdView.TxtQuantidade;

                Btn_AlternarLista = new Button { Text = "Bipagens feitas", HorizontalOptions = LayoutOptions.Center };
                Btn_AlternarLista.Clicked += (sender, e) =>
                {
                    switch (Btn_AlternarLista.Text)
                    {
                        case "Bipagens feitas":
                            Btn_AlternarLista.Text = "Somente pendentes";
                            break;

                        case "Somente pendentes":
                            Btn_AlternarLista.Text = "Exibir todos";
                            break;

                        case "Exibir todos":
                            Btn_AlternarLista.Text = "Bipagens feitas";
                            break;
                    }
                    Filtrar();
                };

                // The list starts with every item, unfiltered, whatever the mode is. Building the
                // collection relies on FracionamentoProdutoArmazenamento converting to
                // FracionamentoProdutoMovimentacao.
                _cvPendentes = new CollectionView
                {
                    ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems,
                    ItemsSource = new System.Collections.ObjectModel.ObservableCollection<FracionamentoProdutoMovimentacao>(_listaPendentes),
                    SelectionMode = SelectionMode.None,
                    Margin = 5,

                    ItemTemplate = new DataTemplate(() =>
                    {
                        #region Bindings

                        // Bindings use string property paths. A renamed or missing property shows
                        // an empty label instead of failing at compile time.
                        Label enderecoOrigem = new Label { Style = Util.GetStyle("labelItemLista") };
                        enderecoOrigem.SetBinding(Label.TextProperty, "EnderecoOrigem");

                        Label produto = new Label { Style = Util.GetStyle("labelItemLista") };
                        produto.SetBinding(Label.TextProperty, "Produto");

                        Label lote = new Label { Style = Util.GetStyle("labelItemLista") };
                        lote.SetBinding(Label.TextProperty, "Lote", stringFormat: "Lote: {0}");

                        Label validade = new Label { Style = Util.GetStyle("labelItemLista") };
                        validade.SetBinding(Label.TextProperty, "DataValidadeApres");

                        Label quant = new Label { Style = Util.GetStyle("labelItemLista") };
                        quant.SetBinding(Label.TextProperty, "Quantidade", stringFormat: "Qtd: {0}");

                        Label quantMovimentada = new Label { Style = Util.GetStyle("labelItemLista") };
                        quantMovimentada.SetBinding(Label.TextProperty, "QuantidadeMovimentada", stringFormat: "Qtd Movimentada: {0}");

                        Label quantBipada = new Label { Style = Util.GetStyle("labelItemLista") };
                        quantBipada.SetBinding(Label.TextProperty, "QuantidadeBipada", stringFormat: "Qtd Bipada: {0}");

                        Label cb = new Label { Style = Util.GetStyle("labelItemLista") };
                        cb.SetBinding(Label.TextProperty, "CodigoBarras", stringFormat: "Cod.Barras: {0}");

                        #endregion

                        FlexLayout layLoteData = new FlexLayout
                        {
                            Direction = FlexDirection.Column,
                            JustifyContent = FlexJustify.SpaceAround,
                            Children = { lote, validade }
                        };
                        FlexLayout layQuant = new FlexLayout
                        {
                            Direction = FlexDirection.Column,
                            JustifyContent = FlexJustify.SpaceAround,
                            Children = { quant }
                        };

                        // Each card stacks address, product, lote and validity, quantity, bipped
                        // quantity and barcode, in that order.
                        StackLayout innerStackLayout = new StackLayout
                        {
                            Children =
                            {
                                enderecoOrigem,
                                produto,
                                layLoteData,
                                layQuant,
                                quantBipada,
                                cb
                            }
                        };

                        Frame card = new Frame
                        {
                            BorderColor = Color.Black,
                            BackgroundColor = Color.Transparent,
                            Padding = 5,
                            Margin = 10,
                            Content = innerStackLayout
                        };

                        return new ContentView { Content = card };
                    })
                };

                Button btnAdicionar = new Button { Text = "Adicionar", HorizontalOptions = LayoutOptions.FillAndExpand, Command = new Command(AdicionarBipagemProduto) };
                Button btnArmazenar = new Button { Text = "Armazenar", HorizontalOptions = LayoutOptions.FillAndExpand };
                btnArmazenar.Clicked += AvancarArmazenamento;

                StackLayout btnLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        btnAdicionar,
                        btnArmazenar
                    }
                };

                Content = new StackLayout
                {
                    Children =
                    {
                        _coletaProdView,
                        btnLayout,
                        Btn_AlternarLista,
                        _cvPendentes
                    }
                };
            }
            catch (Exception ex)
            {
                // Content is assigned last in the try block, so a failure before that point leaves
                // the page with no content and only this message.
                Util.ExibeMensagem("Erro", "Falha iniciar! " + ex.Message);
            }
        }

        private async void AvancarArmazenamento(object sender, EventArgs e)
        {
            try
            {
                // Copying and then clearing yields an empty list. The loop below refills it with
                // the items whose QuantidadeBipada is above zero, in _listaPendentes order.
                List<FracionamentoProdutoArmazenamento> listaAvancar = _listaPendentes.ToList();
                listaAvancar.Clear();

                foreach (FracionamentoProdutoArmazenamento item in _listaPendentes)
                {
                    if (item.QuantidadeBipada > 0)
                        listaAvancar.Add(item);
                }

                // Advancing needs at least one bipped item. Otherwise the user is told and the
                // page stays put.
                if (listaAvancar.Count == 0)
                {
                    Util.ExibeMensagem("Avançar", "É preciso bipar pelo menos um produto para avançar!");
                    return;
                }

                // The result is not used. If this call throws, the catch shows the error and no
                // navigation happens.
                await EnderecamentoWs.Detalhe(_fracionamento.CodEnderecamento);

                DestinoArmazenamentoFracionamentoPage page = new DestinoArmazenamentoFracionamentoPage(_fracionamento, listaAvancar);
                await Util.AdicionarPaginaNavegacao(page, false);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha avançar! " + ex.Message);
            }
        }

        private void AdicionarBipagemProduto()
        {
            // itemLista is non-null only when validation succeeds.
            if (!ValidarBipagem(out FracionamentoProdutoMovimentacao itemLista))
                return;

            // Validation demanded that GetQuantidadeTotal equal QuantidadeFaltante, so this adds
            // exactly the missing amount. With 12 missing, a valid scan of 12 raises
            // QuantidadeBipada by 12.
            itemLista.QuantidadeBipada += Convert.ToInt32(_coletaProdView.GetQuantidadeTotal());

            // The view is cleared before refiltering so that the list shows the new count under
            // the current mode.
            _coletaProdView.Reset();
            Filtrar();
        }

        /// <summary>
        /// Runs the checks in order and stops at the first one that fails, showing its message and
        /// returning false with itemLista null. On success, itemLista is the first pending item
        /// matching the scanned address, product, lote and validity date.
        /// </summary>
        private bool ValidarBipagem(out FracionamentoProdutoMovimentacao itemLista)
        {
            itemLista = null;

            if (!_coletaProdView.EnderecoIdentificado)
            {
                Util.ExibeMensagem("Bipagem", "Verifique o endereço informado!");
                return false;
            }

            // Every scan on this page must come from the fracionamento's own address. Any other
            // identified address is rejected here.
            if (_coletaProdView.Enderecamento.Codigo != _fracionamento.CodEnderecamento)
            {
                Util.ExibeMensagem("Bipagem", "O endereço informado diverge do endereço do fracionamento!");
                return false;
            }

            if (!_coletaProdView.IdentificouProduto)
            {
                Util.ExibeMensagem("Bipagem", "Verifique o produto informado!");
                return false;
            }
            if (!_coletaProdView.VerificarLote(out string erro))
            {
                Util.ExibeMensagem("Bipagem", erro);
                return false;
            }
            if (!_coletaProdView.VerificarValidade(out erro))
            {
                Util.ExibeMensagem("Bipagem", erro);
                return false;
            }
            // The typed text must parse as a whole number, so empty text or a decimal fails. The
            // later match, however, compares GetQuantidadeTotal, not this parsed value.
            if (!int.TryParse(_coletaProdView.TxtQuantidade.Text, out int quant))
            {
                Util.ExibeMensagem("Bipagem", "Verifique a quantidade!");
                return false;
            }
            if (quant <= 0)
            {
                Util.ExibeMensagem("Bipagem", "A quantidade deve ser um número inteiro maior que zero!");
                return false;
            }

            string lote = _coletaProdView.TxtLote.Text;
            DateTime dataValidade = _coletaProdView.GetDataValidade();
            long idEndereco = _coletaProdView.Enderecamento.Codigo;
            int idProduto = _coletaProdView.Produto.IdProduto;
            bool itemEncontrado = false;

            foreach (FracionamentoProdutoArmazenamento item in _listaPendentes)
            {
                // idEndereco already equals CodEnderecamento here. Lote is compared as an exact,
                // case-sensitive string, and validity is compared by date only, ignoring the time.
                if (item.IdEnderecamentoOrigem == idEndereco && item.IdProduto == idProduto
                    && item.Lote == lote && item.DataValidade.Date == dataValidade.Date)
                {
                    // An item with nothing missing cannot be scanned again. A positive
                    // QuantidadeBipada says it was added in this session; otherwise it was never
                    // pending.
                    if (item.QuantidadeFaltante == 0)
                    {
                        if (item.QuantidadeBipada > 0)
                            Util.ExibeMensagem("Bipagem", "O item informado já foi adicionado nessa sessão de bipagens!");
                        else
                            Util.ExibeMensagem("Bipagem", "O item informado não está pendente de armazenamento!");
                        return false;
                    }
                    // Partial scans are refused. With QuantidadeFaltante 12, a total of 10 fails,
                    // and only exactly 12 passes.
                    if (_coletaProdView.GetQuantidadeTotal() != item.QuantidadeFaltante)
                    {
                        Util.ExibeMensagem("Bipagem", "Para o armazenamento, é preciso armazenar toda a quantidade faltante!");
                        return false;
                    }

                    itemLista = item;
                    itemEncontrado = true;
                    // Only the first match is used; any later duplicate with the same key is never
                    // reached.
                    break;
                }
            }
            if (!itemEncontrado)
            {
                Util.ExibeMensagem("Bipagem", "Não foi localizado na lista nenhum item com o Endereço, Produto, Lote e Validade informados!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Exceptions are caught inside, since an async void method gives callers nothing to
        /// observe.
        /// </summary>
        private async void Filtrar()
        {
            try
            {
                // With no identified address, the filter starts from every item.
                List<FracionamentoProdutoArmazenamento> lista = _listaPendentes.ToList();

                if (_coletaProdView.EnderecoIdentificado)
                {
                    // Only items whose origin is the scanned address remain.
                    lista = _listaPendentes.Where(item => item.IdEnderecamentoOrigem == _coletaProdView.Enderecamento.Codigo).ToList();
                    if (lista.Count == 0)
                    {
                        // When the text is already empty, it returns without a message. Unfocus
                        // below raises Unfocused, which calls Filtrar again, and this check stops
                        // that second pass from repeating the warning if it still finds no
                        // matches.
                        if (Txt_Endereco.Text == "")
                            return;

                        // The address is cleared and focus is briefly taken and released before
                        // warning. The list keeps whatever it showed before.
                        Txt_Endereco.Text = "";
                        Txt_Endereco.Focus();
                        await System.Threading.Tasks.Task.Delay(400);
                        Txt_Endereco.Unfocus();
                        Util.ExibeMensagem("Filtro", "Não há produtos com origem nesse endereço!");
                        return;
                    }
                }

                switch (Btn_AlternarLista.Text)
                {
                    case "Somente pendentes":
                        lista = lista.Where(item => item.QuantidadeBipada > 0).ToList();
                        break;
                    case "Exibir todos":
                        lista = lista.Where(item => item.QuantidadeFaltante > 0 || item.QuantidadeBipada > 0).ToList();
                        break;
                }

                // A new collection is built on every filter. It holds the same item objects, so
                // updated QuantidadeBipada values appear after this rebuild.
                _cvPendentes.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<FracionamentoProdutoMovimentacao>(lista);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao filtrar itens! " + ex.Message);
            }
        }
    }
}
