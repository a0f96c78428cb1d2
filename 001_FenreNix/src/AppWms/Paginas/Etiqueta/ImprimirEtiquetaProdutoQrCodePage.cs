/*
 * Modal page for printing product QR-code labels. It loads the label printers from the web service
 * while the constructor runs, fills the label-type picker with a blank first entry and preselects
 * the client's default type, and prints when a printer row is tapped. A tap checks the quantity
 * and the chosen type, then sends every product field passed to the constructor, plus the printer
 * Id, type text and quantity, to ImpressoraEtiquetaWs. It then reports the result and closes the
 * page. PreencherTiposEtiqueta must run after the picker is created.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using SignaturePad.Forms;
using FenreNix.Ws;
using Xamarin.Forms;
using FenreNix;
using AppWms.Classes;
using AppWms.Models;
using AppWms.Servicos;
using static AppWms.Models.ImpressoraEtiqueta;

namespace AppWms.Paginas.Etiqueta
{
    public class ImprimirEtiquetaProdutoQrCodePage : ContentPage
    {
        /// <summary>
        /// Rebuilt by Listar from the service result and bound as the list's source.
        /// </summary>
        private ObservableCollection<ImpressoraEtiqueta> _lista;
        private ListView _listView;

        private Picker _pickerTipoEtiqueta;
        /// <summary>
        /// The client's default label type; an empty value leaves the picker on its blank entry.
        /// </summary>
        private string _tipoEtiquetaPadrao = "";

        private Xamarin.Forms.Entry _txtQuantidadeEtiquetas;

        public ImprimirEtiquetaProdutoQrCodePage(int codEntrada, int idProduto, string codProduto, string descricao, 
                                                 string cliente, string codigoBarras, string nf, string lote, string dataValidade, 
                                                 string dataEntrada, string tipoEtiquetaPadrao, string fornecedor, string embalagem)
        {
            Title = "Impressão Etiq. Prod. QrCode";
            _lista = new ObservableCollection<ImpressoraEtiqueta>();
            _tipoEtiquetaPadrao = tipoEtiquetaPadrao;

            var btnCancelar = new Button
            {
                Text = "Cancelar",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(5),
                Padding = new Thickness(2)
            };

            btnCancelar.Clicked += async delegate { await Navigation.PopModalAsync(); };

            Label lblQuantidadeEtiqueta = new Label() { Text = "Qtd. Etiquetas", VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.FillAndExpand };

            // MaxLength 2 with a numeric keyboard limits the quantity to at most two characters,
            // so a valid value is 1 to 99.
            _txtQuantidadeEtiquetas = new Xamarin.Forms.Entry()
            {
                Text = "1",
                MaxLength = 2,
                Keyboard = Xamarin.Forms.Keyboard.Numeric,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var lblInfo = new Label()
            {
                Text = "Informe os dados e escolha a Impressora.",
                FontSize = 12,
                FontAttributes = FontAttributes.Italic,
                HorizontalOptions = LayoutOptions.Center
            };

            // Each row shows only the printer's Nome; the tapped item is cast back to
            // ImpressoraEtiqueta.
            _listView = new ListView()
            {
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var lblDescricao = new Label()
                    {
                        FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label))
                    };
                    lblDescricao.SetBinding(Label.TextProperty, "Nome");

                    var viewCel = new ViewCell();
                    viewCel.View = new StackLayout()
                    {
                        Padding = new Thickness(0, 10),
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                            lblDescricao
                        }
                    };
                    return viewCel;
                })
            };

            Label lblTipoEtiqueta = new Label() { Text = "Tipo de Etiqueta", VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start };
            _pickerTipoEtiqueta = new Picker() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Start };

            // Both run after _listView and _pickerTipoEtiqueta exist, since they write into them.
            // Listar blocks the constructor until the printer list arrives.
            Listar();
            PreencherTiposEtiqueta();

            _listView.ItemTapped += async (sender, e) =>
            {
                try
                {
                    string retorno = "";

                    ushort dto;
                    // Rejects empty, non-numeric, negative or zero text: "0" fails dto < 1, and
                    // "ab" fails TryParse.
                    if (!ushort.TryParse(_txtQuantidadeEtiquetas.Text, out dto) || dto < 1)
                    {
                        Util.ExibeMensagem("Ação inválida", "Informe um número maior que zero na quantidade de etiquetas.");
                        return;
                    }

                    // Index 0 is the blank entry added by PreencherTiposEtiqueta, and -1 means
                    // nothing is selected, so both are refused.
                    if (_pickerTipoEtiqueta.SelectedIndex < 1)
                    {
                        Util.ExibeMensagem("Ação inválida", "Selecione o tipo de etiqueta");
                        return;
                    }

                    ImpressoraEtiqueta impressora = (ImpressoraEtiqueta)e.Item;

                    // The picker text, such as "50x50", is sent as the label type. An empty return
                    // string means success; any other text is the error message.
                    retorno = await ImpressoraEtiquetaWs.ImprimirEtiquetaProdutoQrCodeGalrivan(codProduto, descricao, cliente, codigoBarras, nf, lote, dataValidade, dataEntrada, codEntrada,
                    																	  idProduto, (ushort)impressora.IdImpressora, _pickerTipoEtiqueta.SelectedItem.ToString(), fornecedor, embalagem, dto);
                    
                    if(retorno != "")
                    {
                        Util.ExibeMensagem("Erro", retorno);
                    }
                    else
                    {
                        Util.ExibeMensagem("Impressão", "Etiquetas enviadas para a impressora");
                    }

                    // Runs after the message is shown, whether or not the service returned an
                    // error text.
                    await Navigation.PopModalAsync();
                }
                catch (Exception ex)
                {
                    // Exceptions are caught here and shown to the user; the page stays open so
                    // the job can be retried.
                    Util.ExibeMensagem("Erro", ex.Message);
                }
            };

            var stackLblQuantidadeEtiquetas = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                   lblQuantidadeEtiqueta,
                   btnCancelar
                }
            };

            // Two columns and two rows: the label sits at column 0, row 0, the quantity entry at
            // column 0, row 1, and Cancel in column 1 spanning both rows (left 1, right 2, top 0,
            // bottom 2).
            var gridEtiqueta = new Grid()
            {
                ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = GridLength.Auto }
                },
                RowDefinitions =
                {
                    new RowDefinition() { Height = GridLength.Auto },
                    new RowDefinition() { Height = GridLength.Auto },
                },
                Children =
                {
                    lblQuantidadeEtiqueta,
                    { _txtQuantidadeEtiquetas, 0, 1},
                    { btnCancelar, 1, 2, 0, 2 }
                }
            };

            var layout = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    gridEtiqueta,
                    lblTipoEtiqueta,
                    _pickerTipoEtiqueta,
                    lblInfo,
                    _listView
                }
            };

            // The whole layout scrolls, including the printer list.
            Content = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = layout
            };
        }

        /// <summary>
        /// Adds a blank entry, then the sizes for ProdutoPreEntrada, then picks the default. An
        /// exact match wins at once; otherwise the last entry whose uppercase text occurs inside
        /// the uppercase default is chosen. Example: the default "Etiqueta 50x50" matches no entry
        /// exactly but contains "50X50", which is at index 2, so index 2 is selected. The blank ""
        /// at index 0 is contained in every string, so with no real match the blank stays selected.
        /// </summary>
        private void PreencherTiposEtiqueta()
        {
            List<string> listaTiposEtiqueta = ImpressoraEtiqueta.ObterTiposEtiqueta(ModuloEtiqueta.ProdutoPreEntrada);

            _pickerTipoEtiqueta.Items.Add("");

            foreach (string tipoEtiqueta in listaTiposEtiqueta)
                _pickerTipoEtiqueta.Items.Add(tipoEtiqueta);

            if (_tipoEtiquetaPadrao != "")
            {
                int indexEtiquetaContida = 0;
                for (int i = 0; i < _pickerTipoEtiqueta.Items.Count; ++i)
                {
                    string itemPicker = _pickerTipoEtiqueta.Items[i];
                    if (itemPicker == _tipoEtiquetaPadrao)
                    {
                        _pickerTipoEtiqueta.SelectedIndex = i;
                        return;
                    }
                    else if (_tipoEtiquetaPadrao.ToUpper().Contains(itemPicker.ToUpper()))
                        indexEtiquetaContida = i;
                }
                _pickerTipoEtiqueta.SelectedIndex = indexEtiquetaContida;
            }
        }

        /// <summary>
        /// Runs the web call on a separate task and waits for it, so the constructor continues only
        /// once the list is in hand. A failure surfaces from Wait as an AggregateException and is
        /// rethrown to whoever creates the page.
        /// </summary>
        private void Listar()
        {
            try
            {
                List<ImpressoraEtiqueta> listaProduto = new List<ImpressoraEtiqueta>();
                var taskProd = new Task(() =>
                {
                    listaProduto = ImpressoraEtiquetaWs.ListaImpressoraEtiqueta().Result;
                });

                taskProd.Start();
                taskProd.Wait();

                // Replaces the collection created in the constructor, so the list shows only this
                // result.
                _lista = new ObservableCollection<ImpressoraEtiqueta>(listaProduto);
                IEnumerable<ImpressoraEtiqueta> lista = _lista;
                _listView.ItemsSource = lista;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
