/*
 * Lists the open inventories fetched from InventarioWs and lets the operator pick one. The list is
 * loaded synchronously at the start of the constructor, before the ListView is created, so the
 * view is built with its items already in place. Tapping an inventory with exactly one client
 * stores that client in App.ClienteOperacao and opens the address list for it. The Menu toolbar
 * button replaces the whole navigation stack with a new one rooted at MainPage.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FenreNix;
using FenreNix.Classes;
using FenreNix.Paginas.Inventario;
using FenreNix.Ws;
using AppWms.Classes;
using AppWms.Models;
using Xamarin.Forms;

namespace AppWms.Paginas.Inventario
{
    public class ListaInventarioAbertoPage : ContentPage
    {
        List<InventarioGalrivan> _lista;
        ListView _listView;

        public ListaInventarioAbertoPage()
        {

            Title = "Lista de Inventários Abertos";

            // The worker task is started and waited on, so _lista is set before ItemsSource =
            // _lista below reads it; a failed call surfaces from Wait and stops the page from
            // being constructed.
            var task = new System.Threading.Tasks.Task(() =>
            {
                _lista = new InventarioWs().Lista().Result;
            });
            task.Start();
            task.Wait();

            var toolBarItem = new ToolbarItem();
            toolBarItem.Text = "Menu";
            toolBarItem.Order = ToolbarItemOrder.Primary;
            toolBarItem.Clicked += new EventHandler(async (s, a) =>
            {
                // Setting MainPage to a new NavigationPage drops every page stacked above this one
                // instead of popping back to it.
                Application.Current.MainPage = new NavigationPage(new MainPage());
            });

            ToolbarItems.Add(toolBarItem);

            #region Controles de Tela
            var lblTituloTela = new Label { Text = "Relação de Inventários Abertos", FontSize = 14, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };

            _listView = new ListView
            {
                HasUnevenRows = true,
                ItemsSource = _lista,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {

                    Label descricaoLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), FontAttributes = FontAttributes.Bold };
                    // Each row shows three properties of InventarioGalrivan: InventarioApres and
                    // DataAberturaApres in medium bold, then ClienteApres in small bold.
                    descricaoLabel.SetBinding(Label.TextProperty, "InventarioApres");

                    Label dataLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), FontAttributes = FontAttributes.Bold };
                    dataLabel.SetBinding(Label.TextProperty, "DataAberturaApres");

                    Label lblUsuario = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), FontAttributes = FontAttributes.Bold };
                    lblUsuario.SetBinding(Label.TextProperty, "ClienteApres");

                    var esquerda = new ViewCell();
                    esquerda.View = new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        Children = {
                            descricaoLabel,dataLabel,lblUsuario
                        }
                    };
                    return esquerda;
                })
            };

            _listView.ItemTapped += async (sender, e) =>
            {

                InventarioGalrivan inventarioAberto = (InventarioGalrivan)e.Item;
                // A count must have exactly one client. Zero or several warns the operator and
                // leaves the handler before App.ClienteOperacao is changed.
                if (inventarioAberto.ListaCliente.Count != 1)
                {
                    await DisplayAlert("Atenção", "O inventário só deve possuir 1 cliente", "OK");
                    return;
                }
                // A fresh Cliente replaces whatever client an earlier selection stored, so only
                // this inventory's client remains.
                App.ClienteOperacao = new Cliente();
                // IdCliente goes through its string form before int.Parse, so this works for any
                // type whose text is a valid int; for example, 42 becomes "42" and then 42.
                App.ClienteOperacao.IdCliente = int.Parse(inventarioAberto.ListaCliente[0].IdCliente.ToString());
                App.ClienteOperacao.Nome = inventarioAberto.ListaCliente[0].NomeCliente;

                if (inventarioAberto.ComAjuste || inventarioAberto.ListaCliente.Count == 1)
                {
                    // The address page receives the whole inventory and the single client's id.
                    await Navigation.PushAsync(new ListaEnderecoInventarioPage(inventarioAberto, inventarioAberto.ListaCliente[0].IdCliente));
                }
                else
                {
                    await Navigation.PushAsync(new ListaClienteInventarioPage(inventarioAberto));
                }



            };
            #endregion

            var sclListaPedido = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = _listView };
            this.Content = new StackLayout
            {
                Padding = new Thickness(10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {                 
                   lblTituloTela,
                    sclListaPedido
                }
            };
        }
    }
}
