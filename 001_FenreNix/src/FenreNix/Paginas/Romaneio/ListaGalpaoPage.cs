/*
 * Lists galpões as tappable rows with a text filter, and sends the tapped galpão's code and name
 * on to ListaRuaPage. It is the first step of a chain that goes galpão, then rua, then fileira,
 * then bloco. The romaneio id is carried along to each step. In the constructor, ListaGalpao loads
 * the rows once from the web service, and then Listar fills the list view. Typing in the filter
 * box reruns Listar against those stored rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;
using System.Linq;
using System.Collections;
using AppWms.Classes;
using FenreNix.Ws;
using FenreNix.Classes;

namespace FenreNix.Paginas.Romaneio
{
    public class ListaGalpaoPage : ContentPage
    {
        Entry _txtBusca;
        /// <summary>
        /// Full set of galpão rows returned by the service. It is initialised empty so Listar has a
        /// list to copy even when loading fails.
        /// </summary>
        List<Enderecamento> _listaBean;
        /// <summary>
        /// Recreated from _listaBean on each Listar call, so every filter runs over all rows.
        /// </summary>
        ObservableCollection<Enderecamento> _lista;
        ListView _listView;
        Label _selecionarGalpao;
        public ListaGalpaoPage(int idRomaneio)
        {
            try
            {
                this.Title = "Galpão";
                this.BackgroundImageSource = "fundo.png";

                _listaBean = new List<Enderecamento>();

                var ToolbarItem = new ToolbarItem() { Text = "Menu", Order = ToolbarItemOrder.Primary };
                // Discards the current navigation stack and makes MainPage the root again.
                ToolbarItem.Clicked += async (sender, e) => { Application.Current.MainPage = new NavigationPage(new MainPage()); };
        
                ToolbarItems.Add(ToolbarItem);

                _selecionarGalpao = new Label
                {
                    Text = "Selecione o Galpão",
                    TextColor = Color.White,
                    FontSize = 25 ,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                };

                _listView = new ListView { HasUnevenRows = true, HeightRequest = 40 };
                _listView.ItemTemplate = new DataTemplate(() =>
                {
                    Label lname = new Label();
                    // Runtime binding to the GalpaoApres property of each Enderecamento; the name
                    // must match that property exactly.
                    lname.SetBinding(Label.TextProperty, "GalpaoApres");
                    lname.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    lname.FontAttributes = FontAttributes.Bold;
                    lname.TextColor = Color.White;

                    StackLayout slName = new StackLayout();
                    slName.HorizontalOptions = LayoutOptions.FillAndExpand;
                    slName.Padding = 5;
                    slName.Children.Add(lname);

                    StackLayout slHorizontal = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = 5 };
                    slHorizontal.Children.Add(slName);

                    ViewCell listItem = new ViewCell { View = slHorizontal };

                    return listItem;
                });

                // On tap, builds a new navigation stack on ListaRuaPage from the row's
                // CodigoGalpao and Galpao. The captured romaneio id goes along with them.
                _listView.ItemTapped += async (sender, e) =>
                {
                    var tabela = ((Enderecamento)e.Item);

                    Application.Current.MainPage = new NavigationPage(new ListaRuaPage(idRomaneio, tabela.CodigoGalpao, tabela.Galpao));
                };


                _txtBusca = new Entry
                {
                    Placeholder = "filtrar...",
                    PlaceholderColor = Color.WhiteSmoke,
                    HorizontalTextAlignment = TextAlignment.Center,
                };
                // Runs the filter on each edit. Clearing the box shows every galpão again.
                _txtBusca.TextChanged += (sender, e) => { _listView.ItemsSource = Listar(_txtBusca.Text); };

               
                var scrollView = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = _listView };

                StackLayout stackLayout = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                        _selecionarGalpao,
                        _txtBusca,
                        scrollView,
                    },
                };

                // Loading has to come before Listar, because Listar only reads what is already in
                // _listaBean.
                ListaGalpao();

                Listar();
                Content = stackLayout;
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Produces the visible rows from _listaBean, narrowed by filtro when it is not null or
        /// empty. It sets them on the list view and returns them.
        /// </summary>
        private IEnumerable<Enderecamento> Listar(string filtro = "")
        {
            try
            {
                _lista = new ObservableCollection<Enderecamento>(_listaBean);

                var listaFiltrada = _lista as IEnumerable<Enderecamento>;

                if (!string.IsNullOrEmpty(filtro))
                    listaFiltrada = _lista.Where(m => m.Galpao.ToString().ToUpper().Contains(filtro.ToUpper()));

                _listView.ItemsSource = listaFiltrada;

                return listaFiltrada;
            }
            catch (Exception) { throw; }
        }

        private void ListaGalpao()
        {
            try
            {
                // Called with galpão id 0, empty strings for the rua and other text arguments, and
                // false for the flag.
                _listaBean = new EnderecamentoWs().ListaEnderecoExpedicao(0, "", "", "", "",false);
            }
            catch (Exception ex)
            {
                // A failed load is reported with a message and not rethrown, so the page still
                // opens with whatever _listaBean already held.
                Util.ExibeMensagem("Galpão", "Houve um erro ao listar os galpões. " + ex.Message);
            }
        }

    }
}
