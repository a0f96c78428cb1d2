/*
 * Runs a screen that moves one item of a pre-load to another storage address, with optional label
 * printing after the move. The item and the address each come from a text field, typed or filled
 * by a camera scan that arrives through MessagingCenter, and are looked up when that field loses
 * focus. The lookups store their results in _itemAtual and _endereco, which the save step reads.
 * Saving runs ValidarMovimentacao, asks for confirmation, sends the move to the web service and,
 * if asked, prints labels for the item ids returned, then clears the form for the next move. The
 * printer and label-type pickers are filled asynchronously after the page is built.
 */
using FenreNix.Classes;
using FenreNix.Models.Scanner.PreCarga;
using FenreNix.Ws;
using AppWms.Classes;
using AppWms.Models;
using AppWms.Paginas;
using ZXing.Net.Mobile.Forms;
using ZXing.QrCode;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing;

namespace FenreNix.Paginas.ModuloPreCarga
{
    /// <summary>
    /// Lookups write the fields below, SalvarMovimentacao reads them, and IniciarNovaMovimentacao
    /// empties the ones that belong to a single move.
    /// </summary>
    public class MovimentacaoItemPreCargaPage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor. Its Codigo limits which items are accepted, and its
        /// CodigoCliente limits which addresses are accepted.
        /// </summary>
        PreCarga _preCarga;
        /// <summary>
        /// Holds the item found by LocalizarItemPreCarga. Null means no valid item is chosen, and
        /// ValidarMovimentacao refuses to save in that state.
        /// </summary>
        PreCargaItem _itemAtual;
        /// <summary>
        /// Assigned only after an address passes every check in LocalizarEndereco, so a non-null
        /// value is a usable destination.
        /// </summary>
        Enderecamento _endereco;
        /// <summary>
        /// _txtItemAtual is the scanner input and is emptied after each read. _txtDescricaoItem
        /// shows the found item's description instead.
        /// </summary>
        Entry _txtItemAtual, _txtDescricaoItem;
        Entry _txtEnderecoMovimentar;
        /// <summary>
        /// Stays disabled until a valid destination address is found, and is cleared each time the
        /// address is looked up again.
        /// </summary>
        Entry _txtQuantidade;
        // impressao de etiquetas
        Entry _txtQtdEtiquetaOriginal, _txtQtdEtiquetaNovoItem;
        /// <summary>
        /// _chkImprimirEtiquetas is the master switch. The other two choose which of the two labels
        /// to print and only count while it is checked.
        /// </summary>
        CheckBox _chkImprimirEtiquetas, _chkImprimirEtiquetaOriginal, _chkImprimirEtiquetaNovoItem;
        ImageButton _imgCameraPreCargaItem, _imgCameraEndereco;
        /// <summary>
        /// _pickerImpressora has no blank entry, while both dimension pickers start with an empty
        /// entry at index 0 (see PreencherPickerImpressora).
        /// </summary>
        Picker _pickerImpressora, _pickerDimensoesEtiquetaOriginal, _pickerDimensoesEtiquetaNovoItem, _pickerOpcoesImpressao;

        //--
        public MovimentacaoItemPreCargaPage(PreCarga preCarga)
        {
            try
            {
                // The navigation bar's back button is hidden, and the toolbar items below provide
                // the ways out of the page.
                NavigationPage.SetHasBackButton(this, false);
                // The scan callbacks use entries that are built further down, but they run only
                // when a scan result arrives, after the constructor has finished.
                InscreverMessagingCenter();

                _preCarga = preCarga;

                Title = "Movimentação - Pré-Carga";

                // Menu and the pre-load list both leave through Util.VoltarPaginasNavegacao, with
                // counts 3 and 2. Only Seleção de Endereço pops just this page.
                ToolbarItem miMenu = new ToolbarItem
                {
                    Text = "Menu",
                    Order = ToolbarItemOrder.Secondary
                };
                miMenu.Clicked += async (sender, e) =>
                {
                    await Util.VoltarPaginasNavegacao(3);
                };
                ToolbarItems.Add(miMenu);

                ToolbarItem miGridPreCarga = new ToolbarItem
                {
                    Text = "Lista de Pré-Cargas",
                    Order = ToolbarItemOrder.Secondary
                };
                miGridPreCarga.Clicked += async (sender, e) =>
                {
                    try
                    {
                        PreCargaWs preCargaAcoes = new PreCargaWs();
                        await Util.VoltarPaginasNavegacao(2);
                    }
                    catch (Exception ex)
                    {
                        Util.ExibeMensagem("Erro", ex.Message);
                    }
                };
                ToolbarItems.Add(miGridPreCarga);

                ToolbarItem miVoltar = new ToolbarItem
                {
                    Text = "Seleção de Endereço",
                    Order = ToolbarItemOrder.Secondary
                };
                miVoltar.Clicked += async (sender, e) =>
                {
                    await Navigation.PopAsync();
                };
                ToolbarItems.Add(miVoltar);

                //--
                Label lblPreCarga = new Label
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    FontAttributes = FontAttributes.Bold,
                    Text = $"Pré-Carga: {_preCarga.Codigo}"
                };

                Label lblCliente = new Label
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    Text = $"Cliente: {_preCarga.NomeCliente}"
                };

                StackLayout layoutPreCarga = new StackLayout
                {
                    Padding = new Thickness(0),
                    Margin = new Thickness(2),
                    VerticalOptions = LayoutOptions.Center,
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 2,
                    Children = {
                        lblPreCarga,
                        lblCliente
                    }
                };
                // The header shows the pre-load code and client name. It stays fixed for the
                // page's lifetime, since _preCarga is never reassigned.
                Frame frmCliente = new Frame
                {
                    BackgroundColor = Color.Transparent,
                    BorderColor = Color.Black,
                    CornerRadius = 6,
                    Padding = new Thickness(5),
                    Content = layoutPreCarga
                };

                // Read-only style. It is filled only by LocalizarItemPreCarga, from the found
                // item's Descrever().
                _txtDescricaoItem = new Entry()
                {
                    Placeholder = "Descrição do Item",
                    Style = Util.GetStyle("entryReadonly")
                };

                _txtItemAtual = new Entry()
                {
                    Placeholder = "Etiqueta Pré-Carga",
                    Style = Util.GetStyle("entryScanner")
                };
                // Leaving the field triggers the lookup. The camera path reaches the same lookup
                // by focusing and then unfocusing the field in the ItemPreCargaScan callback.
                _txtItemAtual.Unfocused += async (sender, e) => await LocalizarItemPreCarga();

                _imgCameraPreCargaItem = new ImageButton() { Style = Util.GetStyle("imgBtnScannerCamera") };
                _imgCameraPreCargaItem.Clicked += async (sender, e) =>
                {
                    // The message key must match the subscription in InscreverMessagingCenter, or
                    // the scanned text never reaches this page.
                    await Util.AbrirScanCamera(Navigation, false, "ItemPreCargaScan");
                };

                FlexLayout layoutItemPreCarga = new FlexLayout()
                {
                    Direction = FlexDirection.Row,
                    Children = {
                        _txtItemAtual,
                        _imgCameraPreCargaItem
                    }
                };
                // Lets the entry take the row's spare width while the camera button keeps its own
                // size.
                FlexLayout.SetGrow(_txtItemAtual, 1);

                _txtEnderecoMovimentar = new Entry()
                {
                    Placeholder = "Endereço Destino",
                    Style = Util.GetStyle("entryScanner")
                };
                // Uses the same focus-driven lookup as the item field, fed by the EnderecoScan
                // callback.
                _txtEnderecoMovimentar.Unfocused += async (sender, e) => await LocalizarEndereco();

                _imgCameraEndereco = new ImageButton() { Style = Util.GetStyle("imgBtnScannerCamera") };
                _imgCameraEndereco.Clicked += async (sender, e) =>
                {
                    // The key EnderecoScan pairs this camera with the address subscription in
                    // InscreverMessagingCenter.
                    await Util.AbrirScanCamera(Navigation, true, "EnderecoScan");
                };

                FlexLayout layoutEndereco = new FlexLayout()
                {
                    Direction = FlexDirection.Row,
                    Children = {
                        _txtEnderecoMovimentar,
                        _imgCameraEndereco
                    }
                };
                FlexLayout.SetGrow(_txtEnderecoMovimentar, 1);

                // Starts disabled. LocalizarEndereco enables it only for a valid destination, and
                // ValidarMovimentacao requires its text to be a positive number no larger than the
                // item's total.
                _txtQuantidade = new Entry()
                {
                    IsEnabled = false,
                    Placeholder = "Quantidade",
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    MaxLength = 10
                };

                // impressao de etiquetas
                View layoutImpressaoEtiquetas = ConstruirLayoutImpressaoEtiqueta();

                Button btnSalvar = new Button()
                {
                    Style = Util.GetStyle("btnAcaoAzul"),
                    Text = "Salvar"
                };
                // The handler runs validation, confirmation and the web-service call in that
                // order; see SalvarMovimentacao.
                btnSalvar.Clicked += async (sender, e) => await SalvarMovimentacao();

                StackLayout layout = new StackLayout
                {
                    Spacing = 5,
                    Padding = new Thickness(5),
                    Margin = new Thickness(0),
                    Children = {
                        frmCliente,
                        layoutItemPreCarga,
                        _txtDescricaoItem,
                        layoutEndereco,
                        _txtQuantidade,
                        btnSalvar,
                        layoutImpressaoEtiquetas
                    }
                };
                // Wrapped in a ScrollView so the printing options, which expand when their boxes
                // are checked, stay reachable below the Save button.
                Content = new ScrollView { Content = layout };

                // Must run after ConstruirLayoutImpressaoEtiqueta, since it fills pickers created
                // there. Because it is async void, the constructor returns before the lists
                // arrive.
                PreencherPickerImpressora();
            }
            catch (Exception ex)
            {
                // A failure here leaves whatever was built so far and only shows the message.
                Util.ExibeMensagem("Erro", "Erro ao construir página: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the label-printing panel. A master checkbox reveals a frame holding one option
        /// row per label plus the printer picker, and each option row reveals its own count and
        /// label-type inputs. Every checkbox change resets the inputs it reveals, so hidden values
        /// do not carry into a save.
        /// </summary>
        private View ConstruirLayoutImpressaoEtiqueta()
        {
            try
            {
                // etiquetas
                _txtQtdEtiquetaOriginal = new Entry()
                {
                    Text = "",
                    Placeholder = "Qtd. Etiq.",
                    MaxLength = 4,
                    Keyboard = Keyboard.Numeric,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Entry)),
                    Margin = new Thickness(2, 0),
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Fill
                };

                // MaxLength 4 caps both label counts at 9999, which is inside the ushort range
                // that ValidarMovimentacao checks.
                _txtQtdEtiquetaNovoItem = new Entry()
                {
                    Text = "",
                    Placeholder = "Qtd. Etiq.",
                    MaxLength = 4,
                    Keyboard = Keyboard.Numeric,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Entry)),
                    Margin = new Thickness(2, 0),
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Fill
                };

                _chkImprimirEtiquetas = new CheckBox()
                {
                    Scale = 1.2,
                    Margin = new Thickness(2, 0),
                    Color = Color.Green,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start
                };

                _chkImprimirEtiquetaOriginal = new CheckBox()
                {
                    Scale = 1.2,
                    Margin = new Thickness(2, 0),
                    Color = Color.Green,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start
                };

                _chkImprimirEtiquetaNovoItem = new CheckBox()
                {
                    Scale = 1.2,
                    Margin = new Thickness(2, 0),
                    Color = Color.Green,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start
                };

                Label lblImprimirEtiquetas = new Label
                {
                    Text = "Imprimir etiquetas ao salvar",
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0, 4)
                };

                Label lblImprimirEtiquetaOriginal = new Label
                {
                    Text = "Etiqueta Item Original",
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0, 4)
                };

                Label lblImprimirEtiquetaNovoItem = new Label
                {
                    Text = "Etiqueta Item Movimentação",
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0, 4)
                };

                // Tapping a label toggles its checkbox, which raises the same CheckedChanged
                // handler as tapping the box itself.
                TapGestureRecognizer tapEtiquetaDestino = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                tapEtiquetaDestino.Tapped += (sender, e) =>
                {
                    _chkImprimirEtiquetas.IsChecked = !_chkImprimirEtiquetas.IsChecked;
                };
                lblImprimirEtiquetas.GestureRecognizers.Add(tapEtiquetaDestino);

                TapGestureRecognizer tapEtiquetaOriginal = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                tapEtiquetaOriginal.Tapped += (sender, e) =>
                {
                    _chkImprimirEtiquetaOriginal.IsChecked = !_chkImprimirEtiquetaOriginal.IsChecked;
                };
                lblImprimirEtiquetaOriginal.GestureRecognizers.Add(tapEtiquetaOriginal);

                TapGestureRecognizer tapEtiquetaNovoItem = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                tapEtiquetaNovoItem.Tapped += (sender, e) =>
                {
                    _chkImprimirEtiquetaNovoItem.IsChecked = !_chkImprimirEtiquetaNovoItem.IsChecked;
                };
                lblImprimirEtiquetaNovoItem.GestureRecognizers.Add(tapEtiquetaNovoItem);

                _pickerDimensoesEtiquetaOriginal = new Picker()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Title = "Tipo Etiq."
                };
                _pickerDimensoesEtiquetaNovoItem = new Picker()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Title = "Tipo Etiq."
                };
                _pickerImpressora = new Picker()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Title = "Impressora"
                };
                // Changing the printer clears both label types, so a type must be chosen again for
                // the printer in use. Index -1 is then rejected by the <= 0 check in
                // ValidarMovimentacao.
                _pickerImpressora.SelectedIndexChanged += (sender, e) =>
                {
                    _pickerDimensoesEtiquetaOriginal.SelectedIndex = -1;
                    _pickerDimensoesEtiquetaNovoItem.SelectedIndex = -1;
                };

                //--
                StackLayout stackImpressaoEtiqueta = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = {
                        _chkImprimirEtiquetas,
                        lblImprimirEtiquetas
                    }
                };

                StackLayout stackOpcaoEtiquetaOriginal = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = {
                        _chkImprimirEtiquetaOriginal,
                        lblImprimirEtiquetaOriginal
                    }
                };

                StackLayout stackOpcaoEtiquetaNovoItem = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = {
                        _chkImprimirEtiquetaNovoItem,
                        lblImprimirEtiquetaNovoItem
                    }
                };

                // Hidden until the matching checkbox is checked; see the CheckedChanged handlers
                // below.
                StackLayout stackOpcoesOriginal = new StackLayout()
                {
                    IsVisible = false,
                    Orientation = StackOrientation.Horizontal,
                    Children = {
                        _txtQtdEtiquetaOriginal,
                        _pickerDimensoesEtiquetaOriginal
                    }
                };

                StackLayout stackOpcoes = new StackLayout()
                {
                    Children = {
                        stackOpcaoEtiquetaOriginal,
                        stackOpcoesOriginal
                    }
                };

                StackLayout stackOpcoesNovoItem = new StackLayout()
                {
                    IsVisible = false,
                    Orientation = StackOrientation.Horizontal,
                    Children = {
                        _txtQtdEtiquetaNovoItem,
                        _pickerDimensoesEtiquetaNovoItem
                    }
                };

                StackLayout stackOpcoesDestino = new StackLayout()
                {
                    Children = {
                        stackOpcaoEtiquetaNovoItem,
                        stackOpcoesNovoItem
                    }
                };

                // Hidden until the master checkbox is checked. It holds both option groups and the
                // printer picker.
                Frame frImpressaoEtiqueta = new Frame()
                {
                    BackgroundColor = Color.Transparent,
                    IsVisible = false,
                    Padding = new Thickness(5),
                    Margin = new Thickness(0, 10, 0, 0),
                    BorderColor = Color.FromRgba(0, 0, 0, 0.50),
                    CornerRadius = 6,
                    Content = new StackLayout()
                    {
                        Children = 
                        {
                            stackOpcoes,
                            stackOpcoesDestino,
                            _pickerImpressora
                        }
                    }
                };

                // Resetting the printer to -1 raises SelectedIndexChanged when a printer had been
                // chosen, and that handler then clears both label types too.
                _chkImprimirEtiquetas.CheckedChanged += (sender, e) =>
                {
                    frImpressaoEtiqueta.IsVisible = _chkImprimirEtiquetas.IsChecked;
                    _pickerImpressora.SelectedIndex = -1;
                };

                // Showing or hiding the original-label options also clears its count and type. For
                // example, typing 3, unchecking and rechecking leaves the count empty.
                _chkImprimirEtiquetaOriginal.CheckedChanged += (sender, e) =>
                {
                    stackOpcoesOriginal.IsVisible = _chkImprimirEtiquetaOriginal.IsChecked;
                    _pickerDimensoesEtiquetaOriginal.SelectedIndex = -1;
                    _txtQtdEtiquetaOriginal.Text = "";
                };

                // Same reset for the new-item label options, so its count and type never carry
                // over a hide and show.
                _chkImprimirEtiquetaNovoItem.CheckedChanged += (sender, e) =>
                {
                    stackOpcoesNovoItem.IsVisible = _chkImprimirEtiquetaNovoItem.IsChecked;
                    _pickerDimensoesEtiquetaNovoItem.SelectedIndex = -1;
                    _txtQtdEtiquetaNovoItem.Text = "";
                };

                //--
                StackLayout layoutRetorno = new StackLayout
                {
                    Children = {
                        stackImpressaoEtiqueta,
                        frImpressaoEtiqueta
                    }
                };
                return layoutRetorno;
            }
            catch (Exception ex)
            {
                // On failure an empty Label is returned, so the constructor still has a view to
                // place in its layout.
                Util.ExibeMensagem("Erro", "Falha ao construir layout para impressão de etiquetas: " + ex.Message);
                return new Label();
            }
        }

        /// <summary>
        /// Registers the two camera-scan callbacks by message key. Each callback writes the scanned
        /// text into its field and then triggers that field's Unfocused lookup.
        /// </summary>
        private void InscreverMessagingCenter()
        {
            MessagingCenter.Subscribe<ZXingScannerPage, string>(this, "ItemPreCargaScan", async (sender, resultadoScan) =>
            {
                try
                {
                    // Clearing the item first means a failed lookup of the new scan cannot leave
                    // the previous item selected.
                    _itemAtual = null;
                    // Unfocused fires only for a field that had focus. So the field is focused,
                    // filled and, after a 200 ms pause, unfocused, which runs
                    // LocalizarItemPreCarga.
                    _txtItemAtual.Focus();
                    _txtItemAtual.Text = resultadoScan;

                    await Task.Delay(200);
                    _txtItemAtual.Unfocus();
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", "Erro ao obter o Item da Pré-Carga: " + ex.Message);
                }
            });

            MessagingCenter.Subscribe<ZXingScannerPage, string>(this, "EnderecoScan", async (sender, resultadoScan) =>
            {
                try
                {
                    // Same sequence for the address. LocalizarEndereco itself also clears
                    // _endereco as soon as it starts.
                    _endereco = null;
                    _txtEnderecoMovimentar.Focus();
                    _txtEnderecoMovimentar.Text = resultadoScan;

                    await Task.Delay(200);
                    _txtEnderecoMovimentar.Unfocus();
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", "Erro ao obter o Item da Pré-Carga: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Saves one movement. It validates, confirms, calls MovimentarItem with the item code,
        /// address code and quantity, then optionally prints labels for the item ids in the reply
        /// and resets the form.
        /// </summary>
        private async Task SalvarMovimentacao()
        {
            try
            {
                // One service instance serves the move and the later item-detail lookups used for
                // printing.
                PreCargaWs preCargaAcoes = new PreCargaWs();

                // Validation runs before the confirmation dialog, so the user is only asked about
                // a movement that passes every check.
                if (!ValidarMovimentacao()) return;

                var result = await Util.ObterDecisaoUsuario("Movimentar", "Deseja realizar a movimentação?", "Sim", "Não");
                if (!result) return;

                // ValidarMovimentacao has already accepted the quantity text as a positive number
                // no larger than TotalQuantidade, so this conversion works on checked text.
                var response = await preCargaAcoes.MovimentarItem(_itemAtual.Codigo, _endereco.Codigo, Convert.ToDouble(_txtQuantidade.Text));
                // Only a reply starting with OK counts as success. Any other reply is shown as the
                // failure reason, and the form keeps its values for another try.
                if (!response.StartsWith("OK"))
                {
                    Util.ExibeMensagem("Falha", "Não foi possível realizar a movimentação!" + Environment.NewLine + response);
                    return;
                }

                // From here on the move is already stored. An exception while printing reaches the
                // outer catch, which shows the error and skips IniciarNovaMovimentacao.
                if (_chkImprimirEtiquetas.IsChecked)
                {
                    // retorno: OK{codigoPreCargaItemOriginal},{codigoPreCargaItemNovo}
                    string[] vetResponse = response.Substring(2).Split(',');
                    // Example: the reply OK15,16 gives Substring(2) = 15,16, so the original item
                    // is 15 and the new item is 16. Each id stays 0 unless its checkbox is
                    // checked.
                    int idPreCargaItemOriginal = 0, idPreCargaItemNovoItem = 0;

                    if (_chkImprimirEtiquetaOriginal.IsChecked)
                    {
                        idPreCargaItemOriginal = int.Parse(vetResponse[0]);

                        // An id of 0 skips the print for that label without any message.
                        if (idPreCargaItemOriginal > 0)
                        {
                            // Details are fetched after the move instead of reusing _itemAtual,
                            // which holds the item as it was read before the move.
                            var detPreCargaItemOriginal = await preCargaAcoes.DetalheItem(idPreCargaItemOriginal);

                            response = await ImpressoraEtiquetaWs.ImprimirEtiquetaPreCarga(
                                    _pickerDimensoesEtiquetaOriginal.SelectedItem.ToString(),
                                    _preCarga.NomeCliente,
                                    ImpressoraEtiqueta.GetIdImpressoraViaPicker(_pickerImpressora.SelectedItem.ToString()),
                                    detPreCargaItemOriginal,
                                    Convert.ToUInt16(_txtQtdEtiquetaOriginal.Text)
                                );

                            // An empty reply is treated as a successful print. Any other text is
                            // shown, but the flow continues to the next label and the success
                            // message.
                            if (response != "")
                            {
                                Util.ExibeMensagem("Impressão de Etiqueta", "Não foi possível imprimir a etiqueta do Item Original!" + Environment.NewLine + response);
                            }
                        }
                    }

                    if (_chkImprimirEtiquetaNovoItem.IsChecked)
                    {
                        // With a single id in the reply, such as OK15, the new-item label falls
                        // back to that same id, 15.
                        if (vetResponse.Length > 1) idPreCargaItemNovoItem = int.Parse(vetResponse[1]);
                        else idPreCargaItemNovoItem = int.Parse(vetResponse[0]);

                        if (idPreCargaItemNovoItem > 0)
                        {
                            var detPreCargaItemNovoItem = await preCargaAcoes.DetalheItem(idPreCargaItemNovoItem);

                            response = await ImpressoraEtiquetaWs.ImprimirEtiquetaPreCarga(
                                    _pickerDimensoesEtiquetaNovoItem.SelectedItem.ToString(),
                                    _preCarga.NomeCliente,
                                    ImpressoraEtiqueta.GetIdImpressoraViaPicker(_pickerImpressora.SelectedItem.ToString()),
                                    detPreCargaItemNovoItem,
                                    Convert.ToUInt16(_txtQtdEtiquetaNovoItem.Text)
                                );

                            if (response != "")
                            {
                                Util.ExibeMensagem("Impressão de Etiqueta", "Não foi possível imprimir a etiqueta do Item da Movimentação!" + Environment.NewLine + response);
                            }
                        }
                    }
                }

                // Shown even when a label failed to print, because print failures only raise their
                // own message.
                Util.ExibeMensagem("Sucesso", "Movimentação realizada com sucesso!");
                // Clears the inputs so the next item can be scanned straight away.
                IniciarNovaMovimentacao();
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao salvar movimentação: " + ex.Message);
            }
        }

        /// <summary>
        /// Resets the state and text of one move. The print checkboxes, printer and label types are
        /// left as they are, so consecutive moves reuse them; only the label counts must be typed
        /// again.
        /// </summary>
        private void IniciarNovaMovimentacao()
        {
            _endereco = null;
            _itemAtual = null;

            _txtItemAtual.Text = "";
            _txtEnderecoMovimentar.Text = "";
            _txtDescricaoItem.Text = "";
            _txtQuantidade.Text = "";
            // Disabled again because no address is selected now; the next valid address lookup
            // re-enables it.
            _txtQuantidade.IsEnabled = false;

            _txtQtdEtiquetaOriginal.Text = "";
            _txtQtdEtiquetaNovoItem.Text = "";
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, showing its message. The label checks
        /// apply only while printing is switched on.
        /// </summary>
        private bool ValidarMovimentacao()
        {
            if (_itemAtual == null)
            {
                Util.ExibeMensagem("Ação inválida", "É preciso informar o Item da Pré-Carga que será movimentado!");
                return false;
            }
            // A zero balance is rejected before the address is checked, so an item with nothing to
            // move is reported first.
            if (_itemAtual.TotalQuantidade == 0)
            {
                Util.ExibeMensagem("Ação inválida", "Este item não possui saldo para movimentação!");
                return false;
            }
            if (_endereco == null)
            {
                Util.ExibeMensagem("Ação inválida", "É preciso informar o endereço de destino da movimentação!");
                return false;
            }
            // Equal codes mean the item already sits at the chosen address.
            if (_itemAtual.CodigoEnderecamento == _endereco.Codigo)
            {
                Util.ExibeMensagem("Ação inválida", "O endereço de destino selecionado é o mesmo em que o Item já está.");
                return false;
            }
            if (!Util.IsNumericPositivo(_txtQuantidade.Text))
            {
                Util.ExibeMensagem("Ação inválida", "É preciso informar um número positivo na quantidade!");
                return false;
            }
            if (Convert.ToDouble(_txtQuantidade.Text) <= 0)
            {
                Util.ExibeMensagem("Ação inválida", "É preciso informar um número positivo maior que zero na quantidade!");
                return false;
            }
            // Example: with TotalQuantidade 10, a quantity of 12 is rejected and the message shows
            // Qtd restante Item: 10. A quantity of 10 passes here.
            if (Convert.ToDouble(_txtQuantidade.Text) > _itemAtual.TotalQuantidade)
            {
                Util.ExibeMensagem("Ação inválida", "A quantidade informada para movimentação é maior que a quantidade do Item selecionado!" + Environment.NewLine +
                    $"Qtd restante Item: {_itemAtual.TotalQuantidade}");
                return false;
            }

            if (_chkImprimirEtiquetas.IsChecked)
            {
                // With printing on, at least one of the two labels must be chosen.
                if (!_chkImprimirEtiquetaOriginal.IsChecked && !_chkImprimirEtiquetaNovoItem.IsChecked)
                {
                    Util.ExibeMensagem("Validação", "Não foi selecionada nenhuma etiqueta para ser gerada.");
                    return false;
                }

                // The printer picker has no blank entry, so any index of 0 or more is a real
                // printer.
                if (_pickerImpressora.SelectedIndex < 0)
                {
                    Util.ExibeMensagem("Validação", "Selecione a impressora de etiquetas.");
                    return false;
                }

                if (_chkImprimirEtiquetaOriginal.IsChecked)
                {
                    // ushort.TryParse rejects empty, non-numeric and out-of-range text, and 0 is
                    // refused explicitly: "" and "0" fail, "2" passes. SalvarMovimentacao later
                    // converts this same text with Convert.ToUInt16.
                    if (!ushort.TryParse(_txtQtdEtiquetaOriginal.Text, out ushort qtdEtiquetasOriginal) || qtdEtiquetasOriginal == 0)
                    {
                        Util.ExibeMensagem("Validação", "Informe a quantidade de etiquetas do item original. A quantidade deve ser maior que zero.");
                        _txtQtdEtiquetaOriginal.Focus();
                        return false;
                    }
                    // Index 0 is the blank entry added in PreencherPickerImpressora, and -1 means
                    // nothing was chosen, so both count as a missing label type.
                    if (_pickerDimensoesEtiquetaOriginal.SelectedIndex <= 0)
                    {
                        Util.ExibeMensagem("Ação inválida", "Tipo de etiqueta para o item original não informado!");
                        return false;
                    }
                }

                if (_chkImprimirEtiquetaNovoItem.IsChecked)
                {
                    // Moving the whole balance, for example 10 of 10, is treated as a complete
                    // move, so only the original label is allowed. The new-item box is unchecked
                    // for the user, who must tap Save again.
                    if (Convert.ToDouble(_txtQuantidade.Text) == _itemAtual.TotalQuantidade)
                    {
                        Util.ExibeMensagem("Validação", "A quantidade informada irá realizar uma movimentação completa. Logo, somente a etiqueta do Item Original (que irá conter o novo endereço) pode ser impressa.");
                        _chkImprimirEtiquetaNovoItem.IsChecked = false;
                        return false;
                    }

                    if (!ushort.TryParse(_txtQtdEtiquetaNovoItem.Text, out ushort qtdEtiquetasNovoItem) || qtdEtiquetasNovoItem == 0)
                    {
                        Util.ExibeMensagem("Validação", "Informe a quantidade de etiquetas do novo item da Movimentação. A quantidade deve ser maior que zero.");
                        _txtQtdEtiquetaNovoItem.Focus();
                        return false;
                    }
                    if (_pickerDimensoesEtiquetaNovoItem.SelectedIndex <= 0)
                    {
                        Util.ExibeMensagem("Ação inválida", "Tipo de etiqueta para o novo item da Movimentação não informado!");
                        return false;
                    }
                }
            }

            //--
            return true;
        }

        /// <summary>
        /// Turns the text in the item field into _itemAtual. It parses the text as a pre-load
        /// label, fetches the item, and accepts it only if it belongs to this page's pre-load.
        /// </summary>
        private async Task LocalizarItemPreCarga()
        {
            try
            {
                // An empty field is no new read (it is emptied after each read), so the item
                // found before stays. Otherwise any earlier item and its description are cleared
                // first, so an invalid read leaves nothing selected.
                if (string.IsNullOrWhiteSpace(_txtItemAtual.Text)) return;
                _itemAtual = null;
                _txtDescricaoItem.Text = "";

                // identifica se o conteúdo segue o padrão de etiqueta da Pré-Carga
                QrCodePreCargaItem qrCodePreCargaItem = new QrCodePreCargaItem(_txtItemAtual.Text);
                // The field is emptied right after parsing. The description field, not this one,
                // then shows the selection, and the next scan starts from an empty field.
                _txtItemAtual.Text = "";

                if (!qrCodePreCargaItem.Validado)
                {
                    Util.ExibeMensagem("Validação", "A etiqueta lida não foi identificada com o padrão da Pré-Carga.");
                    return;
                }

                PreCargaWs preCargaAcoes = new PreCargaWs();
                // The id parsed from the label is sent to DetalheItem. A result with Codigo 0 is
                // treated as not found.
                _itemAtual = await preCargaAcoes.DetalheItem(Convert.ToInt32(qrCodePreCargaItem.IdPreCargaItem));
                if (_itemAtual.Codigo == 0)
                {
                    Util.ExibeMensagem("Ação inválida", "Item não localizado!");
                    return;
                }
                // An item from another pre-load is dropped by setting _itemAtual back to null, so
                // it cannot be saved from this page.
                if (_itemAtual.CodigoPreCarga != _preCarga.Codigo)
                {
                    _itemAtual = null;
                    Util.ExibeMensagem("Validação", "O item identificado não pertence à esta Pré-Carga.");
                    return;
                }

                _txtDescricaoItem.Text = _itemAtual.Descrever();
            }
            catch (Exception ex)
            {
                // On error the field is emptied so the next read starts fresh.
                _txtItemAtual.Text = "";
                Util.ExibeMensagem("Erro", "Falha ao localizar item: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns the address field into _endereco. The text must be a positive integer id, and the
        /// address must exist, belong to the pre-load's client and not be blocked; only then is the
        /// quantity field enabled.
        /// </summary>
        private async Task LocalizarEndereco()
        {
            try
            {
                // Every run first drops the current address and quantity. Leaving the field again
                // therefore makes the address pass all checks anew.
                _endereco = null;
                _txtQuantidade.Text = "";
                _txtQuantidade.IsEnabled = false;

                if (string.IsNullOrWhiteSpace(_txtEnderecoMovimentar.Text)) return;

                int idEnderecamento = 0;
                // Text that is not a positive integer, such as A12 or -5, leaves the id at 0, and
                // the field is simply cleared without a message.
                if (Util.IsNumericInteiroPositivo(_txtEnderecoMovimentar.Text))
                    idEnderecamento = int.Parse(_txtEnderecoMovimentar.Text);

                if (idEnderecamento == 0)
                {
                    _txtEnderecoMovimentar.Text = "";
                    _txtEnderecoMovimentar.Focus();
                    return;
                }

                Enderecamento end = await EnderecamentoWs.Detalhe(idEnderecamento);

                bool enderecoValido = true;
                // The checks are ordered and stop at the first failure: existence, then ownership
                // by the client (a second service call), then the block flag. Only the first
                // failing reason is shown.
                if (end.Codigo == 0)
                {
                    enderecoValido = false;
                    Util.ExibeMensagem("Endereçamento", "Endereço não localizado!");
                }
                else if (!await ClienteWs.VerificaEnderecoPertencenteCliente(_preCarga.CodigoCliente, idEnderecamento))
                {
                    enderecoValido = false;
                    Util.ExibeMensagem("Endereçamento", "Este endereço não pertence ao cliente da Pré-Carga!");
                }
                else if (end.Bloqueado)
                {
                    enderecoValido = false;
                    Util.ExibeMensagem("Ação inválida", "O endereço selecionado está bloqueado!" + Environment.NewLine +
                        "Motivo do bloqueio: " + end.MotivoBloqueio);
                }

                if (!enderecoValido)
                {
                    _txtEnderecoMovimentar.Text = "";
                    _txtEnderecoMovimentar.Focus();
                    return;
                }

                _txtQuantidade.IsEnabled = true;
                _endereco = end;
                // The field now shows the address description instead of the typed or scanned id.
                _txtEnderecoMovimentar.Text = end.Descrever();
            }
            catch (Exception ex)
            {
                // On error the quantity is reset, and _endereco stays null from the start of this
                // method.
                _txtQuantidade.Text = "";
                _txtQuantidade.IsEnabled = false;
                Util.ExibeMensagem("Erro", "Falha ao localizar Endereço: " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the printer list from the service and both label-type pickers with the PreCarga
        /// label types. Because it is async void, callers do not wait for it, and errors only show
        /// a message.
        /// </summary>
        private async void PreencherPickerImpressora()
        {
            try
            {
                List<string> listaImpressoras = await ImpressoraEtiquetaWs.ListarNomesImpressoraEtiqueta();

                // An empty printer list leaves the picker empty, so a save with printing on then
                // fails the printer check.
                if (listaImpressoras.Count > 0)
                {
                    foreach (var impressora in listaImpressoras)
                    {
                        _pickerImpressora.Items.Add(impressora);
                    }
                }

                // A blank first entry makes index 0 mean "no type", which ValidarMovimentacao
                // rejects with its <= 0 check.
                _pickerDimensoesEtiquetaOriginal.Items.Add("");
                _pickerDimensoesEtiquetaNovoItem.Items.Add("");

                // Both pickers receive the same types in the same order, after the blank entry.
                var vetTipos = ImpressoraEtiqueta.ObterTiposEtiqueta(ImpressoraEtiqueta.ModuloEtiqueta.PreCarga);
                foreach (var tipo in vetTipos)
                {
                    _pickerDimensoesEtiquetaOriginal.Items.Add(tipo);
                    _pickerDimensoesEtiquetaNovoItem.Items.Add(tipo);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao carregar Impressoras de Etiqueta: " + ex.Message);
            }
        }

        //--
        protected override void OnAppearing()
        {
            base.OnAppearing();

            Task.Delay(600);
            // Places the cursor on the item field each time the page appears, ready for the next
            // scan or typed label.
            _txtItemAtual.Focus();
        }
    }
}
