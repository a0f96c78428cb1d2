/*
 * Shows the drivers as a list of Item rows. Tapping a row writes its Text onto the
 * EmbarqueGalrivan handed over by the carrier page. The page then awaits EmbarqueWs.ListaVeiculo
 * for that object's IdTransportadora and pushes ListaEmbarqueVeiculoPage with the same object and
 * the loaded list. The object is passed along rather than rebuilt, so the carrier values set
 * earlier travel with it to the last step. A Menu toolbar item resets the app to MainPage, and the
 * hardware back button is suppressed.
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
    /// Second step of closing a shipment: picks the driver after the carrier and hands the same
    /// EmbarqueGalrivan on to the vehicle step.
    /// </summary>
    public class ListaEmbarqueMotoristaPage : ContentPage
    {
        /// <summary>
        /// Kept exactly as the caller supplied it and used directly as the ListView source; each
        /// row shows an entry's Text.
        /// </summary>
        List<Item> _lista;
        ListView _listView;

        /// <summary>
        /// IdTransportadora must already be set on embarqueGalrivan, because the tap handler uses
        /// it to load the vehicles.
        /// </summary>
        public ListaEmbarqueMotoristaPage(EmbarqueGalrivan embarqueGalrivan, List<Item> lista)
        {
            Title = "Escolha o Motorista";

            _lista = lista;

            var toolbarItem = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };


            toolbarItem.Clicked += async (sender, e) =>
            {
                // Replacing MainPage with a new NavigationPage drops the whole navigation stack,
                // this page included, instead of popping back one step.
                Xamarin.Forms.Application.Current.MainPage = new NavigationPage(new MainPage());
            };

            ToolbarItems.Add(toolbarItem);

            _listView = new ListView { HasUnevenRows = true, ItemsSource = _lista, HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var celula = new Label();
                    // The row shows Item.Text, the same value that becomes NomeMotorista when the
                    // row is tapped.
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
                // Only the driver's name is kept; the Item's Value is not read here, unlike the
                // carrier step, which parses it as an id.
                embarqueGalrivan.NomeMotorista = item.Text;
                              
                // Vehicles are looked up by the carrier chosen on the previous page, not by the
                // driver just picked.
                var lst = await EmbarqueWs.ListaVeiculo(embarqueGalrivan.IdTransportadora);

                await Navigation.PushAsync(new ListaEmbarqueVeiculoPage(embarqueGalrivan, lst));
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
        /// Returning true consumes the hardware back press, so the user can only leave by tapping a
        /// row or the Menu item.
        /// </summary>
        protected override bool OnBackButtonPressed() => true;
    }
}
