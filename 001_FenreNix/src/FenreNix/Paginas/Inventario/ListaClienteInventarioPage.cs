/*
 * Lists the clients of an inventory and opens the address list of the tapped client. The clients
 * come straight from the ListaCliente collection of the InventarioGalrivan passed in, with no
 * fetch of its own. The same object is handed on to ListaEnderecoInventarioPage together with the
 * tapped client's IdCliente.
 */
using System;
using Xamarin.Forms;

namespace FenreNix.Paginas.Inventario
{
    public class ListaClienteInventarioPage : ContentPage
    {
        private AppWms.Models.InventarioGalrivan _inventarioGalrivan;
        private ListView _listView;

        public ListaClienteInventarioPage(AppWms.Models.InventarioGalrivan inventarioGalrivan)
        {
            Title = "Inventário";

            _inventarioGalrivan = inventarioGalrivan;

            ToolbarItem voltar = new ToolbarItem { Text = "Menu", Order = ToolbarItemOrder.Primary };
            // Instead of popping, this replaces the whole navigation stack with a new
            // NavigationPage rooted at MainPage, so any pages stacked above it are discarded.
            voltar.Clicked += async (sender, e) =>
            {
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };
            ToolbarItems.Add(voltar);

            var labelPrincipal = new Label
            {
                Text = "Lista de Clientes",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            };

            _listView = new ListView
            {
                HasUnevenRows = true,
                ItemsSource = _inventarioGalrivan.ListaCliente,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var nome = new Label();
                    // NomeCliente is resolved by name on each item, and a missing property leaves
                    // the row with an empty label.
                    nome.SetBinding(Label.TextProperty, "NomeCliente");
                    nome.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    nome.FontAttributes = FontAttributes.Bold;

                    return new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(0, 0),
                            Orientation = StackOrientation.Vertical,
                            Children =
                            {
                                nome
                            }
                        }
                    };
                })
            };

            _listView.ItemTapped += async (sender, e) =>
            {
                // Items are cast to ClienteInventarioGalrivan, so ListaCliente must hold only that type
                // or the tap throws.
                var cliente = (AppWms.Models.ClienteInventarioGalrivan)e.Item;
                // PushAsync stacks the address page on top of this one, so going back from it
                // returns here, unlike the Menu item above.
                await Navigation.PushAsync(new AppWms.Paginas.Inventario.ListaEnderecoInventarioPage(inventarioGalrivan, cliente.IdCliente));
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
    }
}
