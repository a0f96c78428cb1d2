/*
 * Shows products loaded from ProdutoWs, filters them as the user types, and starts label printing
 * when an item is tapped. The constructor builds the toolbar, search entry and list view, then
 * calls Listar synchronously, so the page stays blocked until the web service returns. Listar
 * stores the full result in _lista. Filtrar always filters from _lista and replaces the list
 * view's ItemsSource. Tapping an item asks for confirmation and checks the product's barcodes. If
 * none exist, it can generate one and asks for a second tap, otherwise it opens
 * ListarEtiquetaPorProduto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FenreNix.Paginas.Etiqueta;
using FenreNix.Ws;
using AppWms.Classes;
using Xamarin.Forms;

namespace FenreNix.Paginas.Produto
{
    public class ListaProdutoPage : ContentPage
    {
        private System.Collections.ObjectModel.ObservableCollection<AppWms.Classes.Produto> _lista;
        private ListView _listView;
        private Entry _txtProduto;

        public ListaProdutoPage()
        {
            Title = "Lista de Produtos";

            ToolbarItem toolBarItem = new ToolbarItem();
            toolBarItem.Text = "Menu";
            toolBarItem.Order = ToolbarItemOrder.Secondary;
            toolBarItem.Clicked += async (sender, e) => {

                  // Replaces the whole application root with a new NavigationPage on MainPage
                  // instead of pushing a page, so this page's navigation stack is discarded.
                  Application.Current.MainPage = new NavigationPage(new MainPage());
            };

            ToolbarItems.Add(toolBarItem);

            _txtProduto = new Entry {

                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código ou Descrição",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center
            };

            _txtProduto.TextChanged += (sender, e) =>
            {
                Filtrar();
            };

            // _lista is still null here because Listar has not run yet, so the items only appear
            // when Listar assigns ItemsSource.
            _listView = new ListView { HasUnevenRows = true, ItemsSource = _lista ,HeightRequest=40,

                ItemTemplate = new DataTemplate(() =>
                {
                    Label txt = new Label();
                    txt.SetBinding(Label.TextProperty, "ProdutoApres");
                    txt.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    txt.FontAttributes = FontAttributes.Bold;
                    ViewCell vCell = new ViewCell();
                    vCell.View = new StackLayout
                    {
                        Margin = new Thickness(5, 20),
                        
                        Children = { txt },
                        Orientation = StackOrientation.Horizontal

                    };
                    return vCell;


                })
            };

            _listView.ItemTapped += async(sender, e) => 
            {
                bool imprimir = await DisplayAlert("Imprimir", "Deseja imprimir a etiqueta deste produto?", "Sim", "Não");
                
                if (!imprimir)
                    return;

                // e.Item comes from whichever sequence is the current ItemsSource, either the full
                // list or a filtered one, and both hold Produto objects.
                var produto = (AppWms.Classes.Produto)e.Item;

                var codigos = await ProdutoWs.ListaCodigoBarrasProdutoAsync(produto.Codigo);

                if (codigos.Count == 0)
                {
                    var gerarCodigo = await DisplayAlert("Código Barras", "Este produto não possui código de barras cadastrado. Deseja gerar um código interno?", "Sim", "Não");

                    if (!gerarCodigo)
                        return;

                    var resultado = await ImpressoraEtiquetaWs.GeraCodigoBarrasProduto(produto.Codigo);

                    // After a generation reported as successful, the barcodes are fetched again to
                    // confirm one exists. Printing never happens in the same tap: the user must
                    // tap the product again.
                    if (resultado)
                    {
                        var codigosConfirmacao = await ProdutoWs.ListaCodigoBarrasProdutoAsync(produto.Codigo);

                        if(codigosConfirmacao.Count == 0)
                        {
                            Util.ExibeMensagem("Codigo de Barras", "Não é possível prosseguir, pois o código de barras não foi gerado.");
                            return;
                        }

                        await Util.ExibeMensagemAsync("Sucesso", "Código de barras gerado! Toque novamente para imprimir a etiqueta.");

                        return;
                    }
                    else
                    {
                        await Util.ExibeMensagemAsync("Falha", "Não foi possível gerar o código de barras! Favor informar o suporte.");
                        return;
                    }
                }

                // Reached only when the product already has at least one barcode.
                await Util.AdicionarPaginaNavegacao(new ListarEtiquetaPorProduto(produto.Codigo, ""), true);
            };

            // Runs before Content is set, so the constructor does not finish until the product
            // list has been loaded or the error shown.
            Listar();

            Content = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { _txtProduto,
                             new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = _listView } }
            };
        }

        private void Listar()
        {
            try
            {
                List<AppWms.Classes.Produto> listaProduto = new List<AppWms.Classes.Produto>();

                // The web call runs on a separate task, and Wait blocks the calling thread until
                // it finishes. A failure inside the task surfaces from Wait and is shown by the
                // catch below.
                Task task = new Task(() =>
                {
                    listaProduto = ProdutoWs.ListaAsync().Result;
                });

                task.Start();
                task.Wait();
        
                _lista = new System.Collections.ObjectModel.ObservableCollection<AppWms.Classes.Produto>(listaProduto);

                var listaCarregada = _lista;

                _listView.ItemsSource = listaCarregada;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
        }

        private void Filtrar()
        {
            try
            {
                // Starting from the full _lista on every keystroke means deleting characters
                // widens the results again.
                IEnumerable<AppWms.Classes.Produto> listaFiltrando = _lista;

                // A null or empty search text shows the whole list unchanged.
                if (!string.IsNullOrEmpty(_txtProduto.Text))
                {
                    // The comparison is case-insensitive and trims the typed text. For example, "
                    // ab " becomes "AB" and matches a Descricao of "Cabo", because "CABO" contains
                    // "AB".
                    listaFiltrando = listaFiltrando.Where(m => m.CodigoProduto.ToString().ToUpper().Contains(_txtProduto.Text.Trim().ToUpper()) || m.Descricao.ToUpper().Contains(_txtProduto.Text.Trim().ToUpper()) ||
                                                               m.Referencia.ToUpper().Contains(_txtProduto.Text.Trim().ToUpper()));
                }

                // The filtered sequence is lazy, so the Where clause is evaluated when the list
                // view enumerates it, not on this line.
                _listView.ItemsSource = listaFiltrando;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", ex.Message);
            }
        }
    }
}
