/*
 * Shows the separated products of one pre-exit that belong to a given pallet label, and lets the
 * user delete a separation by tapping its row. The constructor builds the toolbar, row template
 * and layout, then calls Filtrar with the pre-exit's SaidaCodigo. Filtrar fetches the products
 * from PreSaidaSeparacaoWs, keeps those whose PalletsSeparacao contains the pallet label, and sets
 * them as the list's source. A confirmed, successful delete calls Filtrar again, so the list is
 * refetched rather than edited in place.
 */
using FenreNix;
using FenreNix.Ws;
using AppWms.Classes.Galrivan;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AppWms.Paginas.PreSaida.Separacao
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class ListaPreSaidaProdutoSeparadoGalrivanPage : ContentPage
    {
        /// <summary>
        /// Replaced by a new collection on every Filtrar run; the view updates because ItemsSource
        /// is reassigned, not through change notifications on this collection.
        /// </summary>
        private ObservableCollection<PreSaidaProdutoGalrivan> _lista;
        private ListView _listView;
        /// <summary>
        /// Pallet label given by the caller; Filtrar keeps only items whose PalletsSeparacao
        /// contains it.
        /// </summary>
        private string etiquetaPallet;

        public ListaPreSaidaProdutoSeparadoGalrivanPage(PreSaidaGalrivan preSaida, string etiquetaPallet)
        {
            Title = "Separação de Produtos";
            this.etiquetaPallet = etiquetaPallet;
            _lista = new ObservableCollection<PreSaidaProdutoGalrivan>();
            ToolbarItem toolbarItemVoltar = new ToolbarItem
            {
                Text = "Voltar",
                Order = ToolbarItemOrder.Secondary,
            };
            toolbarItemVoltar.Clicked += async (sender, e) =>
            {
                // Goes back one page; since the hardware back button is disabled, this toolbar
                // item is the page's way out.
                await Util.VoltarPaginasNavegacao(1);
            };
            ToolbarItems.Add(toolbarItemVoltar);


            var lblTituloEntrega = new Label { Text = "Produtos Separados", FontSize = 12, HorizontalOptions = LayoutOptions.Center, FontAttributes = FontAttributes.Bold };

            _listView = new ListView
            {
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var labelEnd = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };
                    labelEnd.SetBinding(Label.TextProperty, "EnderecoApres");

                    var labelProd = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };
                    labelProd.SetBinding(Label.TextProperty, "ProdutoApres");

                    var labelQtd = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };
                    // Quantity gets a prefix, so a QuantidadeConferida of 12 reads "Qtde: 12".
                    labelQtd.SetBinding(Label.TextProperty, "QuantidadeConferida", stringFormat: "Qtde: {0}");

                    var labelLote = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };
                    // Lot and expiry rows are shown or hidden per item through the
                    // LoteVisibleApress and ValidadeVisibleApress bindings.
                    labelLote.SetBinding(Label.IsVisibleProperty, "LoteVisibleApress");
                    labelLote.SetBinding(Label.TextProperty, "LoteApres");

                    var labelValidade = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };
                    labelValidade.SetBinding(Label.IsVisibleProperty, "ValidadeVisibleApress");
                    labelValidade.SetBinding(Label.TextProperty, "ValidadeApres");

                    var labelUsuario = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };
                    labelUsuario.SetBinding(Label.TextProperty, "UsuarioConferencia", stringFormat: "Usuário: {0}");

                    var labelDataHora = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };
                    // Day comes before month and the hour uses a 24-hour clock, with seconds
                    // included.
                    labelDataHora.SetBinding(Label.TextProperty, "DataHoraConferencia", stringFormat: "{0:dd/MM/yyyy HH:mm:ss}");

                    return new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(0, 5),
                            Orientation = StackOrientation.Vertical,
                            Children =
                            {
                                labelEnd,
                                labelProd,
                                labelQtd,
                                labelLote,
                                labelValidade,
                                labelUsuario,
                                labelDataHora,
                            }
                        }
                    };
                })
            };

            // The first load starts in the constructor. The list is populated when the service
            // responds.
            Filtrar(preSaida.SaidaCodigo);

            // Tapping a row asks for confirmation, then deletes that separation by its IdProduto.
            _listView.ItemTapped += async (sender, e) =>
            {
                var preSaidaProduto = (PreSaidaProdutoGalrivan)e.Item;

                if (await DisplayAlert("Excluir", "Tem certeza que deseja excluir essa separação ?", "Sim", "Não"))
                {
                    var result = await PreSaidaSeparacaoWs.ExcluirProdutoSeparado(preSaidaProduto.IdProduto);

                    // Only a true result shows the success message and refetches; a false result
                    // leaves the list unchanged and this handler shows no message.
                    if (result)
                    {
                        Util.ExibeMensagem("Sucesso", "Separação de produto excluída com sucesso");
                        Filtrar(preSaida.SaidaCodigo);
                    }
                }
            };

            var scroll = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            var sl = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    lblTituloEntrega,
                    scroll
                }
            };

            Content = sl;
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back press, so the page stays open.
            return true;
        }

        /// <summary>
        /// Being async void, it cannot be awaited: the constructor and the tap handler return
        /// before the list refreshes, and errors are handled by the catch below instead of reaching
        /// the caller.
        /// </summary>
        private async void Filtrar(int codPreSaida)
        {
            try
            {
                var listaProduto = new List<PreSaidaProdutoGalrivan>();

                // The service call runs on a separate task and is awaited without blocking. This
                // guarantees listaProduto is filled before the collection is built below.
                var task = new System.Threading.Tasks.Task(() =>
                {
                    // .Result blocks this worker thread, not the UI thread, until the service
                    // answers; a service fault arrives wrapped in an AggregateException and
                    // reaches the catch when the task is awaited.
                    listaProduto = PreSaidaSeparacaoWs.ListaPreSaidaProdutoSeparadoAsync(codPreSaida).Result;
                });

                task.Start();
                await task;

                _lista = new ObservableCollection<PreSaidaProdutoGalrivan>(listaProduto);

                // The query is lazy: the filter runs when the ListView enumerates ItemsSource,
                // over the _lista built just above.
                var filtro = _lista.Where(sep => sep.PalletsSeparacao.Contains(etiquetaPallet));

                _listView.ItemsSource = filtro;
            }
            catch (Exception ex)
            {
                // A failed fetch or build is reported through Util.ExibirExcecao, and the ListView
                // keeps whatever source it had before.
                Util.ExibirExcecao(ex);
            }
        }
    }
}
