/*
 * Lists pending shipments as EmbarqueGalrivan rows and is the page the shipment flow returns to.
 * Tapping a row passes its IdEmbarque to SelecionaEmbarqueAsync, which loads the details with
 * EmbarqueWs.Detalhe and pushes EmbarqueVolumePage. Any exception there is shown to the user as a
 * message. The Adicionar Embarque button awaits ExpedicaoWs.ListaPendente and opens
 * AdicionarEmbarquePage with the result. The Menu toolbar item resets the app to MainPage, and the
 * hardware back button is suppressed.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using AppWms.Classes.Galrivan;
using FenreNix.Ws;

namespace FenreNix.Paginas.Embarque
{
    /// <summary>
    /// The caller supplies a ready list; ListaEmbarqueVeiculoPage builds a new instance after
    /// finishing a shipment, using the list from EmbarqueWs.ListaPendente.
    /// </summary>
    public class ListaEmbarquePage : ContentPage
    {
        /// <summary>
        /// SelecionaEmbarqueAsync also reads this list and does nothing when it is null or empty.
        /// </summary>
        List<EmbarqueGalrivan> _lista;
        ListView _listView;

        public ListaEmbarquePage(List<EmbarqueGalrivan> lista)
        {
            Title = "Lista Embarque";
            _lista = lista;

            var toolbarItem = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };


            toolbarItem.Clicked += async (sender, e) =>
            {
                // This discards the whole navigation stack and starts over from MainPage inside a
                // new NavigationPage.
                Xamarin.Forms.Application.Current.MainPage = new NavigationPage(new MainPage());
            };

            ToolbarItems.Add(toolbarItem);

            var btnNovoEmbarque = new Button
            {
                Text = "Adicionar Embarque",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            btnNovoEmbarque.Clicked += async (sender, e) =>
            {
                // The pending list for the new-shipment page is fetched only when the button is
                // tapped, not when this page is built.
                var lstExpedGalrivan = await ExpedicaoWs.ListaPendente();

                await Navigation.PushAsync(new AdicionarEmbarquePage(lstExpedGalrivan));
            };

            var stackTopo = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                { 
                    btnNovoEmbarque
                }
            };

            // Each row stacks three labels bound to EmbarqueApres, ClienteApres and
            // DataEmbarqueApres of its EmbarqueGalrivan; the middle one uses the small font and
            // the other two the medium font.
            _listView = new ListView { HasUnevenRows = true, ItemsSource = _lista, HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var celulaCodEmbarque = new Label();
                    celulaCodEmbarque.SetBinding(Label.TextProperty, "EmbarqueApres");
                    celulaCodEmbarque.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

                    var celulaNomeCliente = new Label();
                    celulaNomeCliente.SetBinding(Label.TextProperty, "ClienteApres");
                    celulaNomeCliente.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var celulaDataEmbarque = new Label();
                    celulaDataEmbarque.SetBinding(Label.TextProperty, "DataEmbarqueApres");
                    celulaDataEmbarque.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

                    var viewCell = new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(0, 10, 0, 0),
                            Orientation = StackOrientation.Vertical,
                            Children =
                            {
                                celulaCodEmbarque,
                                celulaNomeCliente,
                                celulaDataEmbarque
                            }
                        }
                    };

                    return viewCell;
                })
            };

            _listView.ItemTapped += async (sender, e) =>
            {
                // The handler only passes the id on; the loading and the error handling both
                // happen in SelecionaEmbarqueAsync.
                var item = (EmbarqueGalrivan)e.Item;               

                SelecionaEmbarqueAsync(item.IdEmbarque);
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
                    stackTopo,
                    scroolViewLst
                }
            };


            Content = stackLst;
        }

        /// <summary>
        /// Returning true consumes the hardware back press, so this page cannot be popped with the
        /// back button.
        /// </summary>
        protected override bool OnBackButtonPressed() => true;

        /// <summary>
        /// Works from the id alone and fetches a new detail object instead of reusing the tapped
        /// row.
        /// </summary>
        async void SelecionaEmbarqueAsync(int codEmbarque)
        {
            try
            {
                // Returns without a message when there is no list or the id is 0, so tapping a row
                // whose IdEmbarque is 0 opens nothing.
                if (_lista == null || _lista.Count == 0 || codEmbarque == 0)
                {
                    return;
                }
                        

                var embarqueGalrivan = await EmbarqueWs.Detalhe(codEmbarque);                    

                await Navigation.PushAsync(new EmbarqueVolumePage(embarqueGalrivan, true));
            }
            catch (Exception ex)
            {
                // Any failure in the lookup or navigation is caught here and shown to the user.
                Util.ExibeMensagem("Erro", ex.Message);
            }
        }
       
    }
}
