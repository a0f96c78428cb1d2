/*
 * Shows the expeditions that belong to the pre-exit's client and, on a tap, calls
 * InsereVolumeExpedicaoViaPreSaida for the chosen expedition with the pre-exit's SaidaCodigo. The
 * constructor stores the passed list, the pre-exit and the separacao flag, builds the toolbar, the
 * add button and the list, and then calls Listar to filter by client. After the insert, the flag
 * decides whether the pending separation list or the pending blind-conference list is loaded and
 * pushed. The hardware back button is disabled, so the user leaves through the menu or the pushed
 * pages.
 */
using FenreNix.Ws;
using AppWms.Classes.Galrivan;
using AppWms.Paginas.PreSaida.ConferenciaCega;
using AppWms.Paginas.PreSaida.Separacao;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace FenreNix.Paginas.Expedicao
{
    public class ListaExpedicaoViaSeparacaoConferenciaPage : ContentPage
    {
        List<ExpedicaoGalrivan> _lista;
        ListView _listView;
        PreSaidaGalrivan _preSaidaGalrivan;
        /// <summary>
        /// Picks the follow-up screen after a tap (true for separation, false for blind conference)
        /// and is also passed on to the add page.
        /// </summary>
        bool _separacao;

        public ListaExpedicaoViaSeparacaoConferenciaPage(List<ExpedicaoGalrivan> lista, PreSaidaGalrivan preSaidaGalrivan, bool separacao)
        {
            Title = "Lista Expedição";
            _lista = lista;
            _preSaidaGalrivan = preSaidaGalrivan;
            _separacao = separacao;

            #region menu

            //ToolBar no layout
            var menuMenu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Secondary
            };
            menuMenu.Clicked += async (sender, e) =>
            {
                // Replacing MainPage with a new NavigationPage drops the whole navigation stack
                // instead of popping it, which also gets around the disabled back button.
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };
            this.ToolbarItems.Add(menuMenu);
            #endregion


            //Instanciado e configurando o botão
            var button = new Button { Text = "Adicionar Expedição", HorizontalOptions = LayoutOptions.FillAndExpand };
            button.Clicked += async (sender, e) =>
            {
                // The add page receives the same pre-exit and the same flag as this page.
                await Navigation.PushAsync(new Paginas.Expedicao.AdicionarExpedicaoViaSeparacaoConferenciaPage(_preSaidaGalrivan, _separacao));
            };

            //Instanciado e configurando o StackLayout contendo o Botão posteriormente
            var relativeLayoutTela = new StackLayout { VerticalOptions = LayoutOptions.Fill, HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Children = { button } };

            //Instanciado a ListView
            _listView = new ListView
            {
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
            {
                var codigo = new Label();
                codigo.SetBinding(Label.TextProperty, "ExpedicaoApres"); //De acordo com o campo ligado
                codigo.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                var nome = new Label();
                nome.SetBinding(Label.TextProperty, "ClienteApres"); //De acordo com o campo ligado
                nome.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
                var dataPrevisao = new Label();
                dataPrevisao.SetBinding(Label.TextProperty, "DataPrevisaoEmbarqueApres"); //De acordo com o campo ligado
                dataPrevisao.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                var viewCell = new ViewCell();
                viewCell.View = new StackLayout
                {
                    Padding = new Thickness(0, 10, 0, 0),
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        codigo,
                        nome,
                        dataPrevisao
                    }
                };
                return viewCell;
            })
            };
            _listView.ItemTapped += async (sender, e) =>
            {
                var dto = (ExpedicaoGalrivan)e.Item;
                try
                {

                    // Stops without a message when the list is empty or the tapped item has
                    // expedition id 0.
                    if (_lista == null || _lista.Count == 0 || dto.IdExpedicao == 0)
                    {
                        return;
                    }

                    // Detalhe is awaited before the insert, so if it throws, no insert is made and
                    // the error goes to the alert.
                    var galrivan = await ExpedicaoWs.Detalhe(dto.IdExpedicao);
                    var resultado = await ExpedicaoWs.InsereVolumeExpedicaoViaPreSaida(dto.IdExpedicao, _preSaidaGalrivan.SaidaCodigo);
                    // Both branches load a fresh pending list from the service and push it on top
                    // of this page.
                    if (_separacao)
                    {
                        var lista = await PreSaidaSeparacaoWs.ListaPreSaidaPendenteSepacaoAsync(0, 0);
                        await Navigation.PushAsync(new ListaPreSaidaSeparacaoGalrivanPage(lista));
                    }
                    else
                    {
                        var lista = await PreSaidaConferenciaCegaWs.ListaPreSaidaPendenteConferenciaCegaAsync();
                        await Navigation.PushAsync(new ListaPreSaidaConferenciaCegaPage(lista));
                    }
                }
                catch (Exception erro)
                {
                    // A failure in any of the awaited calls is shown as an alert, and the page
                    // stays as it is.
                    await DisplayAlert("Erro", erro.Message, "OK");
                }
            };
            this.Listar();

            //Instanciado e configurando o ScrollView
            var scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            //Instanciado e configurando o Stacklayout da Tela
            var relativeLayout = new StackLayout { Padding = 10, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { relativeLayoutTela, scrollView } };

            //Adicionado na Page conteúdo criado
            Content = relativeLayout;
        }

        /// <summary>
        /// Where throws at once on a null _lista, and the catch rethrows that out of the
        /// constructor; otherwise the filter is deferred and runs when the ListView enumerates it.
        /// Example: with expeditions for clients 3, 7 and 3 and a pre-exit for client 3, two rows
        /// show.
        /// </summary>
        async void Listar()
        {
            try
            {
                IEnumerable<ExpedicaoGalrivan> _listaFiltrada = _lista;
                _listaFiltrada = _listaFiltrada.Where(m => m.IdCliente == _preSaidaGalrivan.IdCliente);
                _listView.ItemsSource = _listaFiltrada;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Desabilitar botão voltar em Android e iOS
        /// </summary>
        protected override bool OnBackButtonPressed() { return true; }

    }
}
