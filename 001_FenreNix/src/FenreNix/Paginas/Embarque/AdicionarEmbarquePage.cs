/*
 * Lists the expeditions handed in by the caller and lets the user create a shipment for one of
 * them. Tapping a row asks for confirmation, builds an EmbarqueGalrivan from that expedition's
 * client and expedition ids, and saves it through EmbarqueWs.Gravar. A positive returned id counts
 * as success: the app's root page is replaced by EmbarqueVolumePage for the new shipment. The Menu
 * toolbar item also replaces the root page, and the device back button is disabled, so these root
 * swaps are the way off this page.
 */
using FenreNix.Paginas.Embarque;
using FenreNix.Ws;
using AppWms.Classes.Galrivan;
using AppWms.Paginas;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace FenreNix.Paginas.Embarque
{
    public class AdicionarEmbarquePage : ContentPage
    {
        /// <summary>
        /// The caller's list is used directly as ItemsSource; being a plain List, later changes to
        /// it do not refresh the rows.
        /// </summary>
        private List<ExpedicaoGalrivan> _lista;
        private ListView _listView;

        public AdicionarEmbarquePage(List<ExpedicaoGalrivan> lista)
        {
            Title = "Informe a Expedição";
            _lista = lista;
            var menu = new ToolbarItem { Text = "Menu", Order = ToolbarItemOrder.Primary };
            // Replaces the whole navigation stack with a fresh MainPage instead of popping back.
            menu.Clicked += async (sender, e) => { Application.Current.MainPage = new NavigationPage(new MainPage()); };
            ToolbarItems.Add(menu);
            // Each row stacks three labels bound to the presentation properties of
            // ExpedicaoGalrivan.
            _listView = new ListView
            {
                HasUnevenRows = true,
                ItemsSource = _lista,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label codigo = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) };
                    codigo.SetBinding(Label.TextProperty, "ExpedicaoApres");

                    Label cliente = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
                    cliente.SetBinding(Label.TextProperty, "ClienteApres");

                    Label dataprevisaoembarque = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) };
                    dataprevisaoembarque.SetBinding(Label.TextProperty, "DataPrevisaoEmbarqueApres");

                    ViewCell row = new ViewCell();
                    row.View = new StackLayout
                    {
                        Padding = new Thickness(0, 10, 0, 0),
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                            codigo,
                            cliente,
                            dataprevisaoembarque
                        }
                    };
                    return row;
                })
            };
            _listView.ItemTapped += async (object sender, ItemTappedEventArgs e) =>
            {
                var expedicaoGalrivan = (ExpedicaoGalrivan)e.Item;
                try
                {
                    // The expedition id is zero-padded to six digits in the prompt, so 42 shows as
                    // "000042".
                    if (await DisplayAlert("Criar Embarque", "Tem certeza que deseja criar o embarque da expedição " + expedicaoGalrivan.IdExpedicao.ToString("000000") + " ?", "Sim", "Não"))
                    {
                        var embarque = new EmbarqueGalrivan();
                        embarque.IdCliente = expedicaoGalrivan.IdCliente;
                        embarque.IdExpedicao = expedicaoGalrivan.IdExpedicao;
                        // The id returned by the service is written back onto the same object that
                        // is then handed to the next page.
                        embarque.IdEmbarque = await EmbarqueWs.Gravar(embarque);

                        // An id of zero or less is taken as not saved: no message is shown and the
                        // page stays as it is.
                        if (embarque.IdEmbarque > 0)
                        {
                            Util.ExibeMensagem("Salvar", "Embarque adicionado com sucesso");
                            Application.Current.MainPage = new NavigationPage(new EmbarqueVolumePage(embarque, true));
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the prompt, the save or the navigation is shown as a
                    // message, and the list stays on screen.
                    Util.ExibeMensagem("Erro", ex.Message);
                }
            };
            Content = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press, so the device back button does nothing here.
            return true;
        }
    }
}
