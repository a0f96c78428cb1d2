/*
 * Shows the expeditions handed in by the caller, and opens the volume page for a tapped one after
 * loading its detail from ExpedicaoWs.Detalhe. The list is fixed at construction and is not
 * reloaded here; other pages rebuild this page with a fresh list. A button pushes
 * AdicionarExpedicaoPage, the Menu item replaces the whole navigation root with MainPage, and the
 * hardware back button is swallowed.
 */
using AppWms.Classes.Galrivan;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace FenreNix.Paginas.Expedicao
{
    public class ListaExpedicaoPage : ContentPage
    {
        /// <summary>
        /// Used both as ItemsSource and as the guard in SelecionaExpedicaoAsync. As a plain List it
        /// raises no change notifications for the ListView.
        /// </summary>
        private List<ExpedicaoGalrivan> _lista;
        private ListView _listView;

        public ListaExpedicaoPage(List<ExpedicaoGalrivan> lista)
        {
            Title = "Lista Expedição";
            _lista = lista;


            var btnMenu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary,
            };
            btnMenu.Clicked += async (sender, e) =>
            {
                // Setting MainPage to a new NavigationPage discards the current stack, including
                // the volume and list pages pushed before it.
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };

            ToolbarItems.Add(btnMenu);

            var btnNovo = new Button
            {
                Text = "Adicionar Expedição",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };


            btnNovo.Clicked += async (sender, e) =>
            {
                await Navigation.PushAsync(new AdicionarExpedicaoPage());
            };

            var layoutNovaVolumizacao = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };

            layoutNovaVolumizacao.Children.Add(btnNovo);

            _listView = new ListView
            {
                HasUnevenRows = true,
                ItemsSource = _lista,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var lblExpedicao = new Label();
                    // The three labels bind by name to ExpedicaoApres, ClienteApres and
                    // DataPrevisaoEmbarqueApres on each ExpedicaoGalrivan row. A renamed property
                    // leaves its label empty with no error.
                    lblExpedicao.SetBinding(Label.TextProperty, "ExpedicaoApres");
                    lblExpedicao.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

                    var lblCliente = new Label();
                    lblCliente.SetBinding(Label.TextProperty, "ClienteApres");
                    lblCliente.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblDthr = new Label();
                    lblDthr.SetBinding(Label.TextProperty, "DataPrevisaoEmbarqueApres");
                    lblDthr.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));


                    return new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(0, 10, 0, 0),
                            Orientation = StackOrientation.Vertical,
                            Children =
                            {
                               lblExpedicao,
                               lblCliente,
                               lblDthr
                            }
                        }
                    };
                })
            };

            _listView.ItemTapped += async (sender, e) =>
            {

                var selItem = (ExpedicaoGalrivan)e.Item;
                // Not awaited, so the tap handler returns before the detail call completes.
                SelecionaExpedicaoAsync(selItem.IdExpedicao);
            };

            var scrollView = new ScrollView()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            var stackList = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    layoutNovaVolumizacao,
                    scrollView
                }
            };

            Content = stackList;
        }

        /// <summary>
        /// Returning true keeps the hardware back button from popping this page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        async private void SelecionaExpedicaoAsync(int codExpedicao)
        {
            try
            {
                // Nothing happens when the list is null or empty or the id is 0.
                if (_lista == null || _lista.Count == 0 || codExpedicao == 0)
                    return;

                // The volume page receives this detail object and reads IdExpedicao and IdCliente
                // from it. It then reloads the same detail itself through Listar.
                var expedicaoGalrivan = await Ws.ExpedicaoWs.Detalhe(codExpedicao);

                await Navigation.PushAsync(new ExpedicaoVolumePage(expedicaoGalrivan));
            }
            catch (Exception ex)
            {
                // Errors are shown here, and a failed detail call leaves the user on this list.
                Util.ExibeMensagem("Erro", ex.Message);
            }
        }
    }
}
