/*
 * Shows the rows (fileiras) available for one galpão and rua as a tappable list that can be
 * filtered, and moves on to the bloco list for the tapped row. The constructor builds the layout
 * and loads the rows once through ListaFileira. It then calls Listar, which copies those rows into
 * the list view. Each keystroke in the filter box calls Listar again over the same loaded rows, so
 * the web service is not called a second time. The romaneio, galpão and rua ids are kept only so
 * they can be passed along to ListaBlocoPage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;
using SignaturePad.Forms;
using System.Linq;
using System.Collections;
using AppWms.Classes;
using FenreNix.Ws;
using FenreNix.Classes;

namespace FenreNix.Paginas.Romaneio
{
    public class ListaFileiraPage : ContentPage
    {
        Entry _txtBusca;
        /// <summary>
        /// Unfiltered rows from the web service. It starts as an empty list, so Listar still has
        /// something to copy if the fetch fails.
        /// </summary>
        List<Enderecamento> _listaBean;
        /// <summary>
        /// Rebuilt from _listaBean on every Listar call. Filtering therefore always starts from the
        /// full set and never from an earlier filtered result.
        /// </summary>
        ObservableCollection<Enderecamento> _lista;
        ListView _listView;
        Label _selecionar;
        int _idGalpao;
        int _idRomaneio;
        string _galpao;
        string _rua;
        public ListaFileiraPage(int idRomaneio, int idGalpao, string galpao, string rua)
        {
            _galpao = "";
            _rua = "";
            try
            {
                _idGalpao = idGalpao;
                _idRomaneio = idRomaneio;

                _galpao = galpao;
                _rua = rua;

                this.Title = "Fileira";
                this.BackgroundImageSource = "fundo.png";

                _listaBean = new List<Enderecamento>();

                var ToolbarItem = new ToolbarItem() { Text = "Menu", Order = ToolbarItemOrder.Primary };
                // Replaces the application's root page with a fresh navigation stack holding
                // MainPage, instead of pushing onto the current stack.
                ToolbarItem.Clicked += async (sender, e) => { Application.Current.MainPage = new NavigationPage(new MainPage()); };
                ToolbarItems.Add(ToolbarItem);

                _selecionar = new Label
                {
                    Text = "Selecione a Fileira",
                    TextColor = Color.White,
                    FontSize = 25,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                };


                _listView = new ListView { HasUnevenRows = true, HeightRequest = 40 };
                _listView.ItemTemplate = new DataTemplate(() =>
                {
                    Label lname = new Label();
                    // The binding path is a property name looked up on each Enderecamento item at
                    // runtime. Renaming FileiraApres breaks the display silently, with no compile
                    // error.
                    lname.SetBinding(Label.TextProperty, "FileiraApres");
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

                // Tapping a row starts a new navigation stack on ListaBlocoPage. It passes the
                // constructor's arguments plus the tapped row's Fileira, so the back button does
                // not return here.
                _listView.ItemTapped += async (sender, e) =>
                {
                    var tabela = ((Enderecamento)e.Item);

                    Application.Current.MainPage = new NavigationPage(new ListaBlocoPage(idRomaneio, idGalpao, galpao, rua, tabela.Fileira));
                };


                _txtBusca = new Entry
                {
                    Placeholder = "filtrar...",
                    PlaceholderColor = Color.WhiteSmoke,
                    HorizontalTextAlignment = TextAlignment.Center,
                };
                // Refilters on every text change. An empty box passes an empty string, and Listar
                // then shows all rows.
                _txtBusca.TextChanged += (sender, e) => { _listView.ItemsSource = Listar(_txtBusca.Text); };

                var scrollView = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = _listView };

                StackLayout stackLayout = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                        _selecionar,
                        _txtBusca,
                        scrollView,
                    },
                };

                // The rows must be fetched before Listar copies _listaBean into the list view; in
                // the reverse order the page would show an empty list.
                ListaFileira();

                Listar();
                Content = stackLayout;
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Copies the loaded rows into _lista and narrows them when filtro is non-empty. It assigns
        /// the result to the list view and also returns it, for the TextChanged handler.
        /// </summary>
        private IEnumerable<Enderecamento> Listar(string filtro = "")
        {
            try
            {
                _lista = new ObservableCollection<Enderecamento>(_listaBean);

                var listaFiltrada = _lista as IEnumerable<Enderecamento>;

                if (!string.IsNullOrEmpty(filtro))
                    listaFiltrada = _lista.Where(m => m.Fileira.ToString().ToUpper().Contains(filtro.ToUpper()));

                _listView.ItemsSource = listaFiltrada;

                return listaFiltrada;
            }
            catch (Exception) { throw; }
        }

        private void ListaFileira()
        {
            try
            {
                // Asks the web service for rows matching this page's galpão id and rua, passing
                // empty strings and false for the remaining arguments.
                _listaBean = new EnderecamentoWs().ListaEnderecoExpedicao(_idGalpao, _rua,"","","", false);
            }
            catch (Exception ex)
            {
                // Errors are shown to the user instead of rethrown. _listaBean then keeps its
                // previous value, and the page opens with that list.
                Util.ExibeMensagem("Rua", "Houve um erro ao listar os galpões. " + ex.Message);
            }
        }

    }
}
