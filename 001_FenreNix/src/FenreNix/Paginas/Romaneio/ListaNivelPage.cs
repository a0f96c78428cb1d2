/*
 * Shows the levels that EnderecamentoWs.ListaEnderecoExpedicao returns for one warehouse, street,
 * row and block. The user can narrow them with a text filter, and tapping one opens
 * RomaneioDetalhePage. The constructor builds the toolbar, list and filter box, then loads data
 * with ListaNivel and fills the list with Listar. That order matters because Listar copies
 * whatever _listaBean holds when it runs. Each later keystroke in the filter re-runs Listar over
 * the same loaded data without calling the service again.
 */
using FenreNix.Ws;
using AppWms.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace FenreNix.Paginas.Romaneio
{
    public class ListaNivelPage : ContentPage
    {
        private Entry _txtBusca;
        /// <summary>
        /// Holds the raw service result; it starts as an empty list so Listar still has something
        /// to copy when the call in ListaNivel fails.
        /// </summary>
        private List<Enderecamento> _listaBean;
        /// <summary>
        /// Rebuilt from _listaBean on every Listar call, so filtering never alters the loaded data.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<Enderecamento> _lista;
        private ListView _listView;
        private Label _selecionar;
        private int _idGalpao;
        private int _idRomaneio;
        private string _galpao = "", _rua="", _fileira="", _bloco="";

        public ListaNivelPage(int idRomaneio, int idGalpao, string galpao, string rua, string fileira, string bloco)
        {
            try
            {
                _idGalpao = idGalpao;
                _idRomaneio = idRomaneio;
                _galpao = galpao;
                _rua = rua;
                _fileira = fileira;
                _bloco = bloco;

                Title = "Nível";
                BackgroundImageSource = "fundo.png";

                _listaBean = new List<Enderecamento>();

                var tbItem = new ToolbarItem
                {
                    Text = "Menu",
                    Order = ToolbarItemOrder.Primary
                };
                // Assigning Application.Current.MainPage replaces the whole navigation stack, so
                // this page cannot be reached again with the back button.
                tbItem.Clicked += async (sender, e) =>
                {                                                                                                                                        
                    Application.Current.MainPage = new NavigationPage(new MainPage());

                };
                ToolbarItems.Add(tbItem);

                _selecionar = new Label
                {
                    Text = "Selecione o Nível",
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
                        // Rows display NivelApres, but Listar filters on Nivel, so the filter
                        // matches the underlying level value rather than the shown text.
                        lblNome.SetBinding(Label.TextProperty, nameof(Enderecamento.NivelApres));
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

                // Uses the constructor argument idRomaneio and the tapped item's Codigo, converted
                // through its string form; a Codigo whose text is not an integer makes int.Parse
                // throw inside this handler.
                _listView.ItemTapped += async (sender, e) =>
                {
                    var item = (Enderecamento)e.Item;

                        Application.Current.MainPage = new NavigationPage(new RomaneioDetalhePage(idRomaneio, int.Parse(item.Codigo.ToString())));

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
                    // Listar already assigns ItemsSource itself; this assignment sets the same
                    // sequence again.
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

                // Must run before Listar, which copies _listaBean; reversing the two calls would
                // show an empty list.
                ListaNivel();
                Listar();

                Content = layout;

            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Copies _listaBean into a fresh ObservableCollection and, for a non-empty filter, keeps
        /// items whose Nivel text contains the filter, ignoring case through ToUpper. For example,
        /// filter "2" keeps levels 2, 12 and 20. A null or empty filter yields the whole copy.
        /// Where is lazy, so the test runs when the ListView enumerates the result.
        /// </summary>
        private IEnumerable<Enderecamento> Listar(string filtro = "")
        {
            try
            {
                _lista = new System.Collections.ObjectModel.ObservableCollection<Enderecamento>(_listaBean);
                IEnumerable<Enderecamento> lstFiltrada = _lista;

                if (!String.IsNullOrEmpty(filtro))
                {
                    lstFiltrada = _lista.Where(m => m.Nivel.ToString().ToUpper().Contains(filtro.ToUpper()));
                }

                _listView.ItemsSource = lstFiltrada;
                return lstFiltrada;

            }
            catch (Exception)
            {
                throw;
            }
        }

        private void ListaNivel()
        {
            try
            {
                // ListaRuaPage calls the same method with empty strings in the street, row and
                // block positions; here the values chosen on earlier pages are passed.
                _listaBean = new EnderecamentoWs().ListaEnderecoExpedicao((int)_idGalpao, _rua, _fileira, _bloco, "", false);
            }
            catch (Exception ex)
            {

                // On failure _listaBean keeps the empty list set in the constructor, so the page
                // still opens, only with no rows.
                Util.ExibeMensagem("Rua", "Houve um erro ao listar os galpões. " + ex.Message);
            }
        }

    }
}
