/*
 * Shows the pending pre-load records handed in by the previous page as framed cards, with a status
 * picker that narrows which records are shown. The constructor builds the whole UI in code: a
 * count label, a framed picker and a ListView whose template binds each record's fields. Changing
 * the picker calls FiltrarLista, which swaps the ListView's ItemsSource between the received list
 * and a filtered copy and rewrites the count label. The received list in _preCargasPendentes is
 * never modified, so clearing the filter restores every record. Tapping a record pushes
 * SelecaoEnderecoPage with that record.
 */
using FenreNix.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FenreNix.Paginas.ModuloPreCarga
{
    public class ListagemPreCargaPage : ContentPage
    {
        #region Atributos

        //Lista de objetos
        private List<PreCarga> _preCargasPendentes;

        //Lista na tela
        ListView _listaRegistros;

        //Label quantidade de registros encontrados e exibidos na tela
        Label _lblQuantidadeRegistros;

        #endregion
        #region Construtor

        /// <summary>
        /// The list is kept by reference and its Count is read at once, so listaPendentes must not
        /// be null.
        /// </summary>
        public ListagemPreCargaPage(List<PreCarga> listaPendentes)
        {
            //Atribuir valor recebido da página anterior
            _preCargasPendentes = listaPendentes;

            //Título
            Title = "Lista de Pré-Cargas";

            //Menu 
            NavigationPage.SetHasBackButton(this, false);
            var buttonLogout = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };
            // The back button is hidden above, so this toolbar item gives the page its on-screen
            // way back by popping itself off the navigation stack.
            buttonLogout.Clicked += async (sender, e) =>
            {
                //Voltar para página anterior
                await Navigation.PopAsync();
            };
            ToolbarItems.Add(buttonLogout);

            //Label Quantidade de registros na lista
            _lblQuantidadeRegistros = new Label
            {
                Text = $"Registros pendentes: {listaPendentes.Count}",
                Margin = new Thickness(10),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };
            
            //Listagem
            _listaRegistros = new ListView(ListViewCachingStrategy.RecycleElementAndDataTemplate)
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(10),
                ItemsSource = _preCargasPendentes,
                SelectionMode = ListViewSelectionMode.None,
                SeparatorVisibility = SeparatorVisibility.None,
                RowHeight = 180,
                ItemTemplate = new DataTemplate(() =>
                {
                    //Número Pre cargas
                    Label lblNumero = new Label
                    {
                        FontAttributes = FontAttributes.Bold,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                    };
                    // Binding paths are plain strings naming PreCarga properties, so a renamed
                    // property is not caught at compile time and just leaves the label unbound.
                    // With Codigo 42 the label reads "Número: 42".
                    lblNumero.SetBinding(Label.TextProperty, "Codigo", BindingMode.Default, null, "Número: {0}");


                    //Status Pre carga
                    Label lblStatus = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                    };
                    lblStatus.SetBinding(Label.TextProperty, "Status", BindingMode.Default, null, "Status: {0}");


                    //Data Pre carga
                    Label lblData = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                    };
                    lblData.SetBinding(Label.TextProperty, "DataHoraApres", BindingMode.Default, null, "Data informada: {0}");

                    //Cliente
                    Label lblCliente = new Label
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                    };
                    lblCliente.SetBinding(Label.TextProperty, "NomeCliente", BindingMode.Default, null, "Cliente: {0}");


                    //Stackpanel
                    StackLayout st = new StackLayout
                    {
                        Padding = new Thickness(5),
                        Margin = new Thickness(0),
                        Spacing = 5,
                        Children = { lblNumero, lblStatus, lblData, lblCliente }
                    };

                    // The four labels stack inside this frame, and every row has the fixed
                    // RowHeight of 180, so longer text can be cut off instead of growing the row.
                    Frame fr = new Frame
                    {
                        BorderColor = Color.Black,
                        BackgroundColor = Color.Transparent,
                        CornerRadius = 10,
                        Padding = new Thickness(8),
                        Margin = new Thickness(8),
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Content = st
                    };

                    //Return the populated view, a new cell every time.
                    return new ViewCell { View = fr };
                })
            };
            // The tapped item comes from whichever list is the current ItemsSource, so a tap works
            // the same whether or not a filter is active.
            _listaRegistros.ItemTapped += AbrirPreCarga;

            //Combobox de Status
            Picker pStatus = new Picker()
            {
                Items = { "TODOS OS STATUS", "NOVA", "EM EXECUÇÃO" },
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Title = "Filtrar Status",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Picker)),
            };

            Frame frStatus = new Frame
            {
                BackgroundColor = Color.Transparent,
                Content = pStatus,
                Padding = new Thickness(5),
                Margin = new Thickness(10),
                BorderColor = Color.Black
            };

            // Quando um status for selecionado, filtrar lista
            pStatus.SelectedIndexChanged += (sender, e) =>
            {
                //Pegar status selecionado
                string status = "";
                if (pStatus.SelectedIndex > 0)
                {
                    //Atribuir valor selecionado
                    status = pStatus.SelectedItem.ToString();
                }

                //Filtrar lista
                FiltrarLista(status);
            };

          // Children are laid out top to bottom: count label, status filter, then the list, which
          // fills the remaining height.
          Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                Children =
                {
                    _lblQuantidadeRegistros,
                    frStatus,
                    _listaRegistros
                }
            };
        }
        #endregion

        #region Métodos

        //Filtrar Lista conforme parâmetros
        private void FiltrarLista(string status)
        {
            //Verificar se foi sleecionado um status para filtrar
            if (status != "")
            {
                // The match is exact and case-sensitive, so a record only passes when its Status
                // equals the picker text, such as "NOVA". ToList builds a new list, leaving the
                // received one intact. With 10 records of which 3 are "NOVA", the label becomes
                // "Registros pendentes: 10 | Filtrados: 3".
                var listaFiltrada = _preCargasPendentes.Where(registro =>
               registro.Status == status).ToList();

                //Exibir quantidade de registros encotrados e filtrados
                _lblQuantidadeRegistros.Text = $"Registros pendentes: {_preCargasPendentes.Count} | Filtrados: {listaFiltrada.Count}";

                //Atualizar ItemSource
                _listaRegistros.ItemsSource = listaFiltrada;
            }
            else //Não foi informado status
            {
                //Exibir quantidade de registros encotrados e filtrados
                _lblQuantidadeRegistros.Text = $"Registros pendentes: {_preCargasPendentes.Count}";

                //Atualizar ItemSource
                _listaRegistros.ItemsSource = _preCargasPendentes;
            }
        }

        //Abrir página de seleção de endereço para a pré-carga selecionada
        private void AbrirPreCarga(object sender, ItemTappedEventArgs e)
        {
            //Ler registro clicado
            PreCarga preCarga = e.Item as PreCarga;

            //Abrir página de seleção de endereço com parâmetro da pré-carga selecionada
            Navigation.PushAsync(new SelecaoEnderecoPage(preCarga));
        }

        /// <summary>
        /// Pops this page off the navigation stack, returning to the page that pushed it, the same
        /// as the Menu toolbar item.
        /// </summary>
        private async void OnLogoutClicked(object sender, EventArgs e)
        {
            //Voltar página anterior
            await Navigation.PopAsync();
        }


        #endregion
    }
}
