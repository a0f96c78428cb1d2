/*
 * Runs the picking step of one outbound pre-exit on a handheld: the operator reads an address,
 * identifies a product through the embedded ContagemProdutoView, types a quantity and confirms,
 * and the page matches that reading against the item lines loaded from PreSaidaSeparacaoWs before
 * it checks overflow and records the pick. The full item list is held in _lista and reloaded by
 * ListarProdutos, while Filtrar derives what the ListView shows from _lista, the pending-only
 * toggle and _enderecoInformado. EnderecoInformadoInvalido is what sets _enderecoInformado, so the
 * list narrows only after a valid address has been read. Finalizar checks server-side blocks,
 * volumes and quantity divergence, closes the pick, and then offers shipping labels and an
 * expedition. Toolbar and swipe actions cover refreshing, starting picks that wait on picking
 * replenishment, label printing and, for some client databases, zeroing an address balance.
 */
using FenreNix;
using FenreNix.Implementacoes.Mediators;
using FenreNix.Implementacoes.ViewsPersonalizadas;
using FenreNix.Models;
using FenreNix.Models.DTOsProcedimentos;
using FenreNix.Paginas.PreSaida;
using FenreNix.Ws;
using AppWms.Classes;
using AppWms.Classes.Galrivan;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using static FenreNix.Implementacoes.Mediators.OperacaoPreSaida;

namespace AppWms.Paginas.PreSaida.Separacao
{
    /// <summary>
    /// The constructor builds every view and handler, loads the list once, and then checks whether
    /// pallet finalization should appear in the toolbar; the fields below are the state those
    /// handlers share.
    /// </summary>
    public class ListaPreSaidaProdutoSeparacaoGalrivanPage : BasePreSaidaPage
    {
        /// <summary>
        /// Holds the unfiltered item lines for this pre-exit. ListarProdutos replaces the instance
        /// on every reload, so the ListView is never bound to it directly; Filtrar hands it a
        /// filtered sequence built from it, and the confirm, swipe and replenishment handlers all
        /// search this full list rather than the visible rows.
        /// </summary>
        ObservableCollection<PreSaidaProdutoGalrivan> _lista;
        ListView _listView;
        /// <summary>
        /// Only _txtCodigoEndereco is created by this page; _txtEan and _txtLote are the entries
        /// owned by _contagemProdutoView, so clearing or focusing them acts on that view's own
        /// controls.
        /// </summary>
        Entry _txtEan, _txtLote,  _txtCodigoEndereco;
        PreSaidaGalrivan _preSaida;
        Xamarin.Forms.MaskedEntry.MaskedEntry _txtValidade;
        /// <summary>
        /// The separation label id received from the caller; it is sent with each inserted pick and
        /// with pallet finalization, and it is passed on to the list of separated items.
        /// </summary>
        String _idEtiquetaSeparacao;
        bool _exibirSomentePendentes = true;
        int _idCliente;
        Entry _txtQuantidade;
        ContagemProdutoView _contagemProdutoView;
        /// <summary>
        /// Set only by EnderecoInformadoInvalido after an address passes its checks, and reset to
        /// null at the start of every such check and after a balance resolution. Filtrar, the
        /// inventory check on confirm and the "Zerar" swipe all read it, so it must hold the
        /// address that is currently typed.
        /// </summary>
        Enderecamento _enderecoInformado;

        public ListaPreSaidaProdutoSeparacaoGalrivanPage(PreSaidaGalrivan preSaida, int idCliente, string idEtiquetaSeparacao)
        {
            // Configures the mediator for the separation operation of this exit and client before
            // anything else runs; after a successful finalization with volumes the same Mediator
            // is asked to process the effective exit.
            Mediator.Configurar(
                 OperacaoPreSaida.Separacao, preSaida.SaidaCodigo, idCliente
                 );
            Title = "Separação de Produtos";
            _preSaida = preSaida;
            _idEtiquetaSeparacao = idEtiquetaSeparacao;
            _idCliente = idCliente;

            _lista = new ObservableCollection<PreSaidaProdutoGalrivan>();

            var btnRefresh = new ToolbarItem
            {
                Text = "Atualizar Produtos",
                Order = ToolbarItemOrder.Secondary
            };

            // ListarProdutos runs synchronously and blocks until the service answers; any failure
            // is shown as a message instead of leaving the handler.
            btnRefresh.Clicked += async (sender, e) => {
                try
                {
                    ListarProdutos();
                }
                catch (Exception ex)
                {

                    Util.ExibeMensagem("Erro", ex.Message);
                }
            };


            var btnIniciarSeparacao = new ToolbarItem
            {
                Text = "Iniciar Separação",
                Order = ToolbarItemOrder.Secondary
            };

            // Starts picking for lines that wait on picking replenishment; exceptions are rethrown
            // and leave the handler rather than being displayed.
            btnIniciarSeparacao.Clicked += async (sender, e) => {
                try
                {
                    await IniciarSeparacao();
                }
                catch (Exception)
                {

                    throw;
                }
            };

            var btnListaSeparados = new ToolbarItem
            {
                Text = "Lista de Separados",
                Order = ToolbarItemOrder.Secondary
            };

            btnListaSeparados.Clicked += async (sender, e) => {
                try
                {
                    // Opens the list of items already separated, passing the same pre-exit and
                    // separation label id.
                    await Navigation.PushAsync(new ListaPreSaidaProdutoSeparadoGalrivanPage(_preSaida, _idEtiquetaSeparacao));
                }
                catch (Exception)
                {

                    throw;
                }
            };

            ToolbarItems.Add(btnRefresh);
            ToolbarItems.Add(btnIniciarSeparacao);
            ToolbarItems.Add(btnListaSeparados);

            
            // Receives the address barcode. Elsewhere the text is parsed as a positive integer
            // address code, both in EnderecoInformadoInvalido and in the match inside the confirm
            // handler.
            _txtCodigoEndereco = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Cód. Barras End.",   
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                Keyboard = Keyboard.Create(KeyboardFlags.Suggestions)
            };

            var btnEndereco = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions= LayoutOptions.End               
            };

            btnEndereco.Clicked += async (c, e) =>
            {
                try
                {
                    // The camera scanner is limited to EAN-13, Code 128, QR and Code 39, which
                    // narrows what ZXing tries to decode in each frame.
                    MobileBarcodeScanningOptions options = new MobileBarcodeScanningOptions();
                    options.PossibleFormats = new List<ZXing.BarcodeFormat>
                    {
                        ZXing.BarcodeFormat.EAN_13,
                        ZXing.BarcodeFormat.CODE_128,
                        ZXing.BarcodeFormat.QR_CODE,
                        ZXing.BarcodeFormat.CODE_39
                    };

                    // A custom overlay holding only a torch button is passed to the scanner page,
                    // and the button toggles that page's flashlight.
                    StackLayout scanPageContent = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
                    Button torchButton = new Button { Text = "Ligar Lanterna" };
                    scanPageContent.Children.Add(torchButton);
                    ZXingScannerPage scanPage = new ZXingScannerPage(options, scanPageContent);
                    torchButton.Clicked += (sender, args) => { scanPage.ToggleTorch(); };

                    //Bind the OnScanResult delegate with scanPage object
                    scanPage.OnScanResult += (result) =>
                    {
                        // Scanning stops before the page is popped so that no further results
                        // arrive. The pop and the text assignment are marshalled to the main
                        // thread because they touch navigation and an Entry from the scan
                        // callback.
                        scanPage.IsScanning = false;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();
                            _txtCodigoEndereco.Text = result.Text;
                        });
                    };

                    //Push a new page to the navigation
                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }

            };

            var layoutEndereco = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = {
                                _txtCodigoEndereco,
                                btnEndereco
                            }
            };

            // The counting view is built for this client with its three options off; the page then
            // keeps references to its EAN, quantity, lot and validity entries so it can read,
            // clear and focus them directly.
            _contagemProdutoView = new ContagemProdutoView(_idCliente, false, false, false);
            _txtEan = _contagemProdutoView.TxtEan;     
            _txtQuantidade = _contagemProdutoView.TxtQuantidade;
            _txtLote = _contagemProdutoView.TxtLote;
            _txtValidade = _contagemProdutoView.TxtValidade;

            // Focusing the address field clears the quantity and EAN, so each new address reading
            // starts a fresh product reading.
            _txtCodigoEndereco.Focused += delegate
            {
                _txtQuantidade.Text = "";
                _txtEan.Text = "";                    
            };

            // After the 600 ms pause the address is validated. An address that is found but not
            // usable is cleared and refocused; in every other case Filtrar runs, and it narrows
            // the list only when validation left _enderecoInformado set (an empty or non-numeric
            // code leaves it null, so all rows stay).
            _txtCodigoEndereco.Unfocused += async (sender, e) =>
                {
                    try
                    {
                        await Task.Delay(600);
                        if (await EnderecoInformadoInvalido())
                        {
                            _txtCodigoEndereco.Text = string.Empty;
                            _txtCodigoEndereco.Focus();
                        }
                        else
                            Filtrar();
                    }
                    catch (Exception)
                    {

                        throw;
                    }                        
                };

            // A new EAN reading clears any previous lot and validity and hides both entries.
            _txtEan.Focused += delegate
            {
                _txtLote.Text = "";
                _txtValidade.Text = "";
                _txtValidade.IsVisible = false;
                _txtLote.IsVisible = false;
            };

            // Once the EAN field loses focus, ValidaProduto moves focus on to quantity if the
            // counting view recognized the product.
            _txtEan.Unfocused += delegate
                {
                    ValidaProduto();
                };

            var btnConfirmaQuantidade = new Button
            {
                Text = "OK",
                WidthRequest = 100
            };

            // Confirms one pick. The checks run in a fixed order: address present, EAN present,
            // address valid, product found, lot present when lot-controlled, validity a real date
            // when validity-controlled, quantity a positive number, a matching pending line, no
            // replenishment wait, no open inventory, no overflow. Each failure shows a message and
            // usually refocuses the field at fault, and nothing is recorded until every check
            // passes.
            btnConfirmaQuantidade.Clicked += async (sender, e) =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(_txtCodigoEndereco.Text))
                    {
                        Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço");
                        await Task.Delay(600);
                        _txtCodigoEndereco.Focus();
                    }
                    else if (string.IsNullOrWhiteSpace(_txtEan.Text))
                    {
                        Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                        await Task.Delay(600);
                        _txtEan.Focus();
                    }
                    else
                    {
                        // Trims the EAN and removes newlines, because scanned text can carry a
                        // trailing line break that would break the later Contains match.
                        string ean = _txtEan.Text.Trim().Replace("\n", "");
                        if (string.IsNullOrWhiteSpace(ean))
                        {
                            Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                            await Task.Delay(600);
                            _txtEan.Focus();
                        }
                        else if (await EnderecoInformadoInvalido())
                        {
                            return;
                        }
                        else
                        {
                            string lote = "";
                            // Looks the product up by barcode for this client; an IdProduto of 0
                            // is the not-found case handled just below.
                            PreEntradaProdutoGalrivan produto = await ProdutoWs.DetalhePorCodigoBarrasAsync(ean, _idCliente, 0);
                            if (produto.ProdutoControladoPorLote)
                            {
                                // The lot is read only for lot-controlled products and otherwise
                                // stays empty, which is what the line match expects, since it also
                                // blanks the list's lot for such products.
                                lote = _txtLote.Text.Trim().Replace("\n", "");
                            }

                            if (produto.IdProduto == 0)
                            {
                                Util.ExibeMensagem("Consistência", "Não foi localizado nenhum produto com este código");
                                _txtEan.Text = "";
                                await Task.Delay(600);
                                _txtEan.Focus();
                            }
                            else
                            {
                                if (produto.ProdutoControladoPorLote && string.IsNullOrEmpty(lote))
                                {
                                    Util.ExibeMensagem("Consistência", "É obrigatório informar o lote para produtos controlados por lote");
                                    _txtLote.Text = "";
                                    await Task.Delay(600);
                                    _txtLote.Focus();
                                }
                                else
                                {
                                    string validade = "";
                                    if (produto.ProdutoControladoPorValidade)
                                    {
                                        validade = _txtValidade.Text.Trim().Replace("\n", "");
                                    }

                                    // A validity-controlled product needs a date that
                                    // Util.CheckDate accepts; otherwise focus returns to the
                                    // validity field and nothing is sent.
                                    if (produto.ProdutoControladoPorValidade && !Util.CheckDate(validade))
                                    {
                                        Util.ExibeMensagem("Consistência", "É obrigatório informar o validade para produtos controlados por validade");
                                        await Task.Delay(600);
                                        _txtValidade.Focus();
                                    }
                                    else
                                    {
                                        if (produto.ProdutoControladoPorValidade)
                                        {
                                            // Converts the typed date. The match below compares it
                                            // as text against each line's validity formatted as
                                            // yyyy-MM-dd, so the two formats must agree for any
                                            // validity-controlled product to be found.
                                            validade = Util.ConverteDataFormatoAmericano(validade);
                                        }

                                        // This validates only the typed text. The quantity
                                        // actually sent later comes from
                                        // _contagemProdutoView.GetQuantidadeTotal().
                                        if (string.IsNullOrWhiteSpace(_txtQuantidade.Text))
                                        {
                                            Util.ExibeMensagem("Consistência", "Informe a quantidade do produto");
                                            await Task.Delay(600);
                                            _txtQuantidade.Focus();
                                        }
                                        else if (!Util.IsNumericPositivo(_txtQuantidade.Text))
                                        {
                                            Util.ExibeMensagem("Consistência", "Informe um número positivo no campo quantidade");
                                            _txtQuantidade.Text = "";
                                            await Task.Delay(600);
                                            _txtQuantidade.Focus();
                                        }
                                        else
                                        {
                                            // Searches the whole _lista, not just the visible
                                            // rows, and takes the first line that matches; prodSep
                                            // keeps its empty default when nothing matches.
                                            bool encontrou = false;
                                            PreSaidaProdutoGalrivan prodSep = new PreSaidaProdutoGalrivan();


                                            for (int i = 0; i < _lista.Count; i++)
                                            {
                                                // For products without lot or validity control, both
                                                // the line's value and the typed value are blank, so
                                                // that criterion always matches.
                                                string loteProd = _lista[i].Lote;
                                                if (!produto.ProdutoControladoPorLote)
                                                {
                                                    loteProd = "";
                                                }

                                                string valProd = _lista[i].Validade.ToString("yyyy-MM-dd");
                                                if (!produto.ProdutoControladoPorValidade)
                                                {
                                                    valProd = "";
                                                }

                                                // A line matches when its address code equals the
                                                // typed code and its lot equals the typed lot,
                                                // ignoring case, dashes and slashes. For example, a
                                                // typed "ab-12/3" and a stored "AB123" both become
                                                // "AB123" and match. The validity must also match as
                                                // exact text.
                                                if (_lista[i].CodEnderecamento == int.Parse(_txtCodigoEndereco.Text.Trim()) && loteProd.ToUpper().Replace("-", "").Replace("/", "") == lote.ToUpper().Replace("-", "").Replace("/", "") && valProd == validade)
                                                {
                                                    // The EAN test is a substring test on the line's
                                                    // Ean, which may hold several codes separated by
                                                    // commas: a scan of "789456" matches a stored
                                                    // "789123,789456". When that fails, the reference is
                                                    // tried case-insensitively. Ean is checked for null,
                                                    // but Referencia is not.
                                                    if ((_lista[i].Ean != null && _lista[i].Ean.Contains(ean)) || _lista[i].Referencia.ToLower().Contains(ean.ToLower()))
                                                    {
                                                        prodSep = _lista[i];
                                                        encontrou = true;
                                                        break;
                                                    }
                                                }
                                            }

                                            
                                            if (!encontrou)
                                            {
                                                // The not-found message names only the criteria this
                                                // product actually uses: lot, validity, both or
                                                // neither.
                                                if (produto.ProdutoControladoPorLote && produto.ProdutoControladoPorValidade)
                                                {
                                                    Util.ExibeMensagem("Consistência", "Não foi localizado produto para separação com este endereço, EAN, lote e validade informados.");
                                                }
                                                else if (produto.ProdutoControladoPorLote)
                                                {
                                                    Util.ExibeMensagem("Consistência", "Não foi localizado produto para separação com este endereço, EAN e lote informados.");
                                                }
                                                else if (produto.ProdutoControladoPorValidade)
                                                {
                                                    Util.ExibeMensagem("Consistência", "Não foi localizado produto para separação com este endereço, EAN e validade informados.");
                                                }
                                                else
                                                {
                                                    Util.ExibeMensagem("Consistência", "Não foi localizado produto para separação com este endereço e EAN.");
                                                }
                                            }
                                            else
                                            {
                                                // A line still waiting on picking replenishment
                                                // cannot be picked; the text of that wait is shown
                                                // as the message.
                                                if (prodSep.AguardandoReabastecimentoPicking != null && prodSep.AguardandoReabastecimentoPicking != "")
                                                {
                                                    Util.ExibeMensagem("Consistência", prodSep.AguardandoReabastecimentoPicking);
                                                    return;
                                                }

                                                // Blocks the pick when the client has an open
                                                // inventory for this product at this address. It
                                                // reads _enderecoInformado, which the address check
                                                // above has just filled for a valid numeric code.
                                                if (!await new InventarioWs().VerificaInventarioAbertoCliente(_idCliente, produto.IdProduto, int.Parse(_enderecoInformado.Codigo.ToString())))
                                                {
                                                    // The quantity comes from the counting view's total,
                                                    // not from parsing _txtQuantidade.
                                                    double Qtde = (double)_contagemProdutoView.GetQuantidadeTotal();

                                                    // For the listed client databases, a total of zero
                                                    // does not insert a pick; it diverts to resolving a
                                                    // missing balance at the address after the user
                                                    // confirms.
                                                    if (Qtde == 0 && (Util.CheckCliente("BD_DDSWMS_TLSPELVALOR", "BD_DDSWMS_TAGSP2", "BD_DDSWMS_TAGPE")))
                                                    {
                                                        await ResolverSaldoInexistenteSeparacaoZerada();
                                                    }
                                                    else
                                                    {
                                                        //verificar estouro
                                                        if (await PreSaidaSeparacaoWs.VerificaEstouroProdutoSeparacaoAsync(_preSaida.SaidaCodigo, prodSep.IdProduto, lote, validade, Qtde))
                                                        {
                                                            Util.ExibeMensagem("Consistência", "Estouro da quantidade identificado. Verifique a quantidade digitada");
                                                            _txtQuantidade.Focus();
                                                        }
                                                        else
                                                        {
                                                            // Records the pick against the matched line's
                                                            // product and address, together with the separation
                                                            // label. On success the fields are cleared, the list
                                                            // is reloaded and focus returns to the address. A
                                                            // false result shows nothing.
                                                            if (await PreSaidaSeparacaoWs.InsereSeparacaoProdutoAsync(_preSaida.SaidaCodigo, prodSep.IdProduto, ean, Qtde, lote, validade, _idEtiquetaSeparacao, prodSep.CodEnderecamento))
                                                            {
                                                                Util.ExibeMensagem("Sucesso", "Produto inserido com sucesso");
                                                                _txtCodigoEndereco.Text = "";
                                                                _txtEan.Text = "";
                                                                _txtQuantidade.Text = "";
                                                                _txtLote.Text = "";
                                                                ListarProdutos();
                                                                await Task.Delay(600);
                                                                _txtCodigoEndereco.Focus();
                                                            }
                                                        }
                                                    }                                                        
                                                }
                                                else
                                                {
                                                    Util.ExibeMensagem("Inventário Aberto", "Não é possível realizar o processo de separação para este cliente/produto, pois ele possui um inventário aberto");
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                        
                    }

                }
                catch (Exception ex)
                {
                    // Exceptions whose message carries the EAN-inconsistency analysis marker are
                    // shown under an "Análise" title instead of "Erro".
                    if (ex.Message.Contains("Analise: Inconsistência de EAN"))
                    {
                        Util.ExibeMensagem("Análise", ex.Message);
                    }
                    else
                    {
                        Util.ExibeMensagem("Erro", ex.Message);
                    }

                }

            };

            var btnEncerraSeparacao = new Button
            {
                Text = "Finalizar",
                WidthRequest = 180,
            };

            btnEncerraSeparacao.Clicked += async (sender, e) =>
            {
                try
                {
                    // The server can refuse finalization by returning a reason; an empty string
                    // means the user may proceed.
                    var mensagemBloqueio = await PreSaidaSeparacaoWs.PermitirUsuarioFinalizarSeparacaoAsync(_preSaida.SaidaCodigo);
                    if(mensagemBloqueio != "")
                    {
                        Util.ExibeMensagem("Validação", mensagemBloqueio);
                        return;
                    }

                    if (await DisplayAlert("Finalizar", "Tem certeza que deseja finalizar a separação?", "Sim", "Não"))
                    {
                        // volumes stays 0 for blind-conference pre-exits, and that 0 later skips
                        // label printing. Otherwise the input must be a positive integer: "3"
                        // gives 3, while "0", "" or "abc" abort with a message.
                        uint volumes = 0;
                        //Verificar digitação de volumes
                        if (!_preSaida.ComConferenciaCega)
                        {
                            string strVolumes = await Util.InputBox(Navigation, "Qtde. Volume", "Informe a quantidade de volumes para expedição:", "");
                            if (strVolumes == null || strVolumes == "" || !Util.IsNumericInteiroPositivo(strVolumes) || int.Parse(strVolumes) <= 0)
                            {
                                Util.ExibeMensagem("Volumes", "É obrigatório informar a quantidade de volumes maior que zero. Tente novamente.");
                                return;
                            }
                            volumes = uint.Parse(strVolumes);
                        }

                        // When the separated quantities differ from the pre-exit, clients allowing
                        // partial exits get a choice ("Sim" stops, "Não" continues); all other
                        // clients are blocked.
                        if (await PreSaidaSeparacaoWs.VerificaDivergenciaSaldoSeparacaoXPreSaida(_preSaida.SaidaCodigo))
                        {
                            //verifica se cliente permite saída parcial
                            if (App.ClienteOperacao.PermitirSeparacaoProdutoIncompleto)
                            {
                                if (await DisplayAlert("Divergência", "Existem produtos com divergência de quantidade entre o que foi solicitado e separado. Deseja parar", "Sim", "Não"))
                                {
                                    return;
                                }
                            }
                            else
                            {
                                Util.ExibeMensagem("Divergência", "Existem produtos com divergência de quantidade entre o que foi solicitado e separado. O cliente não permite Saída Parcial.");
                                return;
                            }
                        }

                        // Closes the separation with the volume count; an empty result means
                        // success, and any other text is the server's reason for refusing.
                        string resultado = await PreSaidaSeparacaoWs.FinalizarSeparacaoAsync(_preSaida.SaidaCodigo, volumes);

                        if(resultado != "")
                        {
                            Util.ExibeMensagem("Separação", resultado);
                            return;
                        }
                        else
                        {
                            await Util.ExibeMensagemAsync("Finalização", "Separação finalizada com sucesso");

                            // With no volumes, or for the named client database, the flow ends at
                            // the main menu without the mediator step, label printing or the
                            // expedition prompt.
                            if (volumes == 0 || App.Logado.NomeBancoDadosApres.ToUpper() == "BD_DDSWMS_EVDERIA")
                            {
                                await Util.RetornarParaMenuPrincipal();
                                return;
                            }

                            // Runs only after a successful finalization with volumes; it completes
                            // the real exit through the mediator configured in the constructor.
                            await Mediator.ProcessarEfetivacaoSaidaReal();

                            // Caso tenha informado volume, apresenta as etiquetas de volumes para impressão na página...
                            if (await DisplayAlert("Imprimir", "Deseja imprimir agora as etiquetas de expedição?", "Sim", "Não"))
                            {
                                // IMPRIMIR VOLUME:
                                var itb = new AppWms.Paginas.Etiqueta.ImprimirEtiquetaVolumePage(_preSaida.SaidaCodigo);
                                // The expedition question is deferred until the modal label page
                                // closes. "Sim" opens the pending expeditions filtered for this
                                // pre-exit; otherwise the app returns to the main menu.
                                itb.Disappearing += async (ss, ee) =>
                                {
                                    if (await DisplayAlert("Expedição", "Deseja incluir esse pedido em uma expedição?", "Sim", "Não"))
                                    {
                                        var pendentes = await ExpedicaoWs.ListaPendente();

                                        await Navigation.PushAsync(new FenreNix.Paginas.Expedicao.ListaExpedicaoViaSeparacaoConferenciaPage(pendentes, _preSaida, true));
                                        return;
                                    }

                                    await Util.RetornarParaMenuPrincipal();
                                };
                                // The return after pushing the modal keeps the no-print branch
                                // below from also running; that branch continues once the label
                                // page is dismissed.
                                await Navigation.PushModalAsync(itb);

                                return;
                            }
                                //Apresenta Página de exibição de Expedição com o Filtro da pré-saída para realizar a inclusão:
                                if (await DisplayAlert("Expedição", "Deseja incluir esse pedido em uma expedição?", "Sim", "Não"))
                                {
                                    //Retorna a lista de Expedição Pendentes 
                                    var modelPendentes = await ExpedicaoWs.ListaPendente();

                                    await Navigation.PushAsync(new FenreNix.Paginas.Expedicao.ListaExpedicaoViaSeparacaoConferenciaPage(modelPendentes, _preSaida, true));
                                    return;
                                }
                            
                            await Util.RetornarParaMenuPrincipal();
                            return;
                        }
                    }
                    
                    
                }
                catch (Exception ex)
                {
                    Util.ExibirExcecao(ex);
                }
                
            };

            

            var lblProdutos = new Label { Text = "Relação de Produtos", FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };
            var btnExibirTodos = new Button { HorizontalOptions = LayoutOptions.FillAndExpand, FontSize = 10, HeightRequest = 40 };
            // The button text names the mode the button switches to, not the current mode.
            btnExibirTodos.Text = _exibirSomentePendentes ? "Exibir Todos" : "Exibir Somente Pendentes";
            btnExibirTodos.Clicked += (sender, e) =>
            {
                _exibirSomentePendentes = !_exibirSomentePendentes;
                btnExibirTodos.Text = _exibirSomentePendentes ? "Exibir Todos" : "Exibir Somente Pendentes";
                Filtrar();
            };

            // Each row shows address, product, quantity, lot, validity and the replenishment
            // status, with a replenishment button. Rows are wrapped in a SwipeView whose right
            // action prints a label and whose left action exists only for some clients.
            _listView = new ListView
            {
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() => {

                    var lblEndereco = new Label();
                    lblEndereco.SetBinding(Label.TextProperty, "EnderecoApres");
                    lblEndereco.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblProduto = new Label();
                    lblProduto.SetBinding(Label.TextProperty, "ProdutoApres");
                    lblProduto.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblQtde = new Label();
                    lblQtde.SetBinding(Label.TextProperty, "QtdSeparacaoApres");
                    lblQtde.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblLote = new Label();
                    // Lot and validity labels are hidden per row through the item's visibility
                    // properties, so uncontrolled products show neither.
                    lblLote.SetBinding(Label.IsVisibleProperty, "LoteVisibleApress");
                    lblLote.SetBinding(Label.TextProperty, "LoteApres");
                    lblLote.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblValidade = new Label();
                    lblValidade.SetBinding(Label.IsVisibleProperty, "ValidadeVisibleApress");
                    lblValidade.SetBinding(Label.TextProperty, "ValidadeApres");
                    lblValidade.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblRessuprimento = new Label();
                    lblRessuprimento.SetBinding(Label.TextColorProperty, "CorRessuprimentoApres");
                    lblRessuprimento.SetBinding(Label.TextProperty, "AguardandoReabastecimentoPicking");
                    lblRessuprimento.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var btnRessuprimento = new Button { Text = "Solicitar Ressuprimento", HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Start };
                    // The row's IdPreSaidaItem is carried as the button's CommandParameter, so the
                    // one shared Clicked handler can find which line was pressed.
                    btnRessuprimento.SetBinding(Button.CommandParameterProperty, "IdPreSaidaItem");
                    btnRessuprimento.SetBinding(Button.IsVisibleProperty, "SolicitarRessuprimentoVisivel");
                    btnRessuprimento.Clicked += SolicitarRessuprimentoClicked;

                    SwipeView swipeView = new SwipeView();

                    SwipeItem swipeItem = new SwipeItem { Text = "Etiqueta", BackgroundColor = Color.Green, Command = new Command<int>(async (IdPreSaidaItem) =>
                    {
                        try
                        {
                            // The swipe command gets IdPreSaidaItem through its bound parameter
                            // and looks the line up in the full _lista.
                            var item = _lista.Where(e => e.IdPreSaidaItem == IdPreSaidaItem).FirstOrDefault();
                            await ImprimirEtiqueta(item);
                        }
                        catch (Exception ex)
                        {
                            Util.ExibeMensagem("Erro", ex.Message);
                        }
                    }) };
                    swipeItem.SetBinding(MenuItem.CommandParameterProperty, "IdPreSaidaItem");


                    // The "Zerar" action is added only for the same three client databases that
                    // divert a zero quantity in the confirm handler.
                    if (Util.CheckCliente(new string[] { "BD_DDSWMS_TAGSP2", "BD_DDSWMS_TLSPELVALOR", "BD_DDSWMS_TAGPE" }))
                    {
                        SwipeItem swipeItemResolver = new SwipeItem { Text = "Zerar", BackgroundColor = Color.Red, Command = new Command<int>(async (IdPreSaidaItem) =>
                            {
                                try
                                {
                                    // Only a line with quantity still to separate
                                    // (QuantidadePreSaida greater than QuantidadeConferida)
                                    // qualifies; a fully separated line yields null and the
                                    // message below.
                                    var item = _lista.Where(e => e.IdPreSaidaItem == IdPreSaidaItem
                                                              && e.QuantidadePreSaida > e.QuantidadeConferida).FirstOrDefault();

                                    if (item == null)
                                    {
                                        await Util.ExibeMensagemAsync("Resolução de saldo", "Não é possível executar esse processo pois o item está totalmente separado!");
                                        return;
                                    }
                                    else if (_enderecoInformado == null)
                                    {
                                        await Util.ExibeMensagemAsync("Resolução de saldo", "É necessário informar o endereço.!");
                                        return;
                                    }
                                    else if (item.CodEnderecamento != _enderecoInformado.Codigo)
                                    {
                                        await Util.ExibeMensagemAsync("Resolução de saldo", "O endereço informado é diferente do endereço do item selecionado.!");
                                        return;
                                    }
                                    else
                                    {
                                        if (await Util.ObterDecisaoUsuario("Resolução de Saldo", "Deseja zerar o saldo desse produto nesse endereço?", "Sim", "Cancelar"))
                                        {
                                            // Passes the line's address code as text and only the
                                            // first of its comma-separated EANs.
                                            // ResolverSaldoInexistenteEndereco looks that text up
                                            // as an address barcode.
                                            await ResolverSaldoInexistenteEndereco(item.CodEnderecamento.ToString(), item.Ean.Split(',')[0], item.Lote, item.Validade);
                                        }

                                        item = null;
                                    }


                                }
                                catch (Exception ex)
                                {
                                    Util.ExibeMensagem("Erro", ex.Message);
                                }

                            }) };
                        swipeItemResolver.SetBinding(MenuItem.CommandParameterProperty, "IdPreSaidaItem");
                        swipeView.LeftItems = new SwipeItems { swipeItemResolver };
                    }
                    swipeView.RightItems = new SwipeItems { swipeItem };

                    StackLayout layout = new StackLayout
                    {
                        Padding = new Thickness(0, 5),
                        Orientation = StackOrientation.Horizontal,
                        Children= {
                              lblEndereco,
                              lblProduto,
                              lblQtde,
                              lblLote,
                              lblValidade,
                              lblRessuprimento,
                              btnRessuprimento,
                        }
                    };

                    swipeView.Content = layout;

                    return new ViewCell { View = swipeView };
                }
                ),
            };

            // This has to run after _listView exists, because Filtrar assigns its ItemsSource.
            ListarProdutos();

            // Tapping a row with no EAN offers to generate a barcode, after which the user must
            // tap again; a row with an EAN opens the product's label list.
            _listView.ItemTapped += async (object sender, ItemTappedEventArgs e) => {
                var item = (PreSaidaProdutoGalrivan)e.Item;

                if (item.Ean == null || item.Ean == "")
                {
                    var imp = await DisplayAlert("Código de Barras", "Este produto não possue código de barras cadastrado. Deseja que o sistema gere um código aleatório?", "Sim", "Não");
                    if (!imp)
                    {
                        return;
                    }

                    if (await FenreNix.Ws.ImpressoraEtiquetaWs.GeraCodigoBarrasProduto(item.IdProduto))
                    {
                        Util.ExibeMensagem("Sucesso", "Código de Barras gerado com sucesso. Clique novamente sobre o produto para Imprimir a Etiqueta");
                        ListarProdutos();
                    }
                    else
                    {
                        Util.ExibeMensagem("Erro", "Não foi possível gerar um código de barras aleatório para o produto. Informe ao administrador");
                    }
                }
                else
                {
                    await Navigation.PushModalAsync(new FenreNix.Paginas.Etiqueta.ListarEtiquetaPorProduto(item.IdProduto, ""));
                }
            };

            var scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            var layoutBtns = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { btnConfirmaQuantidade, btnEncerraSeparacao }
            };

            var stackLayout = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { 
                    layoutEndereco, 
                    _contagemProdutoView, 
                    layoutBtns, 
                    lblProdutos, 
                    btnExibirTodos,
                    scrollView
                }
            };

            Content = stackLayout;

            // Runs last in the constructor and blocks until the pallet service answers, so the
            // page is fully built before the toolbar item can be added.
            VerificarHabilitacaoFinalizacaoPallet();
        }

        /// <summary>
        /// Asks the service whether pallet finalization is enabled for this exit and, if so, adds a
        /// "Finalizar Pallet" toolbar item. The Wait makes the check synchronous, and a failure
        /// arrives wrapped in an AggregateException whose message is the one shown.
        /// </summary>
        void VerificarHabilitacaoFinalizacaoPallet()
        {
            try
            {
                Task.Run(async () =>
                {
                    if (await PalletPreSaidaWs.FinalizacaoPalletHabilitada(_preSaida.SaidaCodigo))
                    {
                        var btnFinalizaPallet = new ToolbarItem
                        {
                            Text = "Finalizar Pallet",
                            Order = ToolbarItemOrder.Secondary
                        };

                        btnFinalizaPallet.Clicked += FinalizarPallet;

                        ToolbarItems.Add(btnFinalizaPallet);
                    }
                }).Wait();
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao iniciar página: " + ex.Message);
            }
        }

        /// <summary>
        /// After confirmation, closes the pallet identified by the separation label. A non-empty
        /// result is a validation message; on success the list is reloaded and the page goes back
        /// one level.
        /// </summary>
        async void FinalizarPallet(object sender, EventArgs e)
        {
            try
            {
                if (!await Util.ObterDecisaoUsuario("Verificação", "Deseja finalizar o pallet?", "Sim", "Não"))
                {
                    return;
                }

                string resultado = await PalletPreSaidaWs.FinalizarPalletSeparacao(_idEtiquetaSeparacao);
                if (resultado != "")
                {
                    Util.ExibeMensagem("Validação", resultado);
                    return;
                }

                ListarProdutos();

                Util.ExibeMensagem("Concluído", "Pallet finalizado com sucesso!");
                await Util.VoltarPaginasNavegacao(1);
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao finalizar pallet: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when a numeric code points to an address that is not fit for use or
        /// not allowed for this client. An empty or non-numeric code returns false with
        /// _enderecoInformado left null, so false means "not rejected", not "valid". Callers must
        /// read _enderecoInformado to know whether an address was accepted.
        /// </summary>
        async Task<bool> EnderecoInformadoInvalido()
        {
            _enderecoInformado = null;

            //Não foi informado o endereço
            if (string.IsNullOrWhiteSpace(_txtCodigoEndereco.Text))
            {
                return false;
            }

            if (!Util.IsNumericInteiroPositivo(_txtCodigoEndereco.Text))
            {
                return false;
            }

            Enderecamento endereco = await EnderecamentoWs.Detalhe(int.Parse(_txtCodigoEndereco.Text));
            string resultado;
            // The || short-circuits: if AptoUso fails, PermitirUtilizacaoCliente is not called,
            // and resultado holds the first failing check's message.
            if (!endereco.AptoUso(out resultado) || !endereco.PermitirUtilizacaoCliente(_idCliente, out resultado))
            {
                Util.ExibeMensagem("Endereçamento", resultado);
                return true;
            }

            _enderecoInformado = endereco;

            return false;
        }

        /// <summary>
        /// Handles a confirmed quantity of zero. After the user agrees, it passes the raw address,
        /// EAN and lot text to ResolverSaldoInexistenteEndereco, using a default date when the
        /// validity text is not a valid date, which that method then rejects for
        /// validity-controlled products.
        /// </summary>
        async Task ResolverSaldoInexistenteSeparacaoZerada()
        {
            try
            {
                var retorno = await Util.ObterDecisaoUsuario("Reatribuição", "Você está informando quantidade 0. Será resolvido o saldo inexistente para atender as quantidades desse produto. Deseja continuar?", "SIM", "CANCELAR");

                if(!retorno)
                {
                    return;
                }

                DateTime validade = default(DateTime);
                if (Util.CheckDate(_txtValidade.Text))
                    validade = DateTime.Parse(_txtValidade.Text);

                await ResolverSaldoInexistenteEndereco(_txtCodigoEndereco.Text, _txtEan.Text, _txtLote.Text, validade);

                // ResolverSaldoInexistenteEndereco has already reloaded the list and cleared
                // _enderecoInformado, so this shows all rows allowed by the pending toggle.
                Filtrar();
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Direcionando resolução de saldo: " + ex.Message);
            }
        }

        /// <summary>
        /// Returning true consumes the hardware back button, so the page can only be left through
        /// the navigation its own actions perform.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // The pause lets the page finish appearing before focus is requested; focus goes to
            // the address only when it is still empty.
            await Task.Delay(600);
            if (string.IsNullOrEmpty(_txtCodigoEndereco.Text))
            {
                _txtCodigoEndereco.Focus();
            }
        }

        /// <summary>
        /// Runs the service call on a separate task and blocks the caller until it ends, so every
        /// caller sees the new list right after the call. Failures surface as an
        /// AggregateException. Because it ends in Filtrar, _listView must already exist.
        /// </summary>
        void ListarProdutos()
        {
            try
            {
                List<PreSaidaProdutoGalrivan> listaProduto = new List<PreSaidaProdutoGalrivan>();

                Task tsk = new Task(() => {
                    listaProduto = PreSaidaSeparacaoWs.ListaPreSaidaProdutoSeparacaoAsync(_preSaida.SaidaCodigo).Result;
                });
                tsk.Start();

                // Waiting here keeps the reload synchronous with the caller, which is why handlers
                // can show messages or refocus fields immediately afterwards.
                tsk.Wait();

                _lista = new ObservableCollection<PreSaidaProdutoGalrivan>(listaProduto);

                Filtrar();
            }
            catch (Exception)
            {
                throw;
            }

        }
        
        /// <summary>
        /// Builds a lazy LINQ sequence over _lista and assigns it as ItemsSource. For example, five
        /// lines with two fully conferred show three pending rows; with an accepted address and one
        /// of those rows elsewhere, two rows remain. The lambdas read the field _enderecoInformado,
        /// not a copy, whenever the sequence is enumerated.
        /// </summary>
        void Filtrar()
        {
            try
            {                
                var lista = _lista as IEnumerable<PreSaidaProdutoGalrivan>;
                if (_exibirSomentePendentes)
                {
                    // The pending filter uses inequality, so a line conferred beyond its pre-exit
                    // quantity still counts as pending here, while the "Zerar" check uses
                    // greater-than.
                    lista = lista.Where(item => item.QuantidadePreSaida != item.QuantidadeConferida);
                }

                //Somente registros que batem com o endereço informado
                if (_enderecoInformado != null)
                {
                    lista = lista.Where(item => item.CodEnderecamento == _enderecoInformado.Codigo);
                }

                _listView.ItemsSource = lista;
            }
            catch (Exception)
            {
                throw;
            }

        }
        
        /// <summary>
        /// Called when the EAN field loses focus; it moves on to quantity only when the counting
        /// view has identified the product, after the same 600 ms pause used elsewhere before
        /// focusing.
        /// </summary>
        async void ValidaProduto()
        {
            try
            {
                if (_contagemProdutoView.IdentificouProduto)
                {
                        await Task.Delay(600);
                        _txtQuantidade.Focus();
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Erro ao configurar página (ValidaProduto): " + ex.Message);
            }      
        }

        /// <summary>
        /// Does nothing when the list is empty. Otherwise semRessuprimento becomes true once any
        /// line is PendenteReabastecimentoPicking; with none, a message ends the call.
        /// </summary>
        async public Task IniciarSeparacao()
        {
            if(_lista.Count > 0)
            {
                //verificar se algum item não possui ressuprimento
                bool semRessuprimento = false;
                for (int i = 0; i < _lista.Count; i++)
                {
                    if (_lista[i].PendenteReabastecimentoPicking)
                    {
                        semRessuprimento = true;
                        break;
                    }
                }

                if (!semRessuprimento)
                {
                    await Util.ExibeMensagemAsync("Consistência", "Não há produtos para iniciar separação!");
                    return;
                }


                bool separou = false;
                bool semSeparar = false;

                // Each pending line is started separately through the service, and the results are
                // tallied so that full, partial and no success get different messages. The list is
                // reloaded only when at least one line started.
                for (int i = 0; i < _lista.Count; i++)
                {
                    if(_lista[i].PendenteReabastecimentoPicking)
                    {
                        bool iniciou = await PreSaidaSeparacaoWs.IniciarSeparacaoProdutoPickingAsync(_lista[i].IdPreSaidaItem);
                        if(iniciou)
                        {
                            separou = true;
                        }
                        else
                        {
                            semSeparar = true;
                        }
                    }
                }

                if(separou && semSeparar)
                {
                    await Util.ExibeMensagemAsync("Sucesso Parcial", "Alguns produtos iniciaram e outros continuam aguardando ressuprimento");
                    ListarProdutos();
                }
                else if(separou)
                {
                    await Util.ExibeMensagemAsync("Sucesso", "Todos os produtos pendentes de ressuprimento tiveram a separação iniciada");
                    ListarProdutos();
                }
                else if(semSeparar)
                {
                    await Util.ExibeMensagemAsync("Ressuprimento", "Nenhum produto iniciou a separação.");
                }
            }


        }

        /// <summary>
        /// Finds the line by the button's CommandParameter, sends only the lot and validity the
        /// product actually controls (validity defaults to 0001-01-01), and requests replenishment
        /// of that line's picking address for its full QuantidadePreSaida. Any exception ends the
        /// handler without a message.
        /// </summary>
        async void SolicitarRessuprimentoClicked(object sender, EventArgs e)
        {
            try
            {
                int idPreSaidaItem = (int)((Button)sender).CommandParameter;

                for (int i = 0; i < _lista.Count; i++)
                {
                    if (idPreSaidaItem == _lista[i].IdPreSaidaItem)
                    {
                        DateTime validade = DateTime.Parse("0001-01-01");
                        string lote = "";
                        // The product is looked up with the line's whole Ean text, only to learn
                        // whether it is controlled by lot and validity.
                        PreEntradaProdutoGalrivan produtoGalrivan = await ProdutoWs.DetalhePorCodigoBarrasAsync(_lista[i].Ean, _idCliente, 0);
                        if(produtoGalrivan.ProdutoControladoPorValidade)
                        {
                            validade = _lista[i].Validade;
                        }

                        if (produtoGalrivan.ProdutoControladoPorLote)
                        {
                            lote = _lista[i].Lote;
                        }

                        ResponseDTO retorno = await SuprimentoPickingWs.GeraRessuprimentoPickingAutomatico(_idCliente, _lista[i].IdProduto, _lista[i].CodEnderecamentoPicking, lote, validade, _lista[i].QuantidadePreSaida);

                        if (retorno.Sucesso)
                        {
                            Util.ExibeMensagem("Ressuprimento", "Solicitação de Ressuprimento de Picking gerada com sucesso. Aguarde até que o operador a execute." + Environment.NewLine + retorno.Mensagem);
                            ListarProdutos();
                        }
                        else
                        {
                            Util.ExibeMensagem("Retorno", "Não foi feita Solicitação de Ressuprimento de Picking!" + Environment.NewLine + retorno.Mensagem);
                        }

                        return;
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does the same as a row tap when the EAN is missing (offers to generate one and asks for
        /// a second try); otherwise opens the product label print page with the client name and the
        /// line's label EAN.
        /// </summary>
        async Task ImprimirEtiqueta(PreSaidaProdutoGalrivan preSaidaProdutoGalrivan)
        {
            if (preSaidaProdutoGalrivan.Ean == null || preSaidaProdutoGalrivan.Ean == "")
            {
                var imp = await DisplayAlert("Código de Barras", "Este produto não possue código de barras cadastrado. Deseja que o sistema gere um código aleatório?", "Sim", "Não");
                if (!imp)
                {
                    return;
                }

                if (await FenreNix.Ws.ImpressoraEtiquetaWs.GeraCodigoBarrasProduto(preSaidaProdutoGalrivan.IdProduto))
                {
                    Util.ExibeMensagem("Sucesso", "Código de Barras gerado com sucesso. Clique novamente sobre o produto para Imprimir a Etiqueta");
                    ListarProdutos();
                }
                else
                {
                    Util.ExibeMensagem("Erro", "Não foi possível gerar um código de barras aleatório para o produto. Informe ao administrador");
                }
            }
            else //etiqueta produto
            {
                await Navigation.PushModalAsync(new AppWms.Paginas.Etiqueta.ImprimirEtiquetaCadastroProdutoPage(preSaidaProdutoGalrivan.CodProduto, preSaidaProdutoGalrivan.DescricaoProduto, App.ClienteOperacao.Nome, preSaidaProdutoGalrivan.EanEtiquetaProduto, 1));
            }
        }

        /// <summary>
        /// Validates address, product, lot and validity in order, stopping with a message at the
        /// first failure, then asks the service to resolve or reassign the missing balance and
        /// shows its reply. Afterwards it clears the address and EAN and _enderecoInformado, then
        /// reloads, so the next pick starts from a fresh address reading.
        /// </summary>
        async Task ResolverSaldoInexistenteEndereco(string etiquetaEndereco, string ean, string lote, DateTime validade)
        {
            try
            {
                if (string.IsNullOrEmpty(etiquetaEndereco))
                {
                    Util.ExibeMensagem("Resolução de Saldo", "Endereço não informado!");
                    return;
                }

                // The address is looked up by barcode text, and a Codigo of 0 means it was not
                // found.
                Enderecamento endereco = await EnderecamentoWs.DetalhePorCodigoBarras(etiquetaEndereco);
                if(endereco.Codigo == 0)
                {
                    Util.ExibeMensagem("Resolução de Saldo", "Endereço não encontrado no sistema! Verifique a leitura da etiqueta ou informe o suporte!");
                    return;
                }


                if (string.IsNullOrEmpty(ean))
                {
                    Util.ExibeMensagem("Resolução de Saldo", "Produto não informado!");
                    return;
                }
                
                PreEntradaProdutoGalrivan produto = await ProdutoWs.DetalhePorCodigoBarrasAsync(ean, _idCliente, 0);
                if (produto.IdProduto == 0)
                {
                    Util.ExibeMensagem("Resolução de Saldo", "Produto não encontrado no sistema! Verifique a leitura da etiqueta ou informe o suporte!");
                    return;
                }
                if (produto.ProdutoControladoPorLote && string.IsNullOrEmpty(lote))
                {
                    Util.ExibeMensagem("Resolução de Saldo", "Produto controlado por Lote! Lote não identificado!");
                    _txtLote.Focus();
                    return;
                }
                if (produto.ProdutoControladoPorValidade)
                {
                    //verifica se a data é válida
                    if (validade == default(DateTime) || !DateTime.TryParse(validade.ToString("dd/MM/yyyy"), System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out validade))
                    {
                        Util.ExibeMensagem("Resolução de Saldo", "Produto controlado por Validade! Validade não foi identificada como válida!");
                        _txtValidade.Focus();
                        return;
                    }
                }
                
                // The service's answer is a text message, shown as is whether or not the
                // resolution succeeded.
                string retorno = await EnderecamentoWs.ResolverReatribuirSaldoInexistente((int)endereco.Codigo, produto.IdProduto, _idCliente, lote, validade);

                await Util.ExibeMensagemAsync("Resolução de Saldo", retorno);

                _txtCodigoEndereco.Text = null;
                _enderecoInformado = null;
                _txtEan.Text = null;
                ListarProdutos();
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao resolver saldo: " + ex.Message);
            }
        }


    }
}
