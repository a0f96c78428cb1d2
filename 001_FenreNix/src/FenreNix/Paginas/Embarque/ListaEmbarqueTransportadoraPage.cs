/*
 * Shows the carriers as a list of Item rows. Tapping a row sets the carrier fields on the
 * EmbarqueGalrivan it was given and awaits EmbarqueWs.ListaMotorista for the new id. It then
 * pushes ListaEmbarqueMotoristaPage with the same object and the loaded drivers. The id stored
 * here is read again on the driver page to load the vehicles. A Menu toolbar item resets the app
 * to MainPage, and back presses are ignored.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using AppWms.Classes.Galrivan;
using FenreNix.Ws;
using FenreNix.Classes;

namespace FenreNix.Paginas.Embarque
{
    /// <summary>
    /// First step of closing a shipment: picks the carrier and stores both its id and name on the
    /// shared EmbarqueGalrivan.
    /// </summary>
    public class ListaEmbarqueTransportadoraPage : ContentPage
    {
        /// <summary>
        /// Used directly as the ListView source; each row shows an entry's Text, while its Value is
        /// read only on tap.
        /// </summary>
        List<Item> _lista;
        ListView _listView;

        public ListaEmbarqueTransportadoraPage(EmbarqueGalrivan embarqueGalrivan, List<Item> lista)
        {
            Title = "Escolha a Transportadora";

            _lista = lista;

            var toolbarItem = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };


            toolbarItem.Clicked += async (sender, e) =>
            {
                // Replaces the navigation stack with a new one rooted at MainPage, dropping the
                // selection made so far along with this page.
                Xamarin.Forms.Application.Current.MainPage = new NavigationPage(new MainPage());
            };

            ToolbarItems.Add(toolbarItem);

            _listView = new ListView { HasUnevenRows = true, ItemsSource = _lista, HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var celula = new Label();
                    // Only Text is displayed; Value stays hidden until the row is tapped.
                    celula.SetBinding(Label.TextProperty, "Text");
                    celula.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));


                    var viewCell = new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(0, 10, 0, 0),
                            Orientation = StackOrientation.Vertical,
                            Children =
                                    {
                                         celula
                                    }
                        }
                    };

                    return viewCell;
                })
            };

            _listView.ItemTapped += async (sender, e) =>
            {
                var item = (Item)e.Item;
                // Value holds the carrier id as text and is parsed here, so "17" becomes 17. Among
                // these pages this is the only place that sets IdTransportadora, which both the
                // driver and vehicle lookups use.
                embarqueGalrivan.IdTransportadora = int.Parse(item.Value);
                embarqueGalrivan.NomeTransportadora = item.Text;

                // The drivers are loaded with the id just parsed, so they belong to the carrier
                // that was tapped.
                var lst = await EmbarqueWs.ListaMotorista(embarqueGalrivan.IdTransportadora);

                await Navigation.PushAsync(new ListaEmbarqueMotoristaPage(embarqueGalrivan, lst));
            };

            var scroolViewLst = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };


            var stackLst = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    scroolViewLst
                }
            };


            Content = stackLst;
        }

        /// <summary>
        /// Returning true consumes the hardware back press, so the user moves on only by tapping a
        /// carrier or using Menu.
        /// </summary>
        protected override bool OnBackButtonPressed() => true;
    }
}
