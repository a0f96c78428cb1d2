/*
 * Presents the lot and validity entries of a product list as a picker and returns the choice
 * through the shared statics FenreNix.App.Lote and FenreNix.App.Validade. Tapping a row clears
 * both statics, fills only the fields the product is controlled by, and pops the modal. The page
 * that opened it must read the statics after it closes. The Menu item instead replaces the
 * application's root page with a new main page.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using AppWms.Classes.Galrivan;

namespace AppWms.Paginas.PreEntrada
{
    public class ListaPreEntradaProdutoLoteValidadeArmazenamentoGalrivanPage : ContentPage
    {
        List<PreEntradaProdutoGalrivan> _lista;
        ListView _listView;
        Entry _txtCodPreEntrada;

        public ListaPreEntradaProdutoLoteValidadeArmazenamentoGalrivanPage(List<PreEntradaProdutoGalrivan> lista)
        {
            Title = "Lote/Validade";

            _lista = lista;

            var toolBarItem1 = new ToolbarItem { Text = "Menu", Order = ToolbarItemOrder.Primary };
            toolBarItem1.Clicked += async (sender, e) => {

                // Replaces the whole navigation root, including any modal stack, with a new main
                // page instead of popping back to the caller.
                Application.Current.MainPage = new NavigationPage(new FenreNix.MainPage());
            };
            this.ToolbarItems.Add(toolBarItem1);
            
            // Bound directly to the list passed in. Each row shows LoteValidadeApres.
            _listView = new ListView { HasUnevenRows = true, ItemsSource = _lista, HeightRequest = 40, ItemTemplate = new DataTemplate(() =>
            {
                var lblLote = new Label();
                
                lblLote.SetBinding(Label.TextProperty, "LoteValidadeApres");
                lblLote.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

                return new ViewCell
                {
                    View = new StackLayout
                    {
                        Padding = new Thickness(0, 10, 0, 0),
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                            lblLote
                        }
                    }
                };
            })
            };

            _listView.ItemTapped += new System.EventHandler<ItemTappedEventArgs>((sender, e) =>
            {
                var t = (PreEntradaProdutoGalrivan)e.Item;

                // Both statics are cleared first so a value from an earlier pick cannot survive.
                // For example, a lot-only product leaves Validade as "".
                FenreNix.App.Lote = "";
                FenreNix.App.Validade = "";

                if (t.ProdutoControladoPorLote && t.ProdutoControladoPorValidade)
                {
                    FenreNix.App.Lote = t.Lote;
                    // Validity is written as yyyy-MM-dd, matching the format the count page sends
                    // to the server.
                    FenreNix.App.Validade = t.Validade.ToString("yyyy-MM-dd");
                }
                else if (t.ProdutoControladoPorLote)
                {
                    FenreNix.App.Lote = t.Lote;
                }
                else if (t.ProdutoControladoPorValidade)
                {
                    FenreNix.App.Validade = t.Validade.ToString("yyyy-MM-dd");
                }

                // The pop is not awaited. Both statics are already set by this point, so the
                // caller sees the chosen values when it reappears.
                this.Navigation.PopModalAsync();
            });

            var listScrollPesagens = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            var stackPage = new StackLayout
            {
                Padding = 10,

                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    listScrollPesagens
                }
            };

            Content = stackPage;
        }
    }
}
