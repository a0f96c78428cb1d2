/*
 * Shows the barcodes registered for one product and opens a label-printing page for the barcode
 * the user taps. The constructor loads the product code and description, blocking until they
 * arrive, builds the layout, and then starts Listar to fill the list. The pre-entry constructor
 * switches to QR-code mode, which prints from the entry's data. The other constructor asks for a
 * label quantity of up to 100 and opens the product-registration label page. A tap sets
 * _voltarpagina, so when the printing page closes and this page reappears, it removes itself from
 * the modal stack.
 */
using FenreNix.Classes.Galrivan;
using FenreNix.Ws;
using AppWms.Classes.Galrivan;
using AppWms.Paginas.Etiqueta;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FenreNix.Paginas.Etiqueta
{
    public class ListarEtiquetaPorProduto : ContentPage
    {
        private Label _header;
        private Label _produto;
        private ObservableCollection<ProdutoCodigoBarrasGalrivan> _lista;
        private ListView _listView;
        private int _codigoProduto;
        private string _codProduto;
        private string _descricao;
        /// <summary>
        /// Becomes true on the first tap and stays true; OnAppearing reads it to pop this page once
        /// the print page returns.
        /// </summary>
        private bool _voltarpagina;
        /// <summary>
        /// _preEntrada and _itemEntrada are assigned only by the pre-entry constructor, and only
        /// QR-code mode reads them.
        /// </summary>
        private PreEntradaGalrivan _preEntrada;
        private PreEntradaProdutoGalrivan _itemEntrada;
        private string _tipoEtiquetaPadrao;
        private string _nomeCliente;
        private bool _etiquetaQrCode;

        /// <summary>
        /// Chains with an empty client name, so the client falls back to App.ClienteOperacao.Nome.
        /// The chained constructor has already loaded the product and started Listar before these
        /// fields are set. That ordering holds because _etiquetaQrCode is read only when a row is
        /// tapped.
        /// </summary>
        public ListarEtiquetaPorProduto(PreEntradaGalrivan preEntrada, PreEntradaProdutoGalrivan itemEntrada)
            :this(itemEntrada.IdProduto, "")
        {
            _etiquetaQrCode = true;
            _preEntrada = preEntrada;
            _itemEntrada = itemEntrada;
        }

        public ListarEtiquetaPorProduto(int codigoProduto, string nomeCliente = "")
        {
            Title = "Selecionar EAN";
            _codigoProduto = codigoProduto;
            _lista = new ObservableCollection<ProdutoCodigoBarrasGalrivan>();
            _voltarpagina = false;
            // A null, empty or whitespace name falls back to the client of the current operation.
            _nomeCliente = string.IsNullOrWhiteSpace(nomeCliente) ? App.ClienteOperacao.Nome : nomeCliente;

            // This has to run before configurarTela, because the _produto label copies _codProduto
            // when it is created.
            CarregarProduto();

            configurarTela();

            Listar();
        }

        private void CarregarProduto()
        {
            try
            {
                // Wait blocks the constructor until the service answers. A failure arrives wrapped
                // in an AggregateException, is shown, and leaves the code and description null.
                Task.Run(async () =>
                {
                    var produtoGalrivan = await ProdutoWs.DetalhePorIdAsync(_codigoProduto);
                    _descricao = produtoGalrivan.DescricaoProduto;
                    _codProduto = produtoGalrivan.CodProduto;
                }).Wait();
            }
            catch (Exception ex)
            {
                Util.ExibirExcecao(ex);
            }
        }

        private void configurarTela()
        {
            _header = new Label
            {
                Text = $"Escolha um codigo de barras do produto",
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            };

            _produto = new Label
            {
                Text = _codProduto,
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            };

            // No ItemsSource is set here; Listar assigns one once the barcodes arrive.
            _listView = new ListView
            {
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label ean = new Label { FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)) };
                    ean.SetBinding(Label.TextProperty, "ExibirCodigoBarras");

                    Label fabricante = new Label { FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)) };
                    fabricante.SetBinding(Label.TextProperty, "ExibirFabricante");

                    Label marca = new Label { FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)) };
                    marca.SetBinding(Label.TextProperty, "ExibirMarca");

                    Label quantidade = new Label { FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)) };
                    quantidade.SetBinding(Label.TextProperty, "ExibirQuantidade");

                    ViewCell row = new ViewCell();
                    row.View = new StackLayout
                    {
                        Padding = new Thickness(0, 10),
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                            ean,
                            fabricante,
                            marca,
                            quantidade
                        }
                    };
                    return row;
                })
            };
            _listView.ItemTapped += async (object sender, ItemTappedEventArgs e) =>
            {
                try
                {
                    var itemProduto = (ProdutoCodigoBarrasGalrivan)e.Item;
                    // Set before the print page opens, so the OnAppearing that follows its closing
                    // pops this page.
                    _voltarpagina = true;

                    // QR-code mode returns early and never asks for a quantity.
                    if (_etiquetaQrCode)
                    {
                        await ImprimirEtiquetaQrCode(itemProduto);
                        return;
                    }

                    await ImprimirEtiquetaCadastro(itemProduto.CodigoBarras);
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", ex.Message);
                }
            };
            var stack = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    _header,
                    _produto,
                    _listView
                }
            };

            Content = stack;
        }

        private async Task ImprimirEtiquetaQrCode(ProdutoCodigoBarrasGalrivan produtoCodBarras)
        {
            // The lot validity is formatted as two-digit day, two-digit month and four-digit year.
            // The tapped barcode contributes its code, manufacturer and packaging, and the rest
            // comes from the pre-entry and its item.
            await Navigation.PushModalAsync(new ImprimirEtiquetaProdutoQrCodePage(
                _preEntrada.EntradaCodigo,
                _itemEntrada.IdProduto,
                _itemEntrada.CodProduto,
                _itemEntrada.DescricaoProduto,
                _nomeCliente,
                produtoCodBarras.CodigoBarras,
                _preEntrada.Nf,
                _itemEntrada.Lote,
                _itemEntrada.Validade.ToString("dd/MM/yyyy"),
                _preEntrada.DataEntrada,
                _itemEntrada.TipoEtiquetaPadrao,
                produtoCodBarras.Fabricante,
                produtoCodBarras.Embalagem));
        }

        private async Task ImprimirEtiquetaCadastro(string codigoBarras)
        {
            try
            {
                // A blank answer is treated as a cancel and nothing is printed.
                var qtdeEtiquetas = await Util.InputBox(Navigation, "Quantidade", "Digite a quantidade de etiquetas para imprimir.", "");

                if (string.IsNullOrWhiteSpace(qtdeEtiquetas))
                {
                    return;
                }

                // Parsing as uint rejects negatives and non-digits such as "-3" or "abc", but "0"
                // passes.
                if (!uint.TryParse(qtdeEtiquetas, out uint qtde))
                {
                    Util.ExibeMensagem("Etiqueta", "Quantidade digitada inválida!");
                    return;
                }

                // The limit is inclusive: 100 prints, 101 is refused.
                if (qtde > 100)
                {
                    Util.ExibeMensagem("Etiqueta", "Quantidade digitada ultrapassa o limite de 100 por impressão!");
                    return;
                }

                // Uses the code and description loaded from the product service rather than any
                // pre-entry data.
                await Navigation.PushModalAsync(new ImprimirEtiquetaCadastroProdutoPage(
                    _codProduto,
                    _descricao,
                    _nomeCliente,
                    codigoBarras,
                    qtde));
            }
            catch (Exception e)
            {
                Util.ExibirExcecao(e);
            }
        }

        /// <summary>
        /// An async void method started from the constructor without being awaited. The constructor
        /// returns at the first await, and every error is caught here because none can reach the
        /// caller.
        /// </summary>
        private async void Listar()
        {
            List<ProdutoCodigoBarrasGalrivan> listaProduto;

            try
            {
                var produto = await ProdutoWs.DetalhePorIdAsync(_codigoProduto);

                // Reloads the code and description, but the _produto label keeps the text it got
                // during construction.
                _codProduto = produto.CodProduto;
                _descricao = produto.DescricaoProduto;

                listaProduto = new List<ProdutoCodigoBarrasGalrivan>();

                // The barcode list is fetched on a started task and waited on. An exception inside
                // .Result therefore surfaces as an AggregateException and reaches the catch below.
                var s = new Task(() =>
                {
                    listaProduto = ProdutoWs.ListaCodigoBarrasProdutoAsync(_codigoProduto).Result;
                });

                s.Start();
                s.Wait();

                // Replaces the empty collection created in the constructor, and hands it to the
                // list as a plain enumerable.
                _lista = new ObservableCollection<ProdutoCodigoBarrasGalrivan>(listaProduto);
                var tt = _lista.AsEnumerable();
                _listView.ItemsSource = tt;
            }
            catch (Exception ex)
            {
                Util.ExibirExcecao(ex);
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Runs only after a row was tapped, so the first appearance of the page does not pop
            // it.
            if (_voltarpagina)
            {
                await Navigation.PopModalAsync();
            }
        }
    }
}
