/*
 * Last step of closing a shipment. Tapping an Item row stores its Text as PlacaVeiculo on the
 * EmbarqueGalrivan carried through the earlier pages, then asks for confirmation. On Sim it awaits
 * EmbarqueWs.Finalizar with the values gathered so far. When that returns true, it shows a success
 * message and pushes a new ListaEmbarquePage loaded from EmbarqueWs.ListaPendente. The Menu
 * toolbar item resets the app to MainPage, and back presses are ignored.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using AppWms.Classes.Galrivan;
using FenreNix.Ws;
using FenreNix.Classes;

namespace FenreNix.Paginas.Embarque
{
    public class ListaEmbarqueVeiculoPage : ContentPage
    {
        /// <summary>
        /// Used directly as the ListView source, with each row showing an entry's Text.
        /// </summary>
        List<Item> _lista;
        ListView _listView;

        public ListaEmbarqueVeiculoPage(EmbarqueGalrivan embarqueGalrivan, List<Item> lista)
        {
            Title = "Escolha o Veículo";

            _lista = lista;

            var toolbarItem = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };


            toolbarItem.Clicked += async (sender, e) =>
            {
                // Starts a new navigation stack at MainPage and drops the shipment data collected
                // on these pages.
                Xamarin.Forms.Application.Current.MainPage = new NavigationPage(new MainPage());
            };

            ToolbarItems.Add(toolbarItem);

            _listView = new ListView { HasUnevenRows = true, ItemsSource = _lista, HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var celula = new Label();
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
                // The plate is set before the dialog, so answering Não leaves it on the object
                // until another tap overwrites it.
                embarqueGalrivan.PlacaVeiculo = item.Text;

                // IdEmbarque is padded to six digits for the prompt, so 42 is shown as 000042.
                var aceitar = await DisplayAlert("Finalizar", "Tem certeza que deseja finalizar o embarque " + embarqueGalrivan.IdEmbarque.ToString("000000") + " ?",
                    "Sim", "Não");

                if (aceitar)
                {
                    // Sends carrier id and name, driver and plate collected across the three
                    // pages; each is whatever the earlier taps stored on this EmbarqueGalrivan.
                    var finalizou = await EmbarqueWs.Finalizar(embarqueGalrivan.IdEmbarque, embarqueGalrivan.IdTransportadora, embarqueGalrivan.NomeTransportadora,
                         embarqueGalrivan.NomeMotorista, embarqueGalrivan.PlacaVeiculo);

                    // On false nothing is shown and the page stays open, so another vehicle can be
                    // tapped.
                    if (finalizou)
                    {
                        Util.ExibeMensagem("Finalizar", "Embarque finalizado com sucesso");

                        var lstEmbarqueGalrivan = await EmbarqueWs.ListaPendente();

                        // The list page is pushed on top of the current stack, so the three
                        // selection pages stay beneath it.
                        await Navigation.PushAsync(new ListaEmbarquePage(lstEmbarqueGalrivan));
                    }
                }
                                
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
        /// Returning true consumes the hardware back press, so this page is left only by finishing
        /// the shipment or using Menu.
        /// </summary>
        protected override bool OnBackButtonPressed() => true;
    }
}
