/*
 * Shows the pending fracionamentos loaded from the web service as a list of cards, with a picker
 * that narrows the list to one client. Listar fills _fracionamentosPendentes, rebuilds the picker
 * from the distinct clients in it and shows the full list; it runs from the constructor and again
 * each time the page appears. Choosing a picker entry parses the client code from the entry text
 * into _idClienteFiltro and calls Filtrar, which switches the list's ItemsSource between a
 * filtered copy and the full list. Tapping a card opens SelecaoFuncaoFracionamentoPage for that
 * fracionamento.
 */
using FenreNix.Classes;
using FenreNix.Classes.Galrivan;
using FenreNix.Ws;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FenreNix.Paginas.ModuloFracionamento
{
    public class ListaFracionamentoPage : ContentPage
    {
        private Xamarin.Forms.Picker Pic_FiltroCliente;
        private Xamarin.Forms.ListView Lv_Fracionamentos;
        /// <summary>
        /// Holds the full result of the last Listar call. Filtrar reads it but never changes it, so
        /// clearing the filter shows it again without another service call.
        /// </summary>
        private List<FenreNix.Classes.Galrivan.Fracionamento> _fracionamentosPendentes;
        /// <summary>
        /// Client code of the current filter: 0 means no filter, and any positive value is matched
        /// against CodCliente.
        /// </summary>
        private int _idClienteFiltro;

        public ListaFracionamentoPage()
        {
            Title = "Fracionamento";

            Pic_FiltroCliente = new Picker
            {
                Title = "Cliente"
            };
            Pic_FiltroCliente.SelectedIndexChanged += (sender, e) => {
                _idClienteFiltro = 0;
                if (Pic_FiltroCliente.SelectedIndex > 0)
                {
                    string value = Pic_FiltroCliente.SelectedItem.ToString();
                    // Listar builds each entry as "Name [code]". For "Nome [42]" the text after
                    // the first "[" is "42]", and removing "]" leaves "42" for Convert.ToInt32.
                    value = value.Substring(value.IndexOf("[") + 1).Replace("]", "");
                    _idClienteFiltro = Convert.ToInt32(value);
                }
                Filtrar();
            };


            // ItemsSource is still null at this point; Listar assigns the loaded list once the
            // service answers. RecycleElement reuses cells as the user scrolls, so each cell's
            // text has to come from its bindings.
            Lv_Fracionamentos = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                HasUnevenRows = true,
                ItemsSource = _fracionamentosPendentes,
                SeparatorVisibility = SeparatorVisibility.None,
                SelectionMode = ListViewSelectionMode.None,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label labelCodigo = new Label();
                    labelCodigo.Style = Util.GetStyle("labelItemLista");
                    // Each binding path names a property of the Fracionamento item. A Codigo of 17
                    // shows as "Nº 17", and DataHora is formatted as day/month/year with 24-hour
                    // time.
                    labelCodigo.SetBinding(Label.TextProperty, "Codigo", stringFormat: "Nº {0}");

                    Label labelData = new Label();
                    labelData.Style = Util.GetStyle("labelItemLista");
                    labelData.SetBinding(Label.TextProperty, "DataHora", stringFormat: "{0:dd/MM/yyyy HH:mm}");

                    Label labelCliente = new Label();
                    labelCliente.Style = Util.GetStyle("labelItemLista");
                    labelCliente.SetBinding(Label.TextProperty, "NomeCliente");

                    var labelEnderecoSpan = new Span()
                    {
                        Style = Util.GetStyle("spanLabelItemLista"),
                        Text = "Endereço: "
                    };
                    var labelEnderecoValueSpan = new Span()
                    {
                        Style = Util.GetStyle("spanValorItemLista"),
                    };
                    labelEnderecoValueSpan.SetBinding(Span.TextProperty, "Endereco");
                    // The label joins a fixed "Endereço: " prefix with a bound value span, so the
                    // two parts can carry different styles.
                    var labelEndereco = new Label()
                    {
                        Style = Util.GetStyle("spanValorItemLista"),
                        FormattedText = new FormattedString()
                        {
                            Spans = { labelEnderecoSpan, labelEnderecoValueSpan }
                        }
                    };

                    FlexLayout flexLayoutTopo = 
                        new FlexLayout()
                        {
                            Children =
                            {
                                labelCodigo,
                                labelData
                            },
                            Direction = FlexDirection.Column,
                            JustifyContent = FlexJustify.SpaceAround
                        };

                    StackLayout stackLayoutDados = 
                        new StackLayout()
                        {
                            Children =
                            {
                                flexLayoutTopo,
                                labelCliente,
                                labelEndereco
                            }
                        };
                    
                    var frame =
                    new Frame
                    {
                        BorderColor = Color.Black,
                        BackgroundColor = Xamarin.Forms.Color.Transparent,
                        Padding = 5,
                        Margin = 10,
                        Content = stackLayoutDados
                    };

                    return new ViewCell
                    {
                        View = frame
                    };
                })
            };
            // With SelectionMode None no row stays highlighted, but ItemTapped still fires and
            // carries the tapped item.
            Lv_Fracionamentos.ItemTapped += SelecionarFracionamento;

            Content = new StackLayout
            {
                Children = { Pic_FiltroCliente, Lv_Fracionamentos }
            };

            Listar();
        }

        private async void SelecionarFracionamento(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            // e.Item is the bound Fracionamento; the as cast yields null for any other item type
            // instead of throwing.
            await Util.AdicionarPaginaNavegacao(new SelecaoFuncaoFracionamentoPage(frac: e.Item as Classes.Galrivan.Fracionamento), false);
        }

        private void Filtrar()
        {
            try
            {
                // A new list is built so that _fracionamentosPendentes keeps every item for later
                // filter changes. The plain List raises no change events, so reassigning
                // ItemsSource is what refreshes the view.
                List<Classes.Galrivan.Fracionamento> filtrado = new List<FenreNix.Classes.Galrivan.Fracionamento>(); 

                if (_idClienteFiltro > 0)
                {
                    foreach (Classes.Galrivan.Fracionamento fracionamento in _fracionamentosPendentes)
                    {
                        if (fracionamento.CodCliente == _idClienteFiltro)
                        {
                            filtrado.Add(fracionamento);
                        }
                    }

                    Lv_Fracionamentos.ItemsSource = filtrado;
                }
                else
                {
                    Lv_Fracionamentos.ItemsSource = _fracionamentosPendentes;
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao filtrar: " + ex.Message);
            }
        }

        private async void Listar()
        {
            try
            {
                // Every call replaces the whole list, so changes made on the pages opened from
                // here show up when this page reappears.
                _fracionamentosPendentes = await Ws.FracionamentoWs.ListarPendentes();

                Pic_FiltroCliente.Items.Clear();
                Pic_FiltroCliente.Items.Add("Todos");

                List<int> codigosClientes = new List<int>();
                foreach (Classes.Galrivan.Fracionamento fracionamento in _fracionamentosPendentes)
                {
                    if (!codigosClientes.Contains(fracionamento.CodCliente))
                    {
                        codigosClientes.Add(fracionamento.CodCliente);

                        Pic_FiltroCliente.Items.Add($"{fracionamento.NomeCliente} [{fracionamento.CodCliente}]");
                    }
                }

                // The full list is shown after each reload, whatever the last filter value was.
                Lv_Fracionamentos.ItemsSource = _fracionamentosPendentes;
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao listar: " + ex.Message);
            }
        }

        protected override async void OnAppearing()
        {
            // The 600 ms wait delays the start of the reload after the page appears. Listar is
            // async void, so OnAppearing neither waits for the reload nor sees its errors, which
            // Listar reports itself.
            await Task.Delay(600);
            Listar();
            base.OnAppearing();
        }
    }
}
