/*
 * Shows pending picking resupply tasks with a text filter and sends a tapped task to the page for
 * its next workflow step. The constructor copies the given list into _lista. Each change to the
 * filter text rebinds the ListView to the result of Listar. The tap handler reads which scan
 * timestamps are already set to choose a page. If CodUsuarioSuprimento is not above zero, the user
 * must confirm and SuprimentoPickingWs.Iniciar must return true before the origin-address page
 * opens. The toolbar item replaces the whole navigation stack with a new MainPage.
 */
using FenreNix.Models;
using FenreNix.Ws;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZXing.Net.Mobile.Forms;

using Xamarin.Forms;

namespace FenreNix.Paginas.RessuprimentoPicking
{
    public class ListaRessuprimentoPickingPage : ContentPage
    {
        /// <summary>
        /// Full unfiltered task set; Listar always filters from here, so clearing the filter text
        /// brings every task back.
        /// </summary>
        ObservableCollection<SuprimentoPicking> _lista;
        ListView _listView;
        /// <summary>
        /// Its Text is the filter term that Listar reads each time it runs.
        /// </summary>
        Entry _txtNome;

        public ListaRessuprimentoPickingPage(List<SuprimentoPicking> lista)
        {
            Title = "Lista de Ressuprimento";
            var toolbarItem = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };

            toolbarItem.Clicked += async (sender, e) =>
            {
                // Assigning MainPage instead of pushing discards the current navigation history.
                Xamarin.Forms.Application.Current.MainPage = new NavigationPage(new MainPage());
            };
            ToolbarItems.Add(toolbarItem);

            var lblDescricao = new Label { Text = "Ressuprimentos Pendentes", FontSize = 14, FontAttributes = FontAttributes.Bold };
            lblDescricao.HorizontalOptions = LayoutOptions.Center;

            // Copies the caller's list so this page keeps its own collection.
            _lista = new ObservableCollection<SuprimentoPicking>(lista);


            _txtNome = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Filtro - Cliente/Produto",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center,
            };

            // _listView is assigned further down, but this handler runs only when the user types,
            // after the constructor has finished.
            _txtNome.TextChanged += (sender, e) =>
            {
                _listView.ItemsSource = Listar();
            };

            // Listar reads _txtNome.Text, so _txtNome must be created before this initializer
            // runs; its Text is empty at this point, so the whole list is shown.
            _listView = new ListView
            {
                ItemsSource = Listar(),
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var lblNumeroApres = new Label();                    
                    lblNumeroApres.SetBinding(Label.TextProperty, "NumeroApres");
                    lblNumeroApres.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

                    var lblClienteApres = new Label();                    
                    lblClienteApres.SetBinding(Label.TextProperty, "ClienteApres");               
                    lblClienteApres.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

                    var lblOrigemApres = new Label();                    
                    lblOrigemApres.SetBinding(Label.TextProperty, "OrigemApres");
                    lblOrigemApres.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblDestinoApres = new Label();                    
                    lblDestinoApres.SetBinding(Label.TextProperty, "DestinoApres");
                    lblDestinoApres.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblQuantidadeApres = new Label();                    
                    lblQuantidadeApres.SetBinding(Label.TextProperty, "QuantidadeApres");
                    lblQuantidadeApres.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblProdutoApres = new Label();                    
                    lblProdutoApres.SetBinding(Label.TextProperty, "ProdutoApres");
                    lblProdutoApres.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblLoteValidadeApres = new Label();                    
                    lblLoteValidadeApres.SetBinding(Label.TextProperty, "LoteValidadeApres");
                    lblLoteValidadeApres.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));


                    var lblSituacaoApres = new Label();                    
                    lblSituacaoApres.SetBinding(Label.TextProperty, "SituacaoApres");
                    lblSituacaoApres.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)); ;


                    return new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(0, 10, 0, 10),
                            Orientation = StackOrientation.Vertical,
                            Children =
                        {
                            lblNumeroApres,
                            lblClienteApres,                            
                            lblOrigemApres,
                            lblDestinoApres,
                            lblQuantidadeApres,
                            lblProdutoApres,
                            lblLoteValidadeApres                           
                        }
                        }
                    };
                })
            };


            // A task with CodUsuarioSuprimento above zero resumes at its furthest completed scan;
            // any other task is offered to be started.
            _listView.ItemTapped += async (sender, e) =>
            {

                SuprimentoPicking suprimentoPicking = (SuprimentoPicking)e.Item;

                // Stages are tested from the last one back to the first, so the furthest recorded
                // scan decides the page.
                if (suprimentoPicking.CodUsuarioSuprimento > 0)
                {
                    // default(DateTime) has year 1, so a year above 1 means that timestamp was
                    // recorded.
                    if (suprimentoPicking.DataHoraBipagemDestino.Date.Year > 1)
                    {
                        var page = new BiparEnderecoOrigemConclusaoPickingPage();
                        await Util.AdicionarPaginaNavegacao(page);

                    }
                    else if (suprimentoPicking.DataHoraBipagemProduto.Date.Year > 1)
                    {
                        //tela de coleta destino
                        var page = new RessuprimentoEnderecoDestinoPage(suprimentoPicking, (suprimentoPicking.QuantidadeExecutada < suprimentoPicking.Quantidade), suprimentoPicking.QuantidadeExecutada);
                        // The second argument is true when the task is only partly done; for
                        // example, 3 executed of 5 gives true, and 5 of 5 gives false.
                        await Util.AdicionarPaginaNavegacao(page);
                    }
                    else if (suprimentoPicking.DataHoraBipagemOrigemColeta.Date.Year > 1)
                    {
                        //Tela de coleta do produto
                        var page = new RessuprimentoProdutoPage(suprimentoPicking);
                        // Origin has been scanned but the product has not, so the product scan
                        // comes next.
                        await Util.AdicionarPaginaNavegacao(page);
                    }
                    else
                    {
                        //tela de coleta origem
                        var page = new RessuprimentoEnderecoOrigemPage(suprimentoPicking);
                        // No scan is recorded yet, so the flow starts at the origin address.
                        await Util.AdicionarPaginaNavegacao(page);
                    }

                }
                else
                {
                    // DisplayAlert returns true for "Sim" and false for "Não"; choosing "Não"
                    // leaves the task unchanged.
                    bool retorno = await DisplayAlert("Ressuprimento", "Tem certeza que deseja iniciar esse ressuprimento de picking?", "Sim", "Não");

                    if (retorno == false)
                    { return; }

                    // Only a true result from the service moves the user on to the origin-address
                    // step.
                    var result = await SuprimentoPickingWs.Iniciar(suprimentoPicking.Codigo);

                    if (result == true)
                    {
                        var page = new RessuprimentoEnderecoOrigemPage(suprimentoPicking);
                        await Util.AdicionarPaginaNavegacao(page);
                    }
                    else
                    {
                        // On failure the user stays on the list and the task is left as it was.
                        Util.ExibeMensagem("Consistência", "Não foi possível iniciar o ressuprimento desta posição!");
                    }
                }
            };

            // Wraps the ListView so the list gets the vertical space left below the label and the
            // filter.
            var listScrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            var stack = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    lblDescricao,
                    _txtNome,
                    listScrollView
                }
            };

            Content = stack;
        }

        /// <summary>
        /// Returning false tells Xamarin.Forms the back press was not handled here, so the default
        /// back behaviour runs.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return false;
        }

        /// <summary>
        /// Filters without regard to case by upper-casing both sides; for example, the filter
        /// "cabo" becomes "CABO" and matches a product shown as "Cabo USB". Where is deferred, so
        /// the ListView evaluates it when it enumerates the items.
        /// </summary>
        IEnumerable<SuprimentoPicking> Listar()
        {
            try
            {
                var lista = _lista as IEnumerable<SuprimentoPicking>;
                // A null or empty filter returns the whole collection.
                if (!string.IsNullOrEmpty(_txtNome.Text))
                {
                    lista = _lista.Where(m =>                                         
                                         m.NomeCliente.ToString().ToUpper().Contains(_txtNome.Text.ToUpper()) ||
                                         m.ProdutoApres.ToString().ToUpper().Contains(_txtNome.Text.ToUpper()));
                }

                return lista;
            }
            catch (Exception)
            {
                // Rethrows the exception unchanged, so the caller sees the same exception the
                // filter raised.
                throw;
            }
        }
    }
}
