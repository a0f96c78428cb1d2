/*
 * Shows the products already counted at one inventory position and lets the user delete a count by
 * tapping it. The constructor fetches the list from InventarioWs.ListaProdutoContado and waits for
 * it before building the list view, so the page opens with its data in place. Leaving and
 * refreshing both replace Application.Current.MainPage with a new NavigationPage. Voltar rebuilds
 * the counting page from the same constructor arguments. A successful delete builds a fresh copy
 * of this page, whose constructor loads the list again.
 */
using AppWms.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FenreNix.Paginas.Inventario
{
    public class InventarioProdutoContadoPosicaoPage : ContentPage
    {
        private InventarioGalrivan _inventarioGalrivan;
        private uint _idPosicaoGalrivan;
        private uint _idCliente;
        private List<AppWms.Classes.Produto> _lista;
        private ListView _listView;

        public InventarioProdutoContadoPosicaoPage(InventarioGalrivan inventarioGalrivan, uint idPosicaoGalrivan, uint idCliente, ushort contagem, InventarioPosicaoGalrivan inventarioPosicao)
        {
            Title = "Contagem de Produtos";
            _inventarioGalrivan = inventarioGalrivan;
            _idPosicaoGalrivan = idPosicaoGalrivan;
            _idCliente = idCliente;
            _lista = new List<AppWms.Classes.Produto>();

            // The fetch runs on a separate task, and the constructor blocks on Wait until _lista
            // is filled. If the call faults, Wait throws an AggregateException, and nothing here
            // catches it, so it leaves the constructor.
            Task task = new Task(() =>
            {
                Ws.InventarioWs inventarioWs = new Ws.InventarioWs();

                _lista = inventarioWs.ListaProdutoContado(idPosicaoGalrivan).Result;
            });

            task.Start();
            task.Wait();

            ToolbarItem voltar = new ToolbarItem { Text = "Voltar", Order = ToolbarItemOrder.Primary };
            // The handler keeps all five constructor arguments so the counting page can be rebuilt
            // for the same inventory, position, client and count number.
            voltar.Clicked += async (sender, e) =>
            {
                Application.Current.MainPage = new NavigationPage(new AppWms.Paginas.Inventario.InventarioContagemPage(inventarioGalrivan, idPosicaoGalrivan, idCliente, contagem, inventarioPosicao));
            };
            ToolbarItems.Add(voltar);

            var labelPrincipal = new Label
            {
                Text = "Produtos para Contados",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                IsVisible = false
            };

            labelPrincipal.Text = "Produtos para Recontagem";

            // ItemsSource gets the plain List loaded above. The page never changes that list in
            // place, so a delete shows only once a new page is built.
            _listView = new ListView
            {
                HasUnevenRows = true,
                ItemsSource = _lista,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var produto = new Label();
                    // Binding paths are property names looked up on each AppWms.Classes.Produto at
                    // run time. A missing or misspelled name leaves the label blank rather than
                    // failing.
                    produto.SetBinding(Label.TextProperty, "ProdutoApres");
                    produto.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    produto.FontAttributes = FontAttributes.Bold;

                    var loteValidade = new Label();
                    loteValidade.SetBinding(Label.TextProperty, "LoteValidadeApres");
                    loteValidade.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    loteValidade.FontAttributes = FontAttributes.Bold;

                    var quantidade = new Label();
                    quantidade.SetBinding(Label.TextProperty, "QuantidadeApres");
                    quantidade.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    quantidade.FontAttributes = FontAttributes.Bold;

                    return new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(0, 10),
                            Orientation = StackOrientation.Vertical,
                            Children =
                            {
                                produto, loteValidade, quantidade
                            }
                        }
                    };
                })
            };

            _listView.ItemTapped += async (sender, e) =>
            {
                var produto = (AppWms.Classes.Produto)e.Item;

                try
                {
                    bool result = await DisplayAlert("Excluir",
                        "Tem certeza que deseja excluir a contagem desse item?", "Sim", "Não");

                    if (result)
                    {
                        Ws.InventarioWs inventarioWs = new Ws.InventarioWs();

                        // IdEntradaItem is turned into text and parsed back as uint. A negative or
                        // non-numeric value throws a FormatException or OverflowException, which
                        // the catch below shows as an error. A false result from the service shows
                        // nothing and leaves the page as it is.
                        if (await inventarioWs.ExcluirProdutoContado(uint.Parse(produto.IdEntradaItem.ToString()))) {

                            Util.ExibeMensagem("Sucesso", "Contagem excluída com sucesso");
                            // Rebuilding the page re-runs the constructor's fetch, which is how
                            // the deleted row disappears from the list.
                            Application.Current.MainPage = new NavigationPage(new InventarioProdutoContadoPosicaoPage(inventarioGalrivan, idPosicaoGalrivan, idCliente, contagem, inventarioPosicao));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", ex.Message);
                }
            };

            var scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            Content = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
            {
                labelPrincipal,
                scrollView
            }
            };
        }

        /// <summary>
        /// Returning true cancels the hardware back button, so the way back from this page is the
        /// Voltar toolbar item.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }
    }
}
