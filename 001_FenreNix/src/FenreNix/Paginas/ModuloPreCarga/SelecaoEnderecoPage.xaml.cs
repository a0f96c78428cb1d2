/*
 * Builds in code a page for one pre-load. The page has a header with the pre-load's code and
 * client, a choice between working with no location or with a scanned location, buttons that open
 * the item-scanning and movement pages, and a list of the pre-load's items. A typed or scanned
 * location goes through VerificarEndereco, which looks it up through the web service, checks it,
 * and stores it in _enderecamento; that field is what the scanning page receives.
 * CarregarItensEndereco loads the items into _preCarga.ListaItens, and FiltrarListaItens narrows
 * the shown list by EAN. Camera scans arrive as MessagingCenter messages and are written into the
 * matching entry, whose focus events then run the same handlers as typing.
 */
using System;
using System.Linq;
using FenreNix.Classes;
using FenreNix.Ws;
using AppWms.Classes;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;
using FenreNix.Models.Scanner.PreCarga;
using FenreNix.Models.Scanner.Produto;
using FenreNix.Paginas.Etiqueta;

namespace FenreNix.Paginas.ModuloPreCarga
{
    /// <summary>
    /// Page tied to a single pre-load; all of its layout, event wiring and the first item load
    /// happen in the constructor.
    /// </summary>
    public class SelecaoEnderecoPage : Xamarin.Forms.ContentPage
    {
        /// <summary>
        /// Pre-load given to the constructor; its ListaItens is replaced on every load and is the
        /// full list that the EAN filter reads from.
        /// </summary>
        PreCarga _preCarga;
        /// <summary>
        /// Location confirmed by VerificarEndereco, or null when there is none; cleared on any mode
        /// switch and after each navigation from the action buttons.
        /// </summary>
        Enderecamento _enderecamento;

        /// <summary>
        /// Its visibility also serves as the "pre-load has items" test for the Movimentação button.
        /// </summary>
        Xamarin.Forms.Frame _frListaItens;
        Xamarin.Forms.ListView _listViewItens;
        Xamarin.Forms.Entry _txtEndereco,_txtEan;
        Xamarin.Forms.ImageButton _imgBiparProduto, _imgCameraBiparEndereco;
        Xamarin.Forms.Label _lblQtdItens;

        public SelecaoEnderecoPage (PreCarga preCarga)
		{
            // Subscribed before the entries are created, which works because the handler only runs
            // after a scan. Focusing, writing the text, waiting 200 ms and then unfocusing lets
            // the Unfocused handler wired further down run LocalizarProdutoViaEAN on the scanned
            // text, as if it had been typed.
            Xamarin.Forms.MessagingCenter.Subscribe<ZXingScannerPage, string>(this, "ScanEan", async (sender, resultado) =>
            {
                try
                {

                    _txtEan.Focus();
                    _txtEan.Text = resultado;
                    await Task.Delay(200);
                    _txtEan.Unfocus();
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", "Erro durante leitura de Etiqueta de Produto: " + ex.Message);
                }
            });
            // Same pattern as the EAN scan, but for the location entry, so VerificarEndereco runs
            // on the scanned value.
            Xamarin.Forms.MessagingCenter.Subscribe<ZXingScannerPage, string>(this, "ScanEndereco", async (sender, resultado) =>
            {
                try
                {

                    _txtEndereco.Focus();
                    //Trimar zero do endereço bipado
                    _txtEndereco.Text = resultado.TrimStart('0');
                    // The short delay gives the Focus call time to take effect before Unfocus is
                    // called.
                    await Task.Delay(200);
                    _txtEndereco.Unfocus();
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", "Erro durante leitura de Etiqueta de Endereço: " + ex.Message);
                }
            });

            // Stored before the header labels below read its Codigo and NomeCliente.
            _preCarga = preCarga;

            Title = "Procedimentos";

            var toolBarMenu = new Xamarin.Forms.ToolbarItem
            {
                Text = "Menu",
                Order = Xamarin.Forms.ToolbarItemOrder.Secondary
            };
            toolBarMenu.Clicked += async (sender, e) => {
                await Util.VoltarPaginasNavegacao(2);//Voltar ao menu principal
            };
            ToolbarItems.Add(toolBarMenu);

            var toolBarRetornarEtiquetas = new Xamarin.Forms.ToolbarItem
            {
                Text = "Lista de Pré-Cargas",
                Order = Xamarin.Forms.ToolbarItemOrder.Secondary
            };
            // Pops only this page, returning to whichever page pushed it.
            toolBarRetornarEtiquetas.Clicked += async (sender, e) => {
                await this.Navigation.PopAsync();
            };
            ToolbarItems.Add(toolBarRetornarEtiquetas);

            //Código e cliente
            var lblCodigoCaminhao = new Xamarin.Forms.Label
            {
                FontAttributes = Xamarin.Forms.FontAttributes.Bold,
                FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Label)),
                HorizontalOptions = Xamarin.Forms.LayoutOptions.StartAndExpand,
                Text = string.Format("Pré-Carga: {0}", _preCarga.Codigo)
            };
            var lblCliente = new Xamarin.Forms.Label
            {
                FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Label)),
                HorizontalOptions = Xamarin.Forms.LayoutOptions.EndAndExpand,
                Text = "Cliente: " + _preCarga.NomeCliente
            };
            var stInfo = new Xamarin.Forms.StackLayout
            {
                Padding = new Xamarin.Forms.Thickness(0),
                Margin = new Xamarin.Forms.Thickness(2),
                VerticalOptions = Xamarin.Forms.LayoutOptions.Center,
                Orientation = Xamarin.Forms.StackOrientation.Horizontal,
                Spacing = 2,
                Children =
                {
                    lblCodigoCaminhao,
                    lblCliente
                }
            };
            var frListaCaminhoes = new Xamarin.Forms.Frame
            {
                BackgroundColor = Xamarin.Forms.Color.Transparent,
                BorderColor = Xamarin.Forms.Color.Black,
                CornerRadius = 6,
                Padding = new Xamarin.Forms.Thickness(5),
                Content = stInfo
            };

            // Three rows: "no location" option in row 0, "select location" option in row 1, entry
            // and camera button in row 2. Radio buttons sit in the 1-star column, labels span the
            // 4-star and 60-unit columns, the entry spans the first two columns, and the camera
            // button takes the fixed 60-unit column.
            var grdFiltroTipo = new Xamarin.Forms.Grid
            {
                Margin = new Xamarin.Forms.Thickness(10),
                RowDefinitions =
                {
                    new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Auto },
                    new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Auto },
                    new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Auto }
                },
                ColumnDefinitions =
                {
                    new Xamarin.Forms.ColumnDefinition { Width = new Xamarin.Forms.GridLength(1, Xamarin.Forms.GridUnitType.Star) },
                    new Xamarin.Forms.ColumnDefinition { Width = new Xamarin.Forms.GridLength(4, Xamarin.Forms.GridUnitType.Star) },
                    new Xamarin.Forms.ColumnDefinition { Width = new Xamarin.Forms.GridLength(60, Xamarin.Forms.GridUnitType.Absolute) }
                }
            };

            //Leitura do endereço de origem e destino
            _txtEndereco = new Xamarin.Forms.Entry
            {
                Placeholder = "Escaneie um endereço",
                Style = Util.GetStyle("entryScanner"),
                IsVisible = false
            };
            // Both events call the same check, so pressing Enter and then leaving the field can
            // run it twice; the early return at the top of VerificarEndereco keeps an already
            // confirmed location from being looked up again.
            _txtEndereco.Completed += VerificarEndereco;
            _txtEndereco.Unfocused += VerificarEndereco;

            _imgCameraBiparEndereco = new Xamarin.Forms.ImageButton
            {
                Source = "camera",
                HorizontalOptions = Xamarin.Forms.LayoutOptions.EndAndExpand,
                WidthRequest = 40,
                BackgroundColor = Xamarin.Forms.Color.Transparent,
                Aspect = Xamarin.Forms.Aspect.AspectFit,
                Margin = new Xamarin.Forms.Thickness(5, 0, 2, 0),
                IsVisible = false

            };
            // The message key passed here matches the "ScanEndereco" subscription above, which
            // receives the scanned text.
            _imgCameraBiparEndereco.Clicked += async (sender, e) => { await Util.AbrirScanCamera(Navigation, false, "ScanEndereco"); };

            //OPCÕES DE ENDEREÇAMENTO
            var optSemEndereco = new Xamarin.Forms.RadioButton()
            {
                IsChecked = true,
                Scale = 1.2,
                TextColor = Xamarin.Forms.Color.Blue,
                Margin = new Xamarin.Forms.Thickness(5, 0),
                HorizontalOptions = Xamarin.Forms.LayoutOptions.Start,
                VerticalOptions = Xamarin.Forms.LayoutOptions.Start,
                GroupName = "Endereco"
            };
            var optComEndereco = new Xamarin.Forms.RadioButton()
            {
                IsChecked = false,
                HorizontalOptions = Xamarin.Forms.LayoutOptions.Start,
                Scale = 1.2,
                TextColor = Xamarin.Forms.Color.Blue,
                Margin = new Xamarin.Forms.Thickness(5, 0),
                VerticalOptions = Xamarin.Forms.LayoutOptions.Start,
                GroupName = "Endereco"
            };
            // Only this button has a handler. Both share the group "Endereco", so switching either
            // way changes this button's state and runs it. Every switch discards the confirmed
            // location and the typed text, and the entry is shown only in location mode.
            optComEndereco.CheckedChanged += (sender, e) => {
                _enderecamento = null;
                _txtEndereco.Text = "";
                _txtEndereco.IsVisible = optComEndereco.IsChecked;
                _imgCameraBiparEndereco.IsVisible = optComEndereco.IsChecked;
                if (optComEndereco.IsChecked)
                    _txtEndereco.Focus();
            };
            var lblSemEndereco = new Xamarin.Forms.Label { Text = "Sem endereço", FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Label)), VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center };
            var TLSemEndereco = new Xamarin.Forms.TapGestureRecognizer();
            // The labels act as larger tap targets; both buttons are set explicitly rather than
            // relying on the group alone.
            TLSemEndereco.Tapped += (sender, e) => {
                if (!optSemEndereco.IsChecked)
                {
                    optSemEndereco.IsChecked = true;
                    optComEndereco.IsChecked = false;
                }
            };
            lblSemEndereco.GestureRecognizers.Add(TLSemEndereco);

            var lblComEndereco = new Xamarin.Forms.Label { Text = "Selecionar endereço", FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Label)), VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center };
            var TLComEndereco = new Xamarin.Forms.TapGestureRecognizer();
            TLComEndereco.Tapped += (sender, e) =>
            {

                if (!optComEndereco.IsChecked)
                {
                    optComEndereco.IsChecked = true;
                    optSemEndereco.IsChecked = false;
                }
            };
            lblComEndereco.GestureRecognizers.Add(TLComEndereco);

            var btnBiparItens = new Xamarin.Forms.Button { Text = "Bipar/Adicionar Itens", Style = Util.GetStyle("btnAcaoAzul"), Margin = new Xamarin.Forms.Thickness(5, 5, 5, 0) };
            // In location mode a confirmed location is required. In no-location mode
            // _enderecamento is null and is passed as such to the scanning page.
            btnBiparItens.Clicked += async (sender, e) => {
                if (optComEndereco.IsChecked && _enderecamento == null)
                {
                    Util.ExibeMensagem("Ação inválida", "Informe o endereço ou escolha a opção \"Sem endereço\".");
                }
                else
                {
                    await this.Navigation.PushAsync(new BipagemProdutoPage(_preCarga, _enderecamento));//Bipagem
                    // Cleared once the push completes, so after returning the user must scan a
                    // location again.
                    _enderecamento = null;
                    _txtEndereco.Text = "";
                }
            };
            var btnMovimentacao = new Xamarin.Forms.Button { Text = "Movimentação", Style = Util.GetStyle("btnAcaoAzul") };
            // _frListaItens becomes visible only when a load finds at least one item, so its
            // visibility stands in for an item count here.
            btnMovimentacao.Clicked += async (sender, e) => {
                if (_frListaItens.IsVisible == false)
                {
                    Util.ExibeMensagem("Ação inválida", "Não é possível realizar movimentação em uma Pré-Carga sem itens!");
                }
                else
                {
                    await this.Navigation.PushAsync(new MovimentacaoItemPreCargaPage(_preCarga));//Movimentação
                    _enderecamento = null;
                    _txtEndereco.Text = "";
                }
            };

            grdFiltroTipo.Children.Add(optSemEndereco);
            grdFiltroTipo.Children.Add(optComEndereco);
            grdFiltroTipo.Children.Add(lblSemEndereco);
            grdFiltroTipo.Children.Add(lblComEndereco);
            grdFiltroTipo.Children.Add(_txtEndereco);
            grdFiltroTipo.Children.Add(_imgCameraBiparEndereco);

            // Elements without SetRow or SetColumn stay in row 0 and column 0, which is where
            // optSemEndereco sits.
            Xamarin.Forms.Grid.SetRow(optComEndereco, 1);
            Xamarin.Forms.Grid.SetRow(lblComEndereco, 1);
            Xamarin.Forms.Grid.SetRow(_txtEndereco, 2);
            Xamarin.Forms.Grid.SetRow(_imgCameraBiparEndereco, 2);

            Xamarin.Forms.Grid.SetColumn(_imgCameraBiparEndereco, 2);
            Xamarin.Forms.Grid.SetColumn(lblSemEndereco, 1);
            Xamarin.Forms.Grid.SetColumn(lblComEndereco, 1);

            Xamarin.Forms.Grid.SetColumnSpan(lblSemEndereco, 2);
            Xamarin.Forms.Grid.SetColumnSpan(lblComEndereco, 2);
            Xamarin.Forms.Grid.SetColumnSpan(_txtEndereco, 2);

            //Lista de itens
            _txtEan = new Xamarin.Forms.Entry
            {
                Placeholder = "Filtrar itens por EAN",
                FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Entry)),
                HorizontalOptions = Xamarin.Forms.LayoutOptions.StartAndExpand,
                ClearButtonVisibility = Xamarin.Forms.ClearButtonVisibility.WhileEditing,
                Keyboard = Xamarin.Forms.Keyboard.Text,
                IsVisible = false
            };
            _txtEan.Completed += LocalizarProdutoViaEAN;
            _txtEan.Unfocused += LocalizarProdutoViaEAN;

            _imgBiparProduto = new Xamarin.Forms.ImageButton
            {
                Source = "camera",
                HorizontalOptions = Xamarin.Forms.LayoutOptions.End,
                WidthRequest = 40,
                BackgroundColor = Xamarin.Forms.Color.Transparent,
                Aspect = Xamarin.Forms.Aspect.AspectFit,
                Margin = new Xamarin.Forms.Thickness(10, 0, 5, 0),
                IsVisible = false

            };
            _imgBiparProduto.Clicked += async (sender, e) => { await Util.AbrirScanCamera(Navigation, false, "ScanEan"); };

            // Column direction stacks the EAN entry above its camera button; SetGrow lets the
            // entry take the free space.
            var flxCodItem = new Xamarin.Forms.FlexLayout
            {
                Direction = Xamarin.Forms.FlexDirection.Column,
                Children = { _txtEan, _imgBiparProduto }
            };
            Xamarin.Forms.FlexLayout.SetGrow(_txtEan, 1);

            // Text is set by CarregarItensEndereco and FiltrarListaItens; it shows the total
            // count, and the filtered count when a filter is active.
            _lblQtdItens = new Xamarin.Forms.Label { FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Label)) };

            var spHeader = new Xamarin.Forms.StackLayout
            {
                Margin = new Xamarin.Forms.Thickness(10),
                Children =
                {
                    btnMovimentacao,
                    _lblQtdItens,
                    flxCodItem
                }
            };
            // The header holds the movement button, the count and the EAN filter, so they scroll
            // with the list. Pull-to-refresh reloads through CarregarItensEndereco, which sets
            // IsRefreshing back to false after a successful load.
            _listViewItens = new Xamarin.Forms.ListView(Xamarin.Forms.ListViewCachingStrategy.RecycleElement)
            {
                Header = spHeader,
                IsPullToRefreshEnabled = true,
                RefreshCommand = new Xamarin.Forms.Command(() => CarregarItensEndereco()),
                SelectionMode = Xamarin.Forms.ListViewSelectionMode.None,
                SeparatorVisibility = Xamarin.Forms.SeparatorVisibility.None,
                HasUnevenRows = true,
                ItemTemplate = new Xamarin.Forms.DataTemplate(() =>
                {

                    // Each row binds to the properties EAN, ProdutoApres, TotalQuantidade, Lote
                    // and DataValidadeApres of the bound item, each shown with its own prefix.
                    var lblEAN = new Xamarin.Forms.Label
                    {
                        FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Small, typeof(Xamarin.Forms.Label)),
                        Margin = new Xamarin.Forms.Thickness(5, 2),
                        Padding = new Xamarin.Forms.Thickness(0),
                        VerticalOptions = Xamarin.Forms.LayoutOptions.Start,
                        HorizontalOptions = Xamarin.Forms.LayoutOptions.EndAndExpand,
                        LineBreakMode = Xamarin.Forms.LineBreakMode.WordWrap,
                        MaxLines = 2,
                        FontAttributes = Xamarin.Forms.FontAttributes.Bold
                    };
                    lblEAN.SetBinding(Xamarin.Forms.Label.TextProperty, "EAN", stringFormat: "EAN: {0}");
                    var lblProduto = new Xamarin.Forms.Label
                    {
                        FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Small, typeof(Xamarin.Forms.Label)),
                        Margin = new Xamarin.Forms.Thickness(5, 2),
                        Padding = new Xamarin.Forms.Thickness(0),
                        VerticalOptions = Xamarin.Forms.LayoutOptions.Start,
                        HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                        LineBreakMode = Xamarin.Forms.LineBreakMode.WordWrap,
                        MaxLines = 2,
                        FontAttributes = Xamarin.Forms.FontAttributes.Bold
                    };
                    lblProduto.SetBinding(Xamarin.Forms.Label.TextProperty, "ProdutoApres", stringFormat: "Produto: {0}");
                    var lblQtde = new Xamarin.Forms.Label
                    {
                        FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Small, typeof(Xamarin.Forms.Label)),
                        Margin = new Xamarin.Forms.Thickness(5, 2),
                        Padding = new Xamarin.Forms.Thickness(0),
                        VerticalOptions = Xamarin.Forms.LayoutOptions.Start,
                        HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                        LineBreakMode = Xamarin.Forms.LineBreakMode.WordWrap,
                        MaxLines = 2,
                        FontAttributes = Xamarin.Forms.FontAttributes.Bold
                    };
                    lblQtde.SetBinding(Xamarin.Forms.Label.TextProperty, "TotalQuantidade", stringFormat: "Qtde: {0}");
                    var lblLote = new Xamarin.Forms.Label
                    {
                        FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Small, typeof(Xamarin.Forms.Label)),
                        Margin = new Xamarin.Forms.Thickness(5, 2),
                        Padding = new Xamarin.Forms.Thickness(0),
                        VerticalOptions = Xamarin.Forms.LayoutOptions.Start,
                        HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                        LineBreakMode = Xamarin.Forms.LineBreakMode.WordWrap,
                        MaxLines = 2,
                        FontAttributes = Xamarin.Forms.FontAttributes.Bold
                    };
                    lblLote.SetBinding(Xamarin.Forms.Label.TextProperty, "Lote", stringFormat: "Lote: {0}");
                    var lblValidade = new Xamarin.Forms.Label
                    {
                        FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Small, typeof(Xamarin.Forms.Label)),
                        Margin = new Xamarin.Forms.Thickness(5, 2),
                        Padding = new Xamarin.Forms.Thickness(0),
                        VerticalOptions = Xamarin.Forms.LayoutOptions.Start,
                        HorizontalOptions = Xamarin.Forms.LayoutOptions.EndAndExpand,
                        LineBreakMode = Xamarin.Forms.LineBreakMode.WordWrap,
                        MaxLines = 2,
                        FontAttributes = Xamarin.Forms.FontAttributes.Bold
                    };
                    lblValidade.SetBinding(Xamarin.Forms.Label.TextProperty, "DataValidadeApres", stringFormat: "Validade: {0}");

                    // Six equal columns: the product name spans all six in row 0. Quantity and lot
                    // take columns 0-1 of rows 1 and 2, and EAN and expiry take columns 2-5 of the
                    // same rows.
                    var grdItem = new Xamarin.Forms.Grid
                    {
                        Margin = new Xamarin.Forms.Thickness(0),
                        Padding = new Xamarin.Forms.Thickness(0),
                        VerticalOptions = Xamarin.Forms.LayoutOptions.Fill,
                        HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                        RowSpacing = 0,
                        RowDefinitions =
                        {
                            new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Auto },
                            new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Auto },
                            new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Auto }
                        },
                        ColumnSpacing = 0,
                        ColumnDefinitions =
                        {
                            new Xamarin.Forms.ColumnDefinition { Width = new Xamarin.Forms.GridLength(1, Xamarin.Forms.GridUnitType.Star) },
                            new Xamarin.Forms.ColumnDefinition { Width = new Xamarin.Forms.GridLength(1, Xamarin.Forms.GridUnitType.Star) },
                            new Xamarin.Forms.ColumnDefinition { Width = new Xamarin.Forms.GridLength(1, Xamarin.Forms.GridUnitType.Star) },
                            new Xamarin.Forms.ColumnDefinition { Width = new Xamarin.Forms.GridLength(1, Xamarin.Forms.GridUnitType.Star) },
                            new Xamarin.Forms.ColumnDefinition { Width = new Xamarin.Forms.GridLength(1, Xamarin.Forms.GridUnitType.Star) },
                            new Xamarin.Forms.ColumnDefinition { Width = new Xamarin.Forms.GridLength(1, Xamarin.Forms.GridUnitType.Star) }
                        }
                    };

                    grdItem.Children.Add(lblProduto);
                    grdItem.Children.Add(lblQtde);
                    grdItem.Children.Add(lblEAN);
                    grdItem.Children.Add(lblLote);
                    grdItem.Children.Add(lblValidade);

                    Xamarin.Forms.Grid.SetColumnSpan(lblProduto, 6);

                    Xamarin.Forms.Grid.SetRow(lblQtde, 1);
                    Xamarin.Forms.Grid.SetColumnSpan(lblQtde, 2);

                    Xamarin.Forms.Grid.SetRow(lblEAN, 1);
                    Xamarin.Forms.Grid.SetColumn(lblEAN, 2);
                    Xamarin.Forms.Grid.SetColumnSpan(lblEAN, 4);

                    Xamarin.Forms.Grid.SetRow(lblLote, 2);
                    Xamarin.Forms.Grid.SetColumnSpan(lblLote, 2);

                    Xamarin.Forms.Grid.SetRow(lblValidade, 2);
                    Xamarin.Forms.Grid.SetColumn(lblValidade, 2);
                    Xamarin.Forms.Grid.SetColumnSpan(lblValidade, 4);

                    var frItem = new Xamarin.Forms.Frame
                    {
                        BackgroundColor = Xamarin.Forms.Color.Transparent,
                        BorderColor = Xamarin.Forms.Color.Black,
                        Margin = new Xamarin.Forms.Thickness(10, 5),
                        Padding = new Xamarin.Forms.Thickness(2),
                        VerticalOptions = Xamarin.Forms.LayoutOptions.Center,
                        HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                        IsClippedToBounds = true,
                        CornerRadius = 6,
                        Content = grdItem
                    };
                    return new Xamarin.Forms.ViewCell { View = frItem };
                })
            };
            // The tapped item is cast to PreCargaItem and used to open the label-printing window
            // for it.
            _listViewItens.ItemTapped += (sender, e) =>
            {
                PreCargaItem itemSelecionado = (PreCargaItem)e.Item;
                ImprimirEtiquetaPreCargaItem(itemSelecionado);
            };
            // Hidden until CarregarItensEndereco finds at least one item.
            _frListaItens = new Xamarin.Forms.Frame
            {
                BackgroundColor = Xamarin.Forms.Color.Transparent,
                BorderColor = Xamarin.Forms.Color.FromRgba(0, 0, 0, 0.5),
                Padding = new Xamarin.Forms.Thickness(2),
                Margin = new Xamarin.Forms.Thickness(5),
                Content = _listViewItens,
                IsVisible = false
            };

            var stBotoes = new Xamarin.Forms.Frame
            {
                BackgroundColor = Xamarin.Forms.Color.Transparent,
                BorderColor = Xamarin.Forms.Color.FromRgba(0, 0, 0, 0.5),
                Padding = new Xamarin.Forms.Thickness(5),
                Margin = new Xamarin.Forms.Thickness(5, 0),
                Content = new Xamarin.Forms.StackLayout
                {
                    Children =
                    {
                        btnBiparItens,
                        grdFiltroTipo
                    }
                }
            };
            // Page order from top to bottom: pre-load header, action buttons with location choice,
            // then the item list.
            this.Content = new Xamarin.Forms.ScrollView
            {
                Content = new Xamarin.Forms.StackLayout
                {
                    Padding = new Xamarin.Forms.Thickness(5),
                    Spacing = 5,
                    Children =
                    {
                        frListaCaminhoes,
                        stBotoes,
                        _frListaItens
                    }
                }
            };
            // Started from the constructor without waiting; since the method is async void, the
            // page is shown while the items are still loading.
            CarregarItensEndereco();
        }

        /// <summary>
        /// The modal push is not awaited, so this method returns before the printing page appears.
        /// </summary>
        private void ImprimirEtiquetaPreCargaItem(PreCargaItem pItem)
        {
            this.Navigation.PushModalAsync(new ImprimirEtiquetaPreCargaItemPage(_preCarga, pItem)); //Janela modal
        }

        /// <summary>
        /// Converts the entry text to a location code, fetches the location through the web
        /// service, and accepts it only if both checks on it pass. On success the field shows the
        /// location's description; on any failure the field is refocused.
        /// </summary>
        async void VerificarEndereco(object sender, EventArgs e)
        {
            // The field already shows the description of the confirmed location, so it is kept.
            if (_enderecamento != null && _txtEndereco.Text == _enderecamento.Descrever())
                return;
            // Cleared before the lookup so that a failed or rejected code never leaves the
            // previous location in place.
            _enderecamento = null;
            var codigo = Convert.ToInt32(_txtEndereco.Text);
            // A code of 0, for example from "0", is rejected with no lookup: the field is emptied
            // and refocused.
            if (codigo == 0)
            {
                _txtEndereco.Text = "";
                _txtEndereco.Focus();
                return;
            }
            Enderecamento enderecamento;
            try
            {
                // If the lookup throws, the message is shown and the typed code is left in the
                // field so it can be corrected.
                enderecamento = await EnderecamentoWs.Detalhe(codigo);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Endereço", ex.Message);
                _txtEndereco.Focus();
                return;
            }
            string mensagemErro;
            // The checks short-circuit: the client check runs only after AptoUso passes, so
            // mensagemErro holds the text of whichever check failed.
            if (!enderecamento.AptoUso(out mensagemErro) || !enderecamento.PermitirUtilizacaoCliente(_preCarga.CodigoCliente, out mensagemErro))
            {
                Util.ExibeMensagem("Endereço", mensagemErro);
                _txtEndereco.Text = "";
                _txtEndereco.Focus();
            }
            else
            {
                _enderecamento = enderecamento;
                // Because the field now holds the description, the next Completed or Unfocused
                // event returns early at the top instead of looking the location up again.
                _txtEndereco.Text = enderecamento.Descrever();
            }
        }

        /// <summary>
        /// The read text can be a pre-load item QR code or a product label. A valid QR code is
        /// resolved to its item's EAN through the web service; otherwise the product label is
        /// interpreted and its EAN taken. The entry is then replaced by the trimmed EAN and the
        /// list filtered by it.
        /// </summary>
        private void LocalizarProdutoViaEAN(object sender, EventArgs e)
        {
            try
            {
                var etiquetaPreCarga = new QrCodePreCargaItem(_txtEan.Text);

                string eanProduto = "";
                if (etiquetaPreCarga.Validado)
                {
                    // The web call is run on a pool thread and waited on, so this synchronous
                    // handler has the EAN before filtering. A failure there surfaces as an
                    // AggregateException, whose message is shown by the catch below.
                    Task.Run(async () =>
                    {
                        eanProduto = (await new PreCargaWs().DetalheItem(Convert.ToInt32(etiquetaPreCarga.IdPreCargaItem))).EAN;
                    }).Wait();
                }
                else
                {
                    var etiquetaProduto = EtiquetaProduto.InterpretarInput(_txtEan.Text);
                    eanProduto = etiquetaProduto.GetEan();
                }
                // Writing the resolved EAN back means a later Unfocused event reads it again; an
                // empty result lands in FiltrarListaItens as the "show everything" case.
                _txtEan.Text = eanProduto.Trim();
                FiltrarListaItens(eanProduto);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao bipar produto:" + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Fetches the items of the pre-load's code, replaces both ListaItens and the list source,
        /// and shows the list, EAN filter and camera only when there is at least one item.
        /// </summary>
        async void CarregarItensEndereco()
        {
            try
            {
                var preCargaWs = new PreCargaWs();
                // Set first as the default; it is overwritten below only when the fetched list has
                // items.
                _lblQtdItens.Text = "Essa Pré-Carga não possui itens";
                _preCarga.ListaItens = await preCargaWs.ListarItens(_preCarga.Codigo);
                // Assigning the full list removes any EAN filter shown before the reload, even
                // though the filter text in _txtEan stays as it was.
                _listViewItens.ItemsSource = _preCarga.ListaItens;
                if (_preCarga.ListaItens.Count > 0)
                {
                    _frListaItens.IsVisible = true;
                    _txtEan.IsVisible = true;
                    _imgBiparProduto.IsVisible = true;
                    _lblQtdItens.Text = string.Format("Qtd. Itens: {0}", _preCarga.ListaItens.Count);
                }
                // Stops the pull-to-refresh spinner after a successful load.
                _listViewItens.IsRefreshing = false;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Falha ao carregar os itens do endereço informado: ", ex.Message);
            }
        }

        /// <summary>
        /// An empty EAN restores the full list and plain count. Any other EAN keeps only the items
        /// whose EAN equals it exactly. For example, with 10 items of which 3 match, the label
        /// reads "Qtd. Itens: 10 | Filtrados: 3".
        /// </summary>
        private void FiltrarListaItens(string ean)
        {
            if (string.IsNullOrEmpty(ean))
            {
                _listViewItens.ItemsSource = _preCarga.ListaItens;
                _lblQtdItens.Text = string.Format("Qtd. Itens: {0}", _preCarga.ListaItens.Count);
                return;
            }

            // Filtering works on a copied list, so _preCarga.ListaItens keeps every item for the
            // next filter or for clearing the filter.
            var itens = _preCarga.ListaItens.ToList();
            itens = itens.Where(x => x.EAN == ean).ToList();

            _listViewItens.ItemsSource = itens;
            _lblQtdItens.Text = string.Format("Qtd. Itens: {0} | Filtrados: {1}", _preCarga.ListaItens.Count, itens.Count);
        }
    }
}
