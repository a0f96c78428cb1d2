/*
 * Lets the user print labels for one pre-load item by choosing a quantity, a label type and then a
 * printer. The constructor builds the controls and calls Listar, which blocks until the printer
 * list comes back from the label-printer web service. It then calls PreencherTiposEtiqueta, which
 * needs the picker to exist already. A tap on a printer checks the quantity entry and the picker,
 * then sends the type text, the pre-load's client name, the printer id, the item and the count to
 * ImprimirEtiquetaPreCarga. After that the modal page closes, and any failure is shown as a
 * message instead of being thrown.
 */
using FenreNix.Classes;
using FenreNix.Ws;
using AppWms.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FenreNix.Paginas.Etiqueta
{
    public class ImprimirEtiquetaPreCargaItemPage : ContentPage
    {
        private ObservableCollection<ImpressoraEtiqueta> _lista;
        private ListView _listView;
        private Picker _pickerTipoEtiqueta;
        private Entry _txtQuantidadeEtiquetas;

        private FenreNix.Classes.PreCarga _preCarga;
        /// <summary>
        /// Default label type that PreencherTiposEtiqueta matches against the picker entries; while
        /// it is empty no type is preselected and the user must pick one.
        /// </summary>
        private string _tipoEtiquetaPadrao = "";
        private FenreNix.Classes.PreCargaItem _preCargaItem;

        public ImprimirEtiquetaPreCargaItemPage(FenreNix.Classes.PreCarga preCarga, FenreNix.Classes.PreCargaItem pItem)
        {
            _preCarga = preCarga;
            _preCargaItem = pItem;
            this.Title = "Impressão Etiq. Prod. QrCode";

            _lista = new ObservableCollection<ImpressoraEtiqueta>();

            // botão de cancelar no canto superior direito
            var buttonCancela = new Button
            {
                Text = "Cancelar",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(5),
                Padding = new Thickness(2),
            };
            buttonCancela.Clicked += async (sender, e) =>
            {
                // Closes this page as a modal without printing anything.
                await Navigation.PopModalAsync();
            };

            var lbQtd = new Label { Text = "Qtd. Etiquetas", VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.FillAndExpand };

            // Two characters with the numeric keyboard keep the count small, but the text is still
            // parsed on tap because it can be empty or not a whole number.
            _txtQuantidadeEtiquetas = new Entry
            {
                Text = "1",
                MaxLength = 2,
                Keyboard = Keyboard.Numeric,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var labelDados = new Label { Text = "Informe os dados e escolha a Impressora.", FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };

            _listView = new ListView
            {
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var nomeImpressora = new Label();
                    nomeImpressora.SetBinding(Label.TextProperty, "Nome"); //De acordo com o campo ligado
                    nomeImpressora.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label));

                    var viewCell = new ViewCell();
                    viewCell.View = new StackLayout
                    {
                        Padding = new Thickness(0, 10),
                        Orientation = StackOrientation.Horizontal,
                        Children =
                    {
                        nomeImpressora
                    }
                    };
                    return viewCell;
                })
            };
            var lbChkPadrao = new Label { Text = "Tipo de Etiqueta", VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start };

            _pickerTipoEtiqueta = new Picker
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
            };

            //Lista
            this.Listar();
            // Must run after the picker is created, since it adds the items to it; index 0 becomes
            // a blank entry.
            this.PreencherTiposEtiqueta();


            _listView.ItemTapped += async (sender, e) =>
            {
                try
                {
                    // uint.TryParse fails on empty, negative or decimal text, and qtd < 1 rejects
                    // "0" or "00"; for example "05" parses to 5 and is accepted.
                    if (!uint.TryParse(_txtQuantidadeEtiquetas.Text, out var qtd) || qtd < 1)
                    {
                        Util.ExibeMensagem("Ação inválida", "Informe um número maior que zero na quantidade de etiquetas.");
                        return;
                    }
                    // Index 0 is the blank entry and -1 means nothing is selected, so both are
                    // rejected.
                    if (_pickerTipoEtiqueta.SelectedIndex < 1)
                    {
                        Util.ExibeMensagem("Ação inválida", "Selecione o tipo de etiqueta");
                        return;
                    }

                    var dto = (ImpressoraEtiqueta)e.Item;
                    // SelectedItem is the label type text exactly as it was added to the picker.
                    string resultadoImpressao = await ImpressoraEtiquetaWs.ImprimirEtiquetaPreCarga(_pickerTipoEtiqueta.SelectedItem.ToString(), _preCarga.NomeCliente, dto.IdImpressora, _preCargaItem, qtd);
                    // The page closes before the result is checked, so an error text returned by
                    // the service appears after the modal is gone.
                    await Navigation.PopModalAsync();
                    // An empty string means the print succeeded; any other text is the service's
                    // error message.
                    if (resultadoImpressao != "")
                    {
                        Util.ExibeMensagem("Erro", resultadoImpressao);
                    }
                }
                catch (Exception ex)
                {
                    // An exception from the service call skips PopModalAsync, so the page stays
                    // open for another try.
                    Util.ExibeMensagem("Erro", "Ocorreu um erro durante impressão: " + ex.Message);
                }
            };
            #region Embalagem
            var stackTopTela = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    lbQtd,
                    buttonCancela,
                }
            };

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                },
                Children = {
                    lbQtd,
                    _txtQuantidadeEtiquetas,
                    buttonCancela,
                }
            };
            // Final grid layout: the label sits in row 0 and the entry in row 1 of the star-width
            // column, and the cancel button spans both rows in the auto-width column.
            Grid.SetColumn(buttonCancela, 1);
            Grid.SetRowSpan(buttonCancela, 2);
            Grid.SetRow(_txtQuantidadeEtiquetas, 1);

            //Instanciado e configurando o Stacklayout da Tela
            var relativeLayout = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                grid, lbChkPadrao, _pickerTipoEtiqueta, labelDados,
                _listView
            }
            };
            var scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = relativeLayout
            };
            #endregion

            Content = scrollView;
        }

        /// <summary>
        /// Adds a blank first entry and then the types for the pre-load module, so SelectedIndex 0
        /// means "no type" for the tap check.
        /// </summary>
        private void PreencherTiposEtiqueta()
        {
            var lista = ImpressoraEtiqueta.ObterTiposEtiqueta(ImpressoraEtiqueta.ModuloEtiqueta.PreCarga);
            _pickerTipoEtiqueta.Items.Add("");
            foreach (var item in lista)
            {
                _pickerTipoEtiqueta.Items.Add(item);
            }
            if (_tipoEtiquetaPadrao != "")
            {
                // tenta selecionar primeiro o tipo que é exatamente o padrão
                int indexPadraoContido = 0;
                for (int i = 0; i < _pickerTipoEtiqueta.Items.Count; i++)
                {
                    string tipoAtual = _pickerTipoEtiqueta.Items[i];
                    if (tipoAtual == _tipoEtiquetaPadrao)
                    {
                        _pickerTipoEtiqueta.SelectedIndex = i;
                        return;
                    }
                    // Case-insensitive, and it remembers the last entry whose text appears inside
                    // the default. The blank entry at index 0 always matches, so it is the
                    // fallback. Example: a default of "ETIQ 10X5" with items "", "10X5" and "15X5"
                    // gives index 1.
                    if (_tipoEtiquetaPadrao.ToUpper().Contains(tipoAtual.ToUpper())) indexPadraoContido = i;
                }
                // se não encontrou o tipo exato, tenta selecionar o tipo que está contido no padrão
                _pickerTipoEtiqueta.SelectedIndex = indexPadraoContido;
            }
        }

        /// <summary>
        /// Runs the service call on a separate task and waits for it, so the constructor does not
        /// return until the printers arrive. A service failure comes out of Wait as an
        /// AggregateException, and the catch rethrows it out of the constructor.
        /// </summary>
        void Listar()
        {
            try
            {
                var listaProduto = new List<ImpressoraEtiqueta>();
                var t = new Task(() =>
                {
                    listaProduto = ImpressoraEtiquetaWs.ListaImpressoraEtiqueta().Result;
                });
                t.Start();
                t.Wait();

                // The collection is replaced instead of filled, so ItemsSource has to be
                // reassigned to show the new items.
                _lista = new ObservableCollection<ImpressoraEtiqueta>(listaProduto);
                _listView.ItemsSource = _lista;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
