/*
 * Runs the screen where an operator stores the products of one pre-receipt pallet at warehouse
 * addresses. The address, EAN, lot, validity and quantity fields come from a shared
 * ContagemProdutoView plus an address entry that can be filled by the camera scanner. The OK
 * button runs a fixed chain of checks through web-service calls before saving: product in the
 * list, lot/validity, address ownership and block, open inventory, restricted addressing, storage
 * category, available quantity. Listar loads the product list synchronously into _lista, which the
 * OK checks and the ListView both read. The calculator and lot/validity modal pages hand their
 * results back through static App fields that OnAppearing reads and clears.
 */
using FenreNix;
using FenreNix.Implementacoes.ValueConverters;
using FenreNix.Implementacoes.ViewsPersonalizadas;
using FenreNix.Paginas.Etiqueta;
using FenreNix.Ws;
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using AppWms.Paginas.Outros;
using AppWms.Ws;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;

namespace AppWms.Paginas.PreEntrada
{
    public class ListaPreEntradaProdutoArmazenamentoGalrivanPage : ContentPage
    {
        /// <summary>
        /// Holds every product row returned by Listar, including rows the list view filters out.
        /// Listar replaces the whole collection rather than editing it, so readers must use the
        /// field and not a saved reference.
        /// </summary>
        ObservableCollection<PreEntradaProdutoGalrivan> _lista;
        ListView _listView;
        /// <summary>
        /// Except for _txtCodigoEndereco, these point at controls owned by _contagemProdutoView and
        /// are set in the constructor once that view exists.
        /// </summary>
        Entry _txtEan, _txtCodigoEndereco, _txtLote, _txtQuantidade;
        Xamarin.Forms.MaskedEntry.MaskedEntry _txtValidade;

        /// <summary>
        /// Both values come from the caller and are passed unchanged to each service call that
        /// scopes work to this pre-receipt and its client.
        /// </summary>
        int _codPreEntrada, _idClientePreEntrada;
        string _identificacaoPallet;

        ContagemProdutoView _contagemProdutoView;

        public ListaPreEntradaProdutoArmazenamentoGalrivanPage(int codPreEntrada, string identificacaoPallet, int idClientePreEntrada)
        {
            Title = "Armazenamento de Produtos";

            _codPreEntrada = codPreEntrada;
            _idClientePreEntrada = idClientePreEntrada;
            _identificacaoPallet = identificacaoPallet;

            _lista = new ObservableCollection<PreEntradaProdutoGalrivan>();

            var menuOk = new ToolbarItem { Text = "Voltar", Order = ToolbarItemOrder.Primary };
            menuOk.Clicked += async (sender, e) =>
            {
                // The "Voltar" item pushes a fresh list of pending pre-receipts onto the stack
                // instead of popping this page. The hardware back button is disabled below, so
                // this is the page's way out.
                var lista = await PreEntradaWs.ListaPreEntradaArmazenamentoPendenteAsync();
                await Navigation.PushAsync(new ListaPreEntradaArmazenamentoGalrivanPage(lista));
            };
            ToolbarItems.Add(menuOk);

            var menuCalculadora = new ToolbarItem { Text = "Calculadora", Order = ToolbarItemOrder.Secondary };
            menuCalculadora.Clicked += async (sender, e) =>
            {
                // Resetting the static result to zero lets a later reading tell a new calculation
                // from an old one.
                App.ResultadoCalculadora = 0;
                // The task from PushModalAsync is checked for IsCompleted at once, without
                // awaiting. OnAppearing also copies App.ResultadoCalculadora into the quantity
                // field whenever it is above zero.
                bool isCompleted = Navigation.PushModalAsync(new CalculadoraPage()).IsCompleted;
                if (isCompleted)
                {
                    _txtQuantidade.Text = App.ResultadoCalculadora.ToString();
                }
            };
            ToolbarItems.Add(menuCalculadora);

            var menuLoteValidade = new ToolbarItem { Text = "Selecionar Lote/Validade", Order = ToolbarItemOrder.Secondary };
            menuLoteValidade.Clicked += async (sender, e) =>
            {
                // Both statics are cleared before the picker opens, so OnAppearing only fills in a
                // lot or validity picked in this round.
                App.Lote = "";
                App.Validade = "";
                if (string.IsNullOrEmpty(_txtEan.Text))
                {
                    FenreNix.Util.ExibeMensagem("EAN", "Informe o código de barras do produto");
                }
                else
                {
                    // An IdProduto of 0 is how the service reports that no product matches the
                    // barcode for this client.
                    var detalheProduto = await ProdutoWs.DetalhePorCodigoBarrasAsync(_txtEan.Text, idClientePreEntrada, 0);
                    if (detalheProduto.IdProduto == 0)
                    {
                        FenreNix.Util.ExibeMensagem("EAN", "Não foi localizado nenhum produto com este código de barras");
                        return;
                    }

                    // Only the lot/validity pairs of this product inside this pre-receipt are
                    // offered. An empty list stops before the picker page opens.
                    var lista = await PreEntradaWs.ListaPreEntradaProdutoLoteValidadeArmazenamento(codPreEntrada, detalheProduto.IdProduto);

                    if (lista.Count == 0)
                    {
                        FenreNix.Util.ExibeMensagem("EAN", "Não foi localizado nenhum produto com este código de barras nesta pré-entrada");
                        return;
                    }

                    await Navigation.PushModalAsync(new ListaPreEntradaProdutoLoteValidadeArmazenamentoGalrivanPage(lista));
                }
            };
            ToolbarItems.Add(menuLoteValidade);

            _txtCodigoEndereco = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Cód. Barras End.",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center,
                Keyboard = Keyboard.Create(KeyboardFlags.Suggestions)
            };

            Button btnCamera = new Button { ImageSource = "camera.png", WidthRequest = 80, HorizontalOptions = LayoutOptions.End };
            btnCamera.Clicked += async (c, e) =>
            {
                try
                {
                    StackLayout layoutBotoesCameraPage = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };
                    Button btn_ligarLanternaBotao = new Button { Text = "Ligar Lanterna" };
                    // The scanner only decodes EAN-13, Code 128, QR and Code 39 barcodes.
                    MobileBarcodeScanningOptions opts = new MobileBarcodeScanningOptions()
                    {
                        PossibleFormats = new List<ZXing.BarcodeFormat>()
                    {
                        ZXing.BarcodeFormat.EAN_13,
                        ZXing.BarcodeFormat.CODE_128,
                        ZXing.BarcodeFormat.QR_CODE,
                        ZXing.BarcodeFormat.CODE_39,
                    }
                    };

                    layoutBotoesCameraPage.Children.Add(btn_ligarLanternaBotao);

                    ZXingScannerPage scanPage = new ZXingScannerPage(opts, layoutBotoesCameraPage);

                    btn_ligarLanternaBotao.Clicked += (r, s) =>
                    {
                        scanPage.ToggleTorch();
                    };

                    // After the first result, scanning stops so no second result is handled. The
                    // UI work is posted to the main thread: pop the scanner, put the decoded text
                    // in the address field, then move focus to the EAN field.
                    scanPage.OnScanResult += (result) =>
                    {
                        scanPage.IsScanning = false;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PopAsync();

                            _txtCodigoEndereco.Text = result.Text;

                            _txtEan.Focus();
                        });
                    };

                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception e2)
                {
                    await DisplayAlert("Erro", e2.Message, "Ok");
                }
            };

            StackLayout slEndereco = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,                
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };
            slEndereco.Children.Add(_txtCodigoEndereco);
            slEndereco.Children.Add(btnCamera);

            _contagemProdutoView = new ContagemProdutoView(
                _idClientePreEntrada,
                false,
                true,
                false);

            // These assignments have to come before the event subscriptions below, because those
            // subscriptions dereference the fields. Handlers defined above read the fields only
            // when clicked, after this point.
            _txtEan = _contagemProdutoView.TxtEan;
            _txtQuantidade = _contagemProdutoView.TxtQuantidade;
            _txtLote = _contagemProdutoView.TxtLote;
            _txtValidade = _contagemProdutoView.TxtValidade;

            // The 600 ms delay comes before the focus moves from the address field to the EAN
            // field.
            _txtCodigoEndereco.Completed += async (sender, e) => {
                await Task.Delay(600);
                _txtEan.Focus();
            };

            // Leaving the EAN field runs ValidaProduto, which moves to quantity only if the
            // embedded view has identified a product.
            _txtEan.Unfocused += (sender, e) =>
            {                
                    ValidaProduto();              
            };

            _txtLote.Completed += async (sender, e) => {
                await Task.Delay(600);
                _txtQuantidade.Focus();
            };

            Button btnAdicionar = new Button { Text = "OK", HorizontalOptions = LayoutOptions.FillAndExpand };
            btnAdicionar.Clicked += async (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtCodigoEndereco.Text))
                {
                    FenreNix.Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço");
                    _txtCodigoEndereco.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(_txtEan.Text))
                {
                    FenreNix.Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    _txtEan.Focus();
                    return;
                }

                // Surrounding whitespace and embedded newlines are removed. For example, "
                // 7891\n23 " becomes "789123". The second blank check catches text that was only
                // whitespace or newlines.
                string ean = _txtEan.Text.Trim().Replace("\n", "");

                if (string.IsNullOrWhiteSpace(ean))
                {
                    FenreNix.Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    _txtEan.Focus();
                    return;
                }

                try
                {
                    var detalheProduto = await ProdutoWs.DetalhePorCodigoBarrasAsync(ean, idClientePreEntrada,0);

                    // The product is looked up again here, not taken from the embedded view, so
                    // the lot and validity flags used below match the EAN being saved.
                    if (detalheProduto.IdProduto > 0)
                    {
                        // A lot is required only for lot-controlled products. For other products
                        // any typed lot is ignored later, because lote stays "".
                        if (string.IsNullOrEmpty(_txtLote.Text) && detalheProduto.ProdutoControladoPorLote)
                        {
                            FenreNix.Util.ExibeMensagem("Consistência", "É obrigatório informar o lote para este produto");
                            _txtLote.Focus();
                            return;
                        }

                        // Validity is required only for products controlled by validity, and
                        // Util.CheckDate must accept the masked text.
                        if (detalheProduto.ProdutoControladoPorValidade && !Util.CheckDate(_txtValidade.Text))
                        {
                            FenreNix.Util.ExibeMensagem("Consistência", "É obrigatório informar a validade para este produto");
                            _txtLote.Focus();
                            return;
                        }

                        if (string.IsNullOrWhiteSpace(_txtQuantidade.Text))
                        {
                            FenreNix.Util.ExibeMensagem("Consistência", "Informe a quantidade do produto");
                            _txtQuantidade.Focus();
                            return;
                        }

                        // FenreNix.Util.IsNumericPositivo decides what counts as a valid quantity.
                        // The field is cleared on rejection.
                        if (!FenreNix.Util.IsNumericPositivo(_txtQuantidade.Text))
                        {
                            FenreNix.Util.ExibeMensagem("Consistência", "Informe um número positivo no campo quantidade");
                            _txtQuantidade.Text = "";
                            _txtQuantidade.Focus();
                            return;
                        }

                        var bl = false;
                        try
                        {
                            // The product must appear in _lista. That is the full list from
                            // Listar, not only the rows the list view shows.
                            for (var i = 0; i < _lista.Count; i++)
                            {
                                if (_lista[i].IdProduto == detalheProduto.IdProduto)
                                {
                                    bl = true;
                                    break;
                                }
                            }

                            if (!bl)
                            {
                                FenreNix.Util.ExibeMensagem("Consistência", $"Não foi localizado nenhum produto com o EAN {ean} nessa Pré-Entrada");
                                return;
                            }

                            // Year 1 stands for "no validity". Later tests use Year > 1 to tell a
                            // real date from this default.
                            var dataValidade = DateTime.Parse("0001-01-01");

                            if (detalheProduto.ProdutoControladoPorValidade)
                            {
                                // The masked day/month text is turned by
                                // Util.ConverteDataFormatoAmericano into a string DateTime.Parse
                                // can read. A text it cannot read throws into the catch below.
                                dataValidade = DateTime.Parse(Util.ConverteDataFormatoAmericano(_txtValidade.Text));
                            }

                            var lote = "";
                            if (detalheProduto.ProdutoControladoPorLote)
                            {
                                lote = _txtLote.Text.Trim();
                            }

                            var encontrouLoteValidade = false;
                            // No lot/validity check runs when neither is in use. Otherwise one of
                            // three matches is needed. With both, date and lot must both match.
                            // With only a date, just the date must match. With only a lot, just
                            // the lot must match.
                            if (dataValidade.Year > 1 || lote != "")
                            {
                                for (var i = 0; i < _lista.Count; i++)
                                {
                                    if (dataValidade.Year > 1 && lote != "")
                                    {
                                        // Lots are compared in upper case with '-' and '/'
                                        // removed. For example, "ab-12/3" and "AB123" both become
                                        // "AB123" and match. Dates are compared by day only.
                                        if (_lista[i].Validade.Date == dataValidade.Date
                                            && _lista[i].Lote.ToUpper().Replace("-","").Replace("/","") == lote.ToUpper().Replace("-","").Replace("/",""))
                                        {
                                            encontrouLoteValidade = true;
                                            break;
                                        }
                                    }
                                    else if (dataValidade.Year > 1)
                                    {
                                        if (_lista[i].Validade.Date == dataValidade.Date)
                                        {
                                            encontrouLoteValidade = true;
                                            break;
                                        }
                                    }
                                    else if (lote != "" && _lista[i].Lote.ToUpper().Replace("-", "").Replace("/", "") == lote.ToUpper().Replace("-", "").Replace("/", ""))
                                    {
                                        encontrouLoteValidade = true;
                                        break;
                                    }
                                }

                                if (!encontrouLoteValidade)
                                {
                                    FenreNix.Util.ExibeMensagem("Consistência", "Não foi localizado nenhum produto com o EAN, lote e validade nessa Pré-Entrada");
                                    return;
                                }
                            }

                            Classes.Enderecamento endereco = new Classes.Enderecamento();

                            // The address lookup runs on a separate task that this thread waits
                            // for. int.Parse throws for a non-numeric address code. Any failure
                            // inside the task comes out of Wait as an AggregateException, which
                            // the catch below reports.
                            var t1 = new Task(() =>
                            {
                                endereco = EnderecamentoWs.Detalhe(int.Parse(_txtCodigoEndereco.Text)).Result;
                            });
                            t1.Start();
                            t1.Wait();

                            // A Codigo of 0 or less means the address was not found. Ownership and
                            // block checks run only on a found address.
                            if (endereco.Codigo > 0)
                            {
                                // A CodCliente of 0 means the address belongs to no client, so the
                                // ownership check is skipped. Restricted clients reject that case
                                // further down.
                                if (endereco.CodCliente > 0)
                                {
                                    if (endereco.CodCliente != _idClientePreEntrada)
                                    {
                                        // An address owned by another client with an empty sharing
                                        // list is refused at once. Otherwise the pre-receipt's
                                        // client code is searched in the sharing list.
                                        if (endereco.ListaCodClienteCompartilhamento.Count == 0)
                                        {
                                            FenreNix.Util.ExibeMensagem("Restrição", "Este endereço pertence a outro cliente");
                                            return;
                                        }

                                        var liberouCliente = false;
                                        for (var ics = 0; ics < endereco.ListaCodClienteCompartilhamento.Count; ics++)
                                        {
                                            if (_idClientePreEntrada == endereco.ListaCodClienteCompartilhamento[ics])
                                            {
                                                liberouCliente = true;
                                                break;
                                            }
                                        }

                                        if (!liberouCliente)
                                        {
                                            FenreNix.Util.ExibeMensagem("Restrição", "Este endereço pertence a outro cliente");
                                            return;
                                        }
                                    }                          
                                }

                                // Blocked addresses are refused whatever their owner, with the
                                // block reason shown.
                                if (endereco.Bloqueado)
                                {
                                    FenreNix.Util.ExibeMensagem("Bloqueado", "Endereço Bloqueado. Motivo: " + endereco.MotivoBloqueio);
                                    return;
                                }
                            }
                            else
                            {
                                FenreNix.Util.ExibeMensagem("Consistência", "Endereço não localizado");
                                return;
                            }

                            // An open inventory for this client, product and address stops the
                            // operation before any quantity is checked.
                            if (await new InventarioWs().VerificaInventarioAbertoCliente(this._idClientePreEntrada, detalheProduto.IdProduto,int.Parse(endereco.Codigo.ToString())))
                            {
                                FenreNix.Util.ExibeMensagem("Inventário Aberto",
                                    "Não é possível realizar o processo de armazenamento para este cliente/produto/endereço, pois ele possui um inventário aberto");
                                return;
                            }

                            // For clients whose addressing is restricted, addresses without an
                            // owner are refused. Addresses owned by another client were already
                            // filtered above.
                            if (await ClienteWs.VerificaClienteEnderecamentoRestrito(_idClientePreEntrada))
                            {
                                if (endereco.CodCliente == 0)
                                {
                                    FenreNix.Util.ExibeMensagem("Restrição", "Este endereço não está no range de endereços do cliente");
                                    return;
                                }
                            }

                            // The category settings come from the operating client in
                            // FenreNix.App.ClienteOperacao, not from _idClientePreEntrada.
                            var detCliente = await ClienteWs.Detalhe(FenreNix.App.ClienteOperacao.IdCliente);

                            if (detCliente.UtilizacaoCategorizacaoEnderecoClienteAtivado)
                            {
                                var msgCategoria = await EnderecamentoWs.ValidarCompatibilidadeCategoriaArmazenamento(detalheProduto.CodCategoriaArmazenamento, endereco.CodCategoriaArmazenamento);

                                // A non-empty message from the service means the product and
                                // address categories do not match. The client setting decides
                                // between a hard stop and a yes/no prompt.
                                if (!string.IsNullOrEmpty(msgCategoria))
                                {
                                    if (detCliente.BloquearArmazenamentoDivergenciaCategoriaProdutoPosicao)
                                    {
                                        FenreNix.Util.ExibeMensagem("Categorização", msgCategoria);
                                        return;
                                    }

                                    var continuar = await this.DisplayAlert("Categorização", msgCategoria + Environment.NewLine + "Deseja continuar?", "Sim", "Não");

                                    if (!continuar)
                                        return;
                                }
                            }

                            // double.Parse uses the current culture to read the quantity text.
                            var quantidadeTotal = double.Parse(_txtQuantidade.Text.Trim());

                            // Except when the logged-in database name equals this one literal,
                            // quantities are in the main unit and are converted. For example, 3
                            // typed with QuantidadeUnidadePrincipal 12 gives 36. A factor of 1 or
                            // less leaves the value unchanged.
                            if (App.Logado.NomeBancoDados.ToUpper() != "BD_DDSWMS_TWELVE")
                            {
                                if (detalheProduto.QuantidadeUnidadePrincipal > 1)
                                {
                                    quantidadeTotal *= detalheProduto.QuantidadeUnidadePrincipal;
                                }
                            }

                            // The available quantity is asked for using the same product, lot,
                            // validity default and pallet that will be saved. So a product without
                            // lot/validity control is queried with "" and the Year-1 date.
                            var quantidadeDisponivelArmazenamentoProduto = await PreEntradaWs.RetornaQuantidadeDisponivelArmazenamento(codPreEntrada, detalheProduto.IdProduto, lote, dataValidade, _identificacaoPallet);

                            // Continuing the example, 36 against an available 30 is refused and
                            // the quantity field is cleared.
                            if (quantidadeTotal > double.Parse(quantidadeDisponivelArmazenamentoProduto.ToString()))
                            {
                                FenreNix.Util.ExibeMensagem("Consistência", "A quantidade informada ultrapassa a quantidade disponível para armazenamento deste produto");
                                _txtQuantidade.Text = "";
                                _txtQuantidade.Focus();
                                return;
                            }

                            // The address code is parsed again from the text field and must still
                            // hold the value looked up above. The quantity sent is the converted
                            // total, not the typed figure.
                            string retorno = await PreEntradaWs.GravaArmazenamentoProdutoEntradaAsync(
                                codPreEntrada,
                                detalheProduto.IdProduto,
                                int.Parse(_txtCodigoEndereco.Text.Trim()),
                                lote,
                                ean,
                                dataValidade,
                                double.Parse(quantidadeTotal.ToString()),
                                identificacaoPallet);

                            // An empty reply or this exact success text counts as success. Any
                            // other text is shown as a divergence and the fields are kept for
                            // correction.
                            if (string.IsNullOrEmpty(retorno) || retorno == "Armazenagem realizada com sucesso")
                            {
                                FenreNix.Util.ExibeMensagem("Sucesso", "Armazenagem realizada com sucesso");
                                _txtCodigoEndereco.Text = "";
                                _txtEan.Text = "";
                                _txtQuantidade.Text = "";
                                _txtLote.Text = "";
                                _txtValidade.Text = "";

                                // Listar reloads _lista, so later OK checks and the visible rows
                                // reflect the stored quantity.
                                Listar();

                                _txtCodigoEndereco.Focus();
                            }
                            else
                            {
                                FenreNix.Util.ExibeMensagem("Divergência", retorno);
                            }
                        }
                        catch (Exception exc)
                        {
                            // Messages that contain this analysis marker get their own title. All
                            // other exceptions are shown as plain errors.
                            if (exc.Message.Contains("Analise: Inconsistência de EAN"))
                            {
                                FenreNix.Util.ExibeMensagem("Análise", exc.Message);
                            }
                            else
                            {
                                FenreNix.Util.ExibeMensagem("Erro", exc.Message);
                            }
                        }
                    }
                    else
                    {
                        FenreNix.Util.ExibeMensagem("Consistência", "Não foi localizado produto com este código de barras");
                    }
                }
                catch (Exception exc)
                {
                    if (exc.Message.Contains("Analise: Inconsistência de EAN"))
                    {
                        FenreNix.Util.ExibeMensagem("Análise", exc.Message);
                    }
                    else
                    {
                        FenreNix.Util.ExibeMensagem("Erro", exc.Message);
                    }
                }
            };

            Button btnFinalizar = new Button { Text = "Finalizar", HorizontalOptions = LayoutOptions.FillAndExpand };
            btnFinalizar.Clicked += async (sender, e) =>
            {
                try
                {
                    // Finalizing is allowed only in this order: blind count finished, no pending
                    // storage, current user is the main storer, then explicit confirmation.
                    if (await PreEntradaWs.VerificaConferenciaCegaFinalizada(codPreEntrada) == false)
                    {
                        FenreNix.Util.ExibeMensagem("Restrição", "Não é possível finalizar o Armazenamento antes da finalização da Conferência Cega");
                    }
                    else
                    {
                        if (await PreEntradaWs.VerificaPendenciaArmazenamento(codPreEntrada))
                        {
                            FenreNix.Util.ExibeMensagem("Restrição", "Ainda há produtos sem armazenar para esta Pré-Entrada.");
                        }
                        else
                        {
                            if (await PreEntradaWs.VerificaUsuarioPrincipalArmazenamento(this._codPreEntrada) != FenreNix.App.Logado.CodUsuario)
                            {
                                FenreNix.Util.ExibeMensagem("Consistência", "Somente o Armazenador principal poderá realizar a finalização do Armazenamento");
                            }
                            else
                            {
                                var bl = await DisplayAlert("Finalizar", "Tem certeza que deseja finalizar o Armazenamento?", "Sim", "Não");

                                if (bl)
                                {
                                    // An empty string from the service means success. Any other
                                    // text is shown and the page stays open.
                                    string mensagem = await PreEntradaWs.FinalizarArmazenamentoPreEntradaAsync(codPreEntrada);
                                    if (mensagem != "")
                                    {
                                        await FenreNix.Util.ExibeMensagemAsync("Retorno", mensagem);
                                    }
                                    else
                                    {
                                        await FenreNix.Util.ExibeMensagemAsync("Sucesso", "Armazenamento finalizado com sucesso");

                                        // Contains on the space-joined literal is a substring
                                        // test, so any presentation database name found inside
                                        // that text triggers the real-entry prompt.
                                        if ("BD_DDSWMS_TAGSP2 BD_DDSWMS_TAGPE BD_DDSWMS_TLSPI BD_DDSWMS_TLSREDEDOR".Contains(App.Logado.NomeBancoDadosApres.ToUpper()))
                                        {
                                            bool decisao = await Util.ObterDecisaoUsuario("Entrada Real", "Deseja gerar a Entrada Real?", "Sim", "Não");

                                            if (decisao)
                                            {
                                                await EntradaMaterialWs.GerarEntradaReal(codPreEntrada);
                                                await FenreNix.Util.ExibeMensagemAsync("Geração de Entrada Real", "Procedimento concluído com sucesso!");
                                            }
                                        }

                                        // After a successful finalize, with or without the
                                        // real-entry step, the app returns to the main menu.
                                        await FenreNix.Util.RetornarParaMenuPrincipal();
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    FenreNix.Util.ExibeMensagem("Erro", "Erro durante execução: " + exc.Message);
                }
            };

            Label lblEnderecosSugeridos = new Label { Text = "Endereços Sugeridos", FontSize = 12, HorizontalOptions = LayoutOptions.Center, FontAttributes = FontAttributes.Bold };

            // Each row shows the product, its lot/validity text and the suggested addresses.
            // EnderecosToSpansConverter turns the address text into formatted spans.
            _listView = new ListView
            {
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label lblProduto = new Label();
                    lblProduto.SetBinding(Label.TextProperty, "ProdutoApres");
                    lblProduto.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    Label lblLoteValidade = new Label();
                    lblLoteValidade.SetBinding(Label.TextProperty, "LoteValidadeApres");
                    lblLoteValidade.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    Label lblEndereco = new Label();
                    lblEndereco.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    lblEndereco.SetBinding(Label.FormattedTextProperty, "EnderecamentoSemCodigoApres", converter: new EnderecosToSpansConverter());

                    Frame frame = new Frame
                    {
                        BorderColor = Color.Black,
                        Padding = new Thickness(5),
                        BackgroundColor = Color.Transparent,
                        Margin = new Thickness(0, 5)
                    };

                    StackLayout sl = new StackLayout();
                    sl.Padding = new Thickness(0, 5);
                    sl.Orientation = StackOrientation.Vertical;
                    sl.Children.Add(lblProduto);
                    sl.Children.Add(lblLoteValidade);
                    sl.Children.Add(lblEndereco);
                    frame.Content = sl;

                    return new ViewCell
                    {
                        View = frame
                    };
                })
            };

            // Listar sets ItemsSource, so it has to run after _listView is created.
            Listar();

            _listView.ItemTapped += async (sender, e) =>
            {
                var preEntradaProduto = ((PreEntradaProdutoGalrivan)e.Item);

                var preEntradas = await PreEntradaWs.ListaPreEntradaArmazenamentoPendenteAsync();

                var preEntrada = await PreEntradaWs.DetalheAsync(_codPreEntrada);

                // A product without an EAN can't get a label. The operator may ask the service to
                // generate a barcode, which refreshes the list and then needs a second tap to
                // reach the label page.
                if (preEntradaProduto.Ean == null || preEntradaProduto.Ean == "")
                {
                    var bl = await DisplayAlert("Código de Barras", "Este produto não possue código de barras cadastrado. Deseja que o sistema gere um código aleatório?", "Sim", "Não");

                    if (bl)
                    {
                        bool blResult = await ImpressoraEtiquetaWs.GeraCodigoBarrasProduto(preEntradaProduto.IdProduto);
                        if (blResult)
                        {
                            FenreNix.Util.ExibeMensagem("Sucesso",
                                "Código de Barras gerado com sucesso. Clique novamente sobre o produto para Imprimir a Etiqueta");
                            Listar();
                        }
                        else
                            FenreNix.Util.ExibeMensagem("Erro",
                                "Não foi possível gerar um código de barras aleatório para o produto. Informe ao administrador");
                    }

                    return;
                }

                if (string.IsNullOrEmpty(preEntradaProduto.TipoEtiquetaPadrao))
                {
                    var cliente = await ClienteWs.Detalhe(_idClientePreEntrada);
                    var tipoModeloPadrao = cliente.TipoEtiquetaPadrao;
                }

                // Labels are listed for the tapped product together with the pre-receipt detail
                // loaded above.
                await Util.AdicionarPaginaNavegacao(new ListarEtiquetaPorProduto(preEntrada, preEntradaProduto), true);
            };

            var scrLista = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            var slBtnsEndereco = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
            slBtnsEndereco.Children.Add(btnAdicionar);
            slBtnsEndereco.Children.Add(btnFinalizar);

            StackLayout slPrincipal = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            slPrincipal.Children.Add(slEndereco);
            slPrincipal.Children.Add(_contagemProdutoView);
            slPrincipal.Children.Add(slBtnsEndereco);
            slPrincipal.Children.Add(lblEnderecosSugeridos);
            slPrincipal.Children.Add(scrLista);

            Content = slPrincipal;
        }

        /// <summary>
        /// Run on every EAN unfocus. It only moves focus to quantity when ContagemProdutoView
        /// reports an identified product, and any exception is shown as an error instead of being
        /// thrown from the async void.
        /// </summary>
        async void ValidaProduto()
        {
	        try
	        {
                if (_contagemProdutoView.IdentificouProduto)
                {
                    var detalheProduto = _contagemProdutoView.Produto;
                    _txtQuantidade.Focus();
                }
	        }
	        catch (Exception e)
	        {
                FenreNix.Util.ExibeMensagem("Erro", $"Erro ao configurar página (ValidaProduto): {e.Message}");
	        }
        }

        /// <summary>
        /// Returning true consumes the hardware back button, so the page can only be left through
        /// its toolbar and buttons.
        /// </summary>
        protected override bool OnBackButtonPressed() => true;

        /// <summary>
        /// Modal pages report back through static App fields. Each field is applied here and then
        /// reset, so a later appearance does not apply it again.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            await Task.Delay(600);

            // A calculator result fills the quantity field. Without one, focus returns to the
            // address field for the next scan.
            if (App.ResultadoCalculadora > 0)
            {
                _txtQuantidade.Text = App.ResultadoCalculadora.ToString();

                App.ResultadoCalculadora = 0;
            }
            else
            {
                _txtCodigoEndereco.Focus();
            }

            if (!string.IsNullOrEmpty(App.Lote))
            {
                _txtLote.Text = App.Lote;

                App.Lote = "";
            }

            if (!string.IsNullOrEmpty(App.Validade))
            {
                // App.Validade is parsed with the current culture and shown as dd/MM/yyyy for the
                // masked validity field.
                _txtValidade.Text = DateTime.Parse(App.Validade).ToString("dd/MM/yyyy");

                App.Validade = "";
            }
        }

        /// <summary>
        /// Loads this pre-receipt's products for the pallet, waiting on the calling thread for the
        /// service result. Errors are shown and leave the previous list in place.
        /// </summary>
        void Listar()
        {
            List<PreEntradaProdutoGalrivan> listaProduto;

            try
            {
                listaProduto = new List<PreEntradaProdutoGalrivan>();

                //Converti o Async para Sync devido a necessidade da lista de produtos carregarem antes de qualquer questionamento do scanner
                var t1 = new Task(() =>
                {
                    // Result is read inside the task so the service call finishes before t1
                    // completes, and so before _lista is rebuilt after Wait.
                    listaProduto = PreEntradaWs.ListaPreEntradaProdutoArmazenamentoAsync(
                        _codPreEntrada,
                        _identificacaoPallet
                        ).Result;
                });

                t1.Start();
                t1.Wait();

                // A new collection replaces _lista. Handlers that read the field always see the
                // latest load.
                _lista = new ObservableCollection<PreEntradaProdutoGalrivan>(listaProduto);

                // Only rows whose UsuarioConferencia is exactly "" are shown. Rows with null or
                // any other value stay in _lista but do not appear on screen.
                var lista = from m in _lista
                            where m.UsuarioConferencia == ""
                            select m;

                _listView.ItemsSource = lista;
            }
            catch (Exception e)
            {
                FenreNix.Util.ExibeMensagem("Erro", "Erro ao listar Produtos para armazenamento: " + e.Message);
            }
        }
    }
}
