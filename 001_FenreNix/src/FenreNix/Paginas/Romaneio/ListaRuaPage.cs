/*
 * Lists the streets of one warehouse from EnderecamentoWs.ListaEnderecoExpedicao and filters them
 * as the user types. Tapping a street replaces the app's main page with ListaFileiraPage for the
 * chosen street. The constructor builds the toolbar, list and filter box, then calls ListaRua to
 * load _listaBean and Listar to fill the ListView from it. Each filter change calls Listar again
 * over the data already loaded. ListaNivelPage has the same structure but also takes street, row
 * and block for its service call.
 */
using FenreNix.Ws;
using AppWms.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FenreNix.Paginas.Romaneio
{
    public class ListaRuaPage : ContentPage
    {
        private Entry _txtBusca;
        /// <summary>
        /// Holds the service result; it is initialised to an empty list first so a failed load
        /// still leaves Listar a non-null source.
        /// </summary>
        private List<Enderecamento> _listaBean;
        /// <summary>
        /// Recreated on each Listar call, so the original list is never filtered in place.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<Enderecamento> _lista;
        private ListView _listView;
        private Label _selecionar;
        private int _idGalpao;
        private int _idRomaneio;
        private string _galpao = "";

        public ListaRuaPage(int idRomaneio, int idGalpao, string galpao)
        {
            try
            {
                _idGalpao = idGalpao;
                _idRomaneio = idRomaneio;
                _galpao = galpao;

                Title = "Rua";
                BackgroundImageSource = "fundo.png";

                _listaBean = new List<Enderecamento>();

                var tbItem = new ToolbarItem
                {
                    Text = "Menu",
                    Order = ToolbarItemOrder.Primary
                };
                tbItem.Clicked += async (sender, e) =>
                {                                                                                                                                        
                    // Replacing Application.Current.MainPage drops the current navigation stack
                    // rather than pushing a page.
                    Application.Current.MainPage = new NavigationPage(new MainPage());

                };
                ToolbarItems.Add(tbItem);

                _selecionar = new Label
                {
                    Text = "Selecione a Rua",
                    TextColor = Color.White,
                    FontSize = 25,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center
                };

                _listView = new ListView
                {
                    HasUnevenRows = true,
                    HeightRequest = 40,
                    ItemTemplate = new DataTemplate(() =>
                    {
                        var lblNome = new Label();
                        // The row shows RuaApres while Listar matches on Rua, so typed text is
                        // compared with the underlying street value, not necessarily with what is
                        // displayed.
                        lblNome.SetBinding(Label.TextProperty, nameof(Enderecamento.RuaApres));
                        lblNome.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
                        lblNome.FontAttributes = FontAttributes.Bold;
                        lblNome.TextColor = Color.White;

                        var stacklayout = new StackLayout
                        {
                            Padding = 5,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children = { lblNome }
                        };

                        var stackInterno = new StackLayout
                        {
                            Orientation = StackOrientation.Vertical,
                            Padding = 5,
                            Children = { stacklayout }
                        };

                        return new ViewCell
                        {
                            View = stackInterno
                        };

                    })

                };

                // Forwards the constructor arguments plus the tapped item's Rua, so
                // ListaFileiraPage gets the romaneio and warehouse context together with the
                // chosen street.
                _listView.ItemTapped += async (sender, e) =>
                {
                    var item = (Enderecamento)e.Item;

                    Application.Current.MainPage = new NavigationPage(new ListaFileiraPage(idRomaneio, idGalpao, galpao, item.Rua));

                };

                //Campo de busca           
                _txtBusca = new Entry
                {
                    Placeholder = "filtrar...",
                    PlaceholderColor = Color.WhiteSmoke,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                _txtBusca.TextChanged += (sender, e) =>
                {
                    // Listar sets ItemsSource itself and returns the same sequence, which is
                    // assigned again here.
                    _listView.ItemsSource = Listar(_txtBusca.Text);
                };

                var scrollView = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = _listView };

                var layout = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                            _selecionar,
                            _txtBusca,
                            scrollView,
                        }
                };

                // Loading has to come first because Listar snapshots _listaBean; called the other
                // way round, the list would stay empty.
                ListaRua();
                Listar();

                Content = layout;

            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Builds a new ObservableCollection from _listaBean. When the filter is non-empty it keeps
        /// streets whose Rua text contains it, compared in upper case, so "a" matches "A1" and
        /// "ba". An empty or null filter returns every loaded street. The Where is deferred and
        /// runs only when the ListView enumerates it.
        /// </summary>
        private IEnumerable<Enderecamento> Listar(string filtro = "")
        {
            try
            {
                _lista = new System.Collections.ObjectModel.ObservableCollection<Enderecamento>(_listaBean);
                IEnumerable<Enderecamento> lstFiltrada = _lista;

                if (!String.IsNullOrEmpty(filtro))
                {
                    lstFiltrada = _lista.Where(m => m.Rua.ToString().ToUpper().Contains(filtro.ToUpper()));
                }

                _listView.ItemsSource = lstFiltrada;
                return lstFiltrada;

            }
            catch (Exception)
            {
                throw;
            }
        }

        private void ListaRua()
        {
            try
            {
                // Empty strings for street, row and block, with only the warehouse id set.
                _listaBean = new EnderecamentoWs().ListaEnderecoExpedicao((int)_idGalpao, "", "", "", "", false);
            }
            catch (Exception ex)
            {

                // The exception is shown to the user instead of propagating, and _listaBean stays
                // the empty list from the constructor.
                Util.ExibeMensagem("Rua", "Houve um erro ao listar os galpões. " + ex.Message);
            }
        }

    }
}
