/*
 * Lets the user pick a product for one client. The EAN entry, typed or filled from a camera scan
 * message, goes with the product code and description to the product web service, and the returned
 * list is shown as tappable cards. The full result is kept in _listaProdutos, and the packaging
 * and manufacturer entries then narrow the displayed list locally without a new request. Those two
 * entries are enabled only while the last search returned something. Tapping a card broadcasts it
 * under "ProdutoSelecionado" and pops the page, so the caller must subscribe to that message to
 * receive the choice.
 */
using FenreNix.Models.Scanner.Produto;
using FenreNix.Ws;
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace FenreNix.Paginas.Outros
{
    /// <summary>
    /// The page is built entirely in code, and every event handler relies on the entries and list
    /// view the constructor creates, so the constructor must finish before any handler runs.
    /// </summary>
    public class BuscaSelecaoProdutoPage : ContentPage
    {
        /// <summary>
        /// Client id copied from the constructor argument and sent with every web service search.
        /// </summary>
        private int _idCliente;
        /// <summary>
        /// Unfiltered result of the last search. FiltrarResultado always filters from this list,
        /// not from what is on screen, so clearing both filters brings back every returned product.
        /// It is null until BuscarProdutos first runs.
        /// </summary>
        private List<PreEntradaProdutoGalrivan> _listaProdutos;        
        private ListView _listViewProdutos;        
        private Entry txtCodProduto, txtDescricaoProduto, txtEan, txtEmbalagem, txtFabricante;
        private Label lblQtdResultados;
        #region Construtor
        public BuscaSelecaoProdutoPage(Cliente cliente)
        {
            Title = "Seleção de Produto";
            // The handler reads txtEan only when a message arrives, and by then the constructor
            // has assigned it. The "ProdutoScan" key must match the one passed to
            // Util.AbrirScanCamera below, and scanned text then follows the same path as typed
            // input.
            MessagingCenter.Subscribe<ZXingScannerPage, string>(this, "ProdutoScan",
                async (sender, resultado) =>
                {
                    txtEan.Text = resultado;
                    await ProcessarBipagem();
                });
            _idCliente = cliente.IdCliente;


            Label lblCdCliente = new Label() { Text = $"Cliente: {cliente.Nome}" };
            Label lblApresentacao = new Label() { Text = cliente.CadastroApres };

            StackLayout StkCadastrar = new StackLayout()
            {
                Spacing = 2,
                Children = { lblCdCliente, lblApresentacao }
            };
            Frame frameCliente = new Frame
            {
                BackgroundColor = Color.Transparent,

                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(5),
                BorderColor = Color.Black,
                Content = StkCadastrar,
            };
            // Six equal columns and three rows. Row 0 holds the EAN entry across columns 0-4 with
            // the camera button in column 5, row 1 splits code (0-2) and description (3-5), and
            // row 2 splits manufacturer (0-2) and packaging (3-5), as set by the SetRow/SetColumn
            // calls below.
            Grid grid = new Grid()
            {
                ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(2, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(2, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(2, GridUnitType.Star) }
                },
                ColumnSpacing = 0,
                RowSpacing = 2
            };


            txtEan = new Entry
            {
                Placeholder = "EAN",
                MaxLength = 15,
                Style = Util.GetStyle("entryScanner"),
            };
            // Leaving the entry and pressing return both run the EAN lookup, so a value is
            // processed whether or not the user confirms it with return.
            txtEan.Unfocused += async (object sender, FocusEventArgs e)
                => await ProcessarBipagem();

            txtEan.Completed += async (object sender, EventArgs e)
                 => await ProcessarBipagem();

            // Code and description have no handlers of their own; BuscarProdutos reads them when
            // Buscar is pressed or when an EAN lookup starts a search.
            txtCodProduto = new Entry
            {
                Placeholder = "Cód.Produto",
                MaxLength = 30,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
                IsTextPredictionEnabled = false,
                IsSpellCheckEnabled = false,
                ReturnType = ReturnType.Search,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            txtDescricaoProduto = new Entry
            {
                Placeholder = "Descrição Produto",
                MaxLength = 50,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                IsTextPredictionEnabled = false,
                IsSpellCheckEnabled = false,
                ReturnType = ReturnType.Search,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // Starts disabled; AlternarFiltros enables it only after a search returns at least one
            // product. Filtering runs when return is pressed, not on each keystroke.
            txtFabricante = new Entry
            {
                IsEnabled = false,
                Text="",
                Placeholder = "Fabricante",
                MaxLength = 20,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                IsTextPredictionEnabled = false,
                IsSpellCheckEnabled = false,
                ReturnType = ReturnType.Search,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            txtFabricante.Completed += (object sender, EventArgs e)
                => FiltrarResultado();

            // Same rules as the manufacturer filter; FiltrarResultado keeps an item only when it
            // matches both filters.
            txtEmbalagem = new Entry
            {
                IsEnabled = false,
                Text = "",
                Placeholder = "Embalagem",
                MaxLength = 20,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                IsTextPredictionEnabled = false,
                IsSpellCheckEnabled = false,
                ReturnType = ReturnType.Search,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            txtEmbalagem.Completed += (object sender, EventArgs e)
                => FiltrarResultado();

            ImageButton btnScan = new ImageButton()
            {
                Source = ImageSource.FromFile("camera"),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center,
                BackgroundColor = Color.Transparent,
            };
            // The awaited call's result is not read here; the scanned text comes back through the
            // "ProdutoScan" subscription at the top of the constructor.
            btnScan.Clicked += async (object sender, EventArgs e) =>
            {
                await Util.AbrirScanCamera(Navigation, false, "ProdutoScan");
            };

            // Empty until the first search. It then shows the total, "Nenhum produto encontrado!",
            // or the total and the filtered count.
            lblQtdResultados = new Label() { Text = "", FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), };

            grid.Children.Add(txtEan);

            grid.Children.Add(txtCodProduto);
            grid.Children.Add(txtDescricaoProduto);
            grid.Children.Add(txtFabricante);
            grid.Children.Add(txtEmbalagem);

            grid.Children.Add(btnScan);

            Grid.SetRow(txtCodProduto, 1);
            Grid.SetRow(txtDescricaoProduto, 1);

            Grid.SetRow(txtFabricante, 2);
            Grid.SetRow(txtEmbalagem, 2);

            Grid.SetColumn(txtDescricaoProduto, 3);
            Grid.SetColumn(txtEmbalagem, 3);

            Grid.SetColumn(btnScan, 5);

            Grid.SetColumnSpan(txtEan, 5);
            Grid.SetColumnSpan(txtCodProduto, 3);
            Grid.SetColumnSpan(txtDescricaoProduto, 3);
            Grid.SetColumnSpan(txtFabricante, 3);
            Grid.SetColumnSpan(txtEmbalagem, 3);


            Button btnBuscar = new Button
            {
                Text = "Buscar",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button)),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Buscar skips the EAN parsing step and searches with whatever the three entries
            // currently hold, so a raw label typed into the EAN entry is sent as-is.
            btnBuscar.Clicked += async (object sender, EventArgs e) => await BuscarProdutos();
            // The search controls sit in the list header, so they scroll together with the
            // results.
            var headerStack = new StackLayout
            {
                Margin = new Thickness(5),
                Children = { frameCliente, grid, btnBuscar, lblQtdResultados }
            };

            // RecycleElement reuses cells, so each cell's content must come only from bindings on
            // PreEntradaProdutoGalrivan. The initial ItemsSource is null until the first search.
            _listViewProdutos = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                Header = headerStack,
                RowHeight = 150,
                Margin = new Thickness(5),
                SeparatorVisibility = SeparatorVisibility.None,
                ItemsSource = _listaProdutos,
                ItemTemplate = new DataTemplate(() =>
                {
                    Span spanProduto = new Span
                    {
                        Style = Util.GetStyle("spanValorItemLista")
                    };
                    spanProduto.SetBinding(Span.TextProperty, nameof(PreEntradaProdutoGalrivan.ProdutoApres));
                    Label lblProduto = new Label
                    {
                        MaxLines = 2,
                        FormattedText = new FormattedString
                        {
                            Spans = {
                        new Span { Text = "Produto: ", Style = Util.GetStyle("spanLabelItemLista") },
                        spanProduto
                    }
                        }
                    };
                    Span spanEmbalagem = new Span
                    {
                        Style = Util.GetStyle("spanValorItemLista")
                    };
                    spanEmbalagem.SetBinding(Span.TextProperty, nameof(PreEntradaProdutoGalrivan.Embalagem));
                    Label lblEmbalagem = new Label
                    {
                        HorizontalOptions = LayoutOptions.Start,
                        FormattedText = new FormattedString
                        {
                            Spans = {
                        new Span { Text = "Emb: ", Style = Util.GetStyle("spanLabelItemLista") },
                        spanEmbalagem
                    }
                        }
                    };
                    Span spanQtd = new Span
                    {
                        Style = Util.GetStyle("spanValorItemLista")
                    };
                    spanQtd.SetBinding(Span.TextProperty, nameof(PreEntradaProdutoGalrivan.QuantidadeUnidadePrincipal));
                    Label lblQtd = new Label
                    {
                        HorizontalOptions = LayoutOptions.Start,
                        FormattedText = new FormattedString
                        {
                            Spans = {
                        new Span { Text = "Qtd: ", Style = Util.GetStyle("spanLabelItemLista") },
                        spanQtd
                    }
                        }
                    };
                    Span spanFornecedor = new Span
                    {
                        Style = Util.GetStyle("spanValorItemLista")
                    };
                    spanFornecedor.SetBinding(Span.TextProperty, nameof(PreEntradaProdutoGalrivan.Fornecedor));
                    // Captioned "Fabricante" but bound to Fornecedor, the same property the
                    // manufacturer filter matches against.
                    Label lblFornecedor = new Label
                    {                        
                        FormattedText = new FormattedString
                        {
                            Spans = {
                        new Span { Text = "Fabricante: ", Style = Util.GetStyle("spanLabelItemLista") },
                        spanFornecedor
                    }
                        }
                    };

                    // Packaging gets two thirds of the card width and quantity the last third.
                    var grid = new Grid
                    {
                        ColumnDefinitions = {
                            new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                        },
                        Children = { lblEmbalagem, lblQtd }
                    };
                    Grid.SetColumn(lblQtd, 1);

                    StackLayout cellInformacoes = new StackLayout
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Children = { 
                            lblProduto,
                            grid,                            
                            lblFornecedor
                        }
                    };
                    Frame frame = new Frame
                    {
                        BackgroundColor = Color.Transparent,                        
                        BorderColor = Color.Black,
                        IsClippedToBounds = true,
                        Margin = new Thickness(5),
                        Padding = new Thickness(5),
                        Content = cellInformacoes,
                        CornerRadius = 6
                    };                    
                    ContentView cellBackground = new ContentView
                    {
                        Content = frame
                    };
                    return new ViewCell { View = cellBackground };
                })
            };
            // The tapped item is sent to "ProdutoSelecionado" subscribers before the pop, while
            // this page is still on the stack. A failure in either step is shown as a message
            // instead of escaping the handler.
            _listViewProdutos.ItemTapped += async (object sender, ItemTappedEventArgs e) =>
            {
                try
                {
                    PreEntradaProdutoGalrivan item = e.Item as PreEntradaProdutoGalrivan;
                    MessagingCenter.Send(this, "ProdutoSelecionado", item);
                    await Navigation.PopAsync();
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", $"Erro ao selecionar item: {ex.Message}");
                }
            };

            Content = _listViewProdutos;
        }
        #endregion

        #region Metodos
        /// <summary>
        /// Clears the displayed list first so old results never sit next to a new code. Blank input
        /// is normalised to an empty string and nothing is searched. Otherwise EtiquetaProduto
        /// parses the raw text and only the extracted EAN is kept. When that comes back empty, the
        /// entry keeps the raw text, no search runs and the list stays empty.
        /// </summary>
        private async Task ProcessarBipagem()
        {
            _listViewProdutos.ItemsSource = null;
            if (string.IsNullOrWhiteSpace(txtEan.Text))
            {
                txtEan.Text = "";
                return;
            }
            string produto = EtiquetaProduto.InterpretarInput(txtEan.Text).GetEan();
            if (produto != "")
            {
                // Replacing the entry text with the extracted EAN means BuscarProdutos sends the
                // EAN, not the whole scanned label.
                txtEan.Text = produto;
                await BuscarProdutos();
            }
        }

        /// <summary>
        /// Normalises the three criteria in place (trimmed, upper-cased, blank becomes empty), so
        /// the entries show exactly what is sent to the service.
        /// </summary>
        public async Task BuscarProdutos()
        {

            try
            {
                _listViewProdutos.ItemsSource = null;
                // Set to an empty list rather than left as the old result, so the early return
                // below and a failed request both leave nothing stale to count or filter.
                _listaProdutos = new List<PreEntradaProdutoGalrivan>();

                txtCodProduto.Text = string.IsNullOrWhiteSpace(txtCodProduto.Text) ? "" : txtCodProduto.Text.Trim().ToUpper();
                txtDescricaoProduto.Text = string.IsNullOrWhiteSpace(txtDescricaoProduto.Text) ? "" : txtDescricaoProduto.Text.Trim().ToUpper();
                txtEan.Text = string.IsNullOrWhiteSpace(txtEan.Text) ? "" : txtEan.Text.Trim().ToUpper();

                // With no criteria nothing is requested. For example, with all three entries empty
                // the filters are cleared, and FiltrarResultado binds the empty list.
                // AtualizarLabelQuantidade then shows "Nenhum produto encontrado!" and disables
                // both filters.
                if ((txtCodProduto.Text == "") && (txtDescricaoProduto.Text == "") && (txtEan.Text == ""))
                {
                    txtFabricante.Text = ""; txtEmbalagem.Text = "";
                    FiltrarResultado();                  
                    return;
                }                

                // If the request throws, the catch shows its message while the list view stays
                // cleared and _listaProdutos stays the empty list set above.
                _listaProdutos = await ProdutoWs.ListarProdutosSelecaoAsync(_idCliente, txtCodProduto.Text.ToUpper(), txtDescricaoProduto.Text.ToUpper(), txtEan.Text.ToUpper());
                _listViewProdutos.ItemsSource = _listaProdutos;
                AtualizarLabelQuantidade();
                
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
        }

        /// <summary>
        /// Both branches clear the two filter entries through AlternarFiltros, so the count shown
        /// always describes the unfiltered list. Example: 4 results show "Qtd Produtos: 4" and
        /// enable the filters; 0 results show "Nenhum produto encontrado!" and disable them.
        /// </summary>
        private void AtualizarLabelQuantidade()
        {
            if (_listaProdutos.Count > 0)
            {
                lblQtdResultados.Text = string.Format("Qtd Produtos: {0}", _listaProdutos.Count);
                AlternarFiltros(true);
            }
            else
            {
                lblQtdResultados.Text = $"Nenhum produto encontrado!";
                AlternarFiltros(false);
            }
        }

        /// <summary>
        /// Clearing the texts on every toggle keeps an old filter from carrying over to a new
        /// search.
        /// </summary>
        private void AlternarFiltros(bool habilitar)
        {
            txtFabricante.Text = ""; txtEmbalagem.Text = "";
            txtFabricante.IsEnabled = habilitar;
            txtEmbalagem.IsEnabled = habilitar;
        }

        /// <summary>
        /// Matching is a case-insensitive substring test made by upper-casing both sides, and an
        /// empty filter matches every item because Contains("") is true. Example: three results
        /// with packaging "CX 12", "UN" and "cx 6" and the packaging filter "cx" leave two items
        /// and the label "Qtd Produtos: 3 | Filtrados: 2".
        /// </summary>
        public void FiltrarResultado()
        {
            try
            {
                txtEmbalagem.Text = (txtEmbalagem.Text == null) ? "" : txtEmbalagem.Text.Trim();
                txtFabricante.Text = (txtFabricante.Text == null) ? "" : txtFabricante.Text.Trim();

                // With both filters blank, the full last result is shown again and the label
                // returns to the unfiltered count.
                if ((txtEmbalagem.Text == "") && (txtFabricante.Text == ""))
                {
                    _listViewProdutos.ItemsSource = _listaProdutos;
                    AtualizarLabelQuantidade();
                    return;
                }

                List<PreEntradaProdutoGalrivan> tmp = new List<PreEntradaProdutoGalrivan>();

                // An item whose Embalagem or Fornecedor is null makes ToUpper throw. The catch
                // then shows the message and the displayed list is left as it was.
                foreach (var item in _listaProdutos)
                {
                    if ((item.Embalagem.ToUpper().Contains(txtEmbalagem.Text.ToUpper())) &&
                        (item.Fornecedor.ToUpper().Contains(txtFabricante.Text.ToUpper())))
                    {
                        tmp.Add(item);
                    }
                }

                _listViewProdutos.ItemsSource = tmp;
                lblQtdResultados.Text = $"Qtd Produtos: {_listaProdutos.Count} | Filtrados: {tmp.Count}";                
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
        }
        #endregion

        #region Eventos
        protected override void OnAppearing()
        {
            base.OnAppearing();

            Task.Delay(600);
            // Focuses the EAN entry each time the page appears, so typed input goes straight into
            // it.
            txtEan.Focus();
        }
        #endregion
    }
}
