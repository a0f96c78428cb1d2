/*
 * Shows the blocks of one warehouse street and row so the user can pick one. The constructor
 * builds the whole screen and fetches the data once through ListaBloco into _listaBean. It then
 * calls Listar, which fills the list view. Each keystroke in the filter box runs Listar again
 * against that same cached list, with no new server call. Tapping a block replaces the app's
 * MainPage with ListaNivelPage. The tap passes on the constructor's ids and names plus the chosen
 * block.
 */
using FenreNix.Ws;
using AppWms;
using AppWms.Classes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace FenreNix.Paginas.Romaneio
{
    public class ListaBlocoPage : ContentPage
    {
        Entry _txtBusca;
        /// <summary>
        /// Full, unfiltered result of the service call. Listar copies from it on every call and
        /// never changes it.
        /// </summary>
        List<Enderecamento> _listaBean;
        /// <summary>
        /// Rebuilt from _listaBean on every Listar call, so it is always a fresh copy rather than a
        /// collection that accumulates.
        /// </summary>
        ObservableCollection<Enderecamento> _lista;
        ListView _listView;
        Label _selecionar;

        /// <summary>
        /// These context values are stored for the service query and for the next page. _idRomaneio
        /// and _galpao take no part in the query here.
        /// </summary>
        int _idGalpao;
        int _idRomaneio;
        string _galpao = "";
        string _rua = "";
        string _fileira = "";

        public ListaBlocoPage(int idRomaneio, int idGalpao, string galpao, string rua, string fileira)
        {
            try
            {
                _idGalpao = idGalpao;
                _idRomaneio = idRomaneio;
                _galpao = galpao;
                _rua = rua;
                _fileira = fileira;


                Title = "Bloco";

                BackgroundImageSource = "fundo.png";

                // Starts empty so that, if ListaBloco fails, Listar still copies an empty list and
                // the page shows no rows instead of failing.
                _listaBean = new List<Enderecamento>();

                ToolbarItem _lkiMenu = new ToolbarItem { Text = "Menu", Order = ToolbarItemOrder.Primary };
                _lkiMenu.Clicked += async (sender, e) =>
                {
                    // Replaces the whole MainPage with a new navigation root instead of pushing,
                    // so the current navigation stack is discarded.
                    Application.Current.MainPage = new NavigationPage(new MainPage());
                };
                ToolbarItems.Add(_lkiMenu);

                _selecionar = new Label
                {
                    Text = "Selecione o Bloco",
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
                        Label lblDescricao = new Label
                        {
                            FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                            FontAttributes = FontAttributes.Bold,
                            TextColor = Color.White
                        };
                        lblDescricao.SetBinding(Label.TextProperty, "BlocoApres");

                        var stackDescricao = new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = 5,
                            Children = {
                                lblDescricao,
                                }
                        };

                        var stackTudo = new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Padding = 5,
                            Children = {
                                stackDescricao,
                                }
                        };

                        ViewCell viewCell = new ViewCell { View = stackTudo };
                        return viewCell;
                    })
                };
                _listView.ItemTapped += async (sender, e) =>
                {
                    Enderecamento item = (Enderecamento)e.Item;
                    // The next page also becomes the new MainPage, so going back does not return
                    // to this list. It uses the constructor parameters, which hold the same values
                    // as the fields, plus the tapped item's Bloco.
                    Application.Current.MainPage = new NavigationPage(new ListaNivelPage(idRomaneio, idGalpao, galpao, rua, fileira, item.Bloco));
                };

                _txtBusca = new Entry { Placeholder = "filtrar...", PlaceholderColor = Color.WhiteSmoke, HorizontalTextAlignment = TextAlignment.Center };
                _txtBusca.TextChanged += (sender, e) =>
                {
                    // Listar already assigns ItemsSource itself. This assignment sets it again to
                    // the same filtered sequence.
                    _listView.ItemsSource = Listar(_txtBusca.Text);
                };

                var scroll = new ScrollView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Content = _listView
                };

                var stackPrincipal = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = { _selecionar, _txtBusca, scroll }
                };

                // The order matters. ListaBloco must fill _listaBean before Listar copies it, or
                // the first display would be empty.
                ListaBloco();
                Listar();
                Content = stackPrincipal;

            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Filtering is a case-insensitive substring match on Bloco's text, done by upper-casing
        /// both sides. For example, the filter "a1" matches a block "A12" but not "B21". A null or
        /// empty filter returns every block. Where is lazy, so the match runs when the ListView
        /// enumerates the sequence.
        /// </summary>
        IEnumerable<Enderecamento> Listar(string filtro = "")
        {
            try
            {
                _lista = new ObservableCollection<Enderecamento>(_listaBean);

                IEnumerable<Enderecamento> listaFiltrada = _lista;
                if (!string.IsNullOrEmpty(filtro))
                {
                    listaFiltrada = _lista.Where(m =>
                        m.Bloco.ToString().ToUpper().Contains(filtro.ToUpper()));

                }
                _listView.ItemsSource = listaFiltrada;

                return listaFiltrada;
            }
            catch (Exception)
            {
                throw;
            }
        }

        void ListaBloco()
        {
            try
            {
                // Queries by warehouse id, street and row only. The fixed trailing arguments are
                // passed as they stand. On success the cached list is replaced entirely.
                _listaBean = new EnderecamentoWs().ListaEnderecoExpedicao(_idGalpao, _rua, _fileira, "", "", false);
            }
            catch (Exception e)
            {
                // Failures are shown to the user instead of propagating, and _listaBean keeps its
                // previous (initially empty) contents.
                Util.ExibeMensagem("Rua", "Houve um erro ao listar os galpões. " + e.Message);
            }
        }

    }
}
