/*
 * Runs the product count for one inventory position. The user scans an EAN, and may give a lot and
 * an expiry. The Adicionar button looks the product up by barcode and applies the lot and expiry
 * rules. On a recount or a per-product inventory it also checks the product against the list
 * loaded from the server, and may offer a forced add through AdicionarProduto. Otherwise it sends
 * the quantity to SalvarContagem. On a recount, tapping a list item saves a count using that
 * item's lot and expiry. Finalizar closes the position. The entry fields come from the embedded
 * ContagemProdutoView, _lista is refreshed by ListarProduto, and the static
 * App.ResultadoCalculadora carries the calculator result back into the quantity field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace AppWms.Paginas.Inventario
{
    /// <summary>
    /// Holds the context of one position count that the constructor receives: the inventory, the
    /// position id, the client id and the count number. The count number decides whether a product
    /// list is shown and how saves are checked.
    /// </summary>
    public class InventarioContagemPage : ContentPage
    {
        /// <summary>
        /// The four entry fields are the controls of the ContagemProdutoView built in the
        /// constructor, so reading, clearing or hiding them acts on that view.
        /// </summary>
        private Entry _txtEan;
        private Entry _txtLote;
        private Xamarin.Forms.MaskedEntry.MaskedEntry _txtValidade;
        private Entry _txtQuantidade;
        /// <summary>
        /// Inventory header. Its IdInventario goes to every save and finish call, and its
        /// PorProduto flag selects the per-product list mode when the count number is 1.
        /// </summary>
        private Models.InventarioGalrivan _inventarioGalrivan;
        private uint _idPosicaoGalrivan;
        private uint _idCliente;
        /// <summary>
        /// Count round. A value of 1 is the first count. Values above 1 turn on the recount list,
        /// the lot and expiry matching and item taps. AdicionarProduto also treats 2 and 3
        /// differently.
        /// </summary>
        private ushort _contagem;
        /// <summary>
        /// Products loaded by ListarProduto. Each reload replaces this field with a new collection,
        /// and the Adicionar handler checks scanned products against it.
        /// </summary>
        private ObservableCollection<AppWms.Classes.Produto> _lista = new ObservableCollection<Classes.Produto>();
        private ListView _listView;
        private FenreNix.Implementacoes.ViewsPersonalizadas.ContagemProdutoView _contagemProdutoView;
        /// <summary>
        /// Position being counted. AdicionarProduto takes its IdEnderecamento and Endereco for the
        /// pre-output check, the balance lookup and the new item.
        /// </summary>
        private Models.InventarioPosicaoGalrivan _inventarioPosicaoGalrivan;

        /// <summary>
        /// Stores the context, then builds the toolbar, wires the entry events, creates both
        /// buttons and the list, and assembles the layout. The list is loaded only for a recount or
        /// a per-product inventory.
        /// </summary>
        public InventarioContagemPage(Models.InventarioGalrivan inventarioGalrivan, uint idPosicaoGalrivan, uint idCliente, ushort contagem, Models.InventarioPosicaoGalrivan inventarioPosicao)
        {
            Title = "Contagem de Produtos";
            _inventarioGalrivan = inventarioGalrivan;
            _idPosicaoGalrivan = idPosicaoGalrivan;
            _idCliente = idCliente;
            _contagem = contagem;
            _inventarioPosicaoGalrivan = inventarioPosicao;

            // Replaces the whole MainPage with a fresh navigation root, dropping this page's
            // stack. Together with the disabled back button, the toolbar is how the user leaves.
            ToolbarItems.Add(new ToolbarItem { Text = "Menu", Order = ToolbarItemOrder.Primary, Command = new Command(async () =>
            {
                Application.Current.MainPage = new NavigationPage(new FenreNix.MainPage());
            })
            });

            // Opens the counted-products page with the same inventory, position, client, count and
            // position arguments, again by replacing MainPage.
            ToolbarItems.Add(new ToolbarItem { Text = "Contados", Order = ToolbarItemOrder.Primary, Command = new Command(async () =>
            {
                Application.Current.MainPage = new NavigationPage(new FenreNix.Paginas.Inventario.InventarioProdutoContadoPosicaoPage(inventarioGalrivan, idPosicaoGalrivan, idCliente, contagem, inventarioPosicao));
            })
            });

            var calc = new ToolbarItem { Text = "Calculadora", Order = ToolbarItemOrder.Secondary };
            calc.Command = new Command(() =>
            {
                // Resets the shared calculator result before opening the calculator, so only a
                // value produced during this visit is copied into the quantity field.
                FenreNix.App.ResultadoCalculadora = 0;
                // The result is copied here only if the modal push task has already completed.
                // Otherwise OnAppearing copies it when this page shows again after the calculator
                // closes.
                if (Navigation.PushModalAsync(new AppWms.Paginas.Outros.CalculadoraPage()).IsCompleted)
                {
                    _txtQuantidade.Text = FenreNix.App.ResultadoCalculadora.ToString();
                }
            });

            ToolbarItems.Add(calc);

            // The page uses this view's entry controls instead of creating its own. The client id
            // is cast to int for the view's constructor, and the three flags are passed as shown.
            _contagemProdutoView = new FenreNix.Implementacoes.ViewsPersonalizadas.ContagemProdutoView((int)_idCliente, true, true, false);
            _txtEan = _contagemProdutoView.TxtEan;
            _txtQuantidade = _contagemProdutoView.TxtQuantidade;
            _txtLote = _contagemProdutoView.TxtLote;
            _txtValidade = _contagemProdutoView.TxtValidade;
            // Both leaving and completing the EAN field call ValidaProduto, which moves focus to
            // the quantity once the view reports the product as identified.
            _txtEan.Unfocused += (sender, e) => { ValidaProduto(); };
            _txtEan.Completed += (sender, e) => { ValidaProduto(); };
            _txtQuantidade.Completed += (sender, e) => { _txtQuantidade.Focus(); };
            _txtLote.Completed += async (sender, e) =>
            {
                // Waits 600 ms before moving focus from the lot to the expiry field.
                await Task.Delay(600);
                _txtValidade.Focus();
            };


            //Botão Adicionar
            var _btnAdicionar = new Button
            {
                Text = "Adicionar",
                WidthRequest = 100,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Adds a count for the scanned product. It requires an EAN and a quantity, looks the
            // product up, enforces lot and expiry, compares against _lista on recounts and
            // per-product inventories, then saves the quantity converted to units.
            _btnAdicionar.Clicked += async (sender, e) =>
            {
                //adiciona produto na contagem
                if (string.IsNullOrWhiteSpace(_txtEan.Text))
                {
                    FenreNix.Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    _txtEan.Focus();
                    return;
                }
                // Newlines inside the text are removed along with the outer whitespace. Text that
                // is empty after this is rejected by the next check, even if the first check
                // passed.
                string ean = _txtEan.Text.Trim().Replace("\n", "");
                if (string.IsNullOrWhiteSpace(ean))
                {
                    FenreNix.Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    _txtEan.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(_txtQuantidade.Text))
                {
                    FenreNix.Util.ExibeMensagem("Consistência", "Informe a quantidade do produto");
                    _txtQuantidade.Focus();
                    return;
                }

                try
                {
                    // Looks the product up by barcode for this client, with 0 passed as the third
                    // argument. An IdProduto above 0 means a product was found; otherwise the else
                    // branch reports that nothing matched.
                    Classes.Galrivan.PreEntradaProdutoGalrivan detalheProduto = await FenreNix.Ws.ProdutoWs.DetalhePorCodigoBarrasAsync(ean, int.Parse(_idCliente.ToString()), 0);
                    if (detalheProduto.IdProduto > 0)
                    {
                        // A lot is required only for lot-controlled products. A lot typed for any
                        // other product is still trimmed and sent with the count.
                        if (detalheProduto.ProdutoControladoPorLote)
                        {
                            if (string.IsNullOrWhiteSpace(_txtLote.Text))
                            {
                                FenreNix.Util.ExibeMensagem("Consistência", "Este produto é controlado por LOTE, portanto é necessário informá-lo");
                                _txtLote.Focus();
                                return;
                            }
                        }

                        // Lot and expiry default to empty text, and are sent that way when they do
                        // not apply.
                        string validade = "";
                        string lote = "";
                        if (!string.IsNullOrWhiteSpace(_txtLote.Text))
                        {
                            lote = _txtLote.Text.Trim().Replace("\n", "");
                        }
                        if (detalheProduto.ProdutoControladoPorValidade)
                        {
                            if (string.IsNullOrEmpty(_txtValidade.Text))
                            {
                                FenreNix.Util.ExibeMensagem("Consistência", "Este produto é controlado por VALIDADE, portanto é necessário informá-la");
                                _txtValidade.Focus();
                                return;
                            }
                            else
                            {
                                // CheckDate guards the DateTime.Parse below. The date is parsed
                                // with the current culture and rewritten as year-month-day text
                                // for the server.
                                if (!FenreNix.Util.CheckDate(_txtValidade.Text))
                                {
                                    FenreNix.Util.ExibeMensagem("Consistência", "Este produto é controlado por VALIDADE, portanto é necessário informá-la");
                                    _txtValidade.Focus();
                                    return;
                                }
                            }

                            validade = DateTime.Parse(_txtValidade.Text).ToString("yyyy-MM-dd");
                        }

                        //Analisar se existe algum produto cadastrado na lista
                        if (_contagem > 1 || _inventarioGalrivan.PorProduto)
                        {
                            if (_lista.Count > 0)
                            {
                                bool existeProduto = false;
                                for (int i = 0; i < _lista.Count; i++)
                                {
                                    if (detalheProduto.IdProduto == _lista[i].Codigo)
                                    {
                                        existeProduto = true;
                                    }
                                }

                                if (!existeProduto && _contagem > 1)
                                {
                                    await AdicionarProduto(idCliente, detalheProduto, contagem, lote, "");
                                    return;
                                }
                                else if (!existeProduto)
                                {
                                    FenreNix.Util.ExibeMensagem("Consistência", "Informe apenas produtos da lista");
                                    return;
                                }
                            }
                        }

                        // Second pass, for recounts only. A list entry matches when the id is the
                        // same and, for controlled attributes, the lot text and the expiry date
                        // are equal too. Example: the list has product 10 with lot "A" and product
                        // 10 is scanned with lot "B", so nothing matches and the "lote" branch
                        // runs.
                        if (_contagem > 1 && _lista.Count > 0)
                        {
                            bool existeProduto = false;
                            for (int i = 0; i < _lista.Count; i++)
                            {
                                if (detalheProduto.IdProduto == _lista[i].Codigo)
                                {
                                    if (detalheProduto.ProdutoControladoPorLote && lote != _lista[i].Lote) { continue; }
                                    if (detalheProduto.ProdutoControladoPorValidade)
                                    {
                                        if (DateTime.Parse(validade).Date != _lista[i].Validade.Date) { continue; }
                                    }

                                    existeProduto = true;
                                    break;
                                }
                            }

                            // With no exact match, the key passed to AdicionarProduto selects its
                            // prompt text. A true result ends the handler because the forced add
                            // has already recorded the quantity. A false result asks the user to
                            // use the lot or expiry of the listed item.
                            if (!existeProduto)
                            {
                                if (detalheProduto.ProdutoControladoPorLote && detalheProduto.ProdutoControladoPorValidade)
                                {
                                    var resultado = await AdicionarProduto(idCliente, detalheProduto, contagem, lote, "loteValidade");
                                    if (resultado)
                                    {
                                        return;
                                    }
                                    else
                                    {
                                        FenreNix.Util.ExibeMensagem("Consistência", "Informe o lote e a validade do produto especificado no produto da lista abaixo");
                                        return;
                                    }
                                }
                                else if (detalheProduto.ProdutoControladoPorLote)
                                {
                                    var resultado = await AdicionarProduto(idCliente, detalheProduto, contagem, lote, "lote");
                                    if (resultado)
                                    {
                                        return;
                                    }
                                    else
                                    {
                                        FenreNix.Util.ExibeMensagem("Consistência", "Informe o lote do produto especificado no produto da lista abaixo");
                                        return;
                                    }
                                }
                                else if (detalheProduto.ProdutoControladoPorValidade)
                                {
                                    var resultado = await AdicionarProduto(idCliente, detalheProduto, contagem, lote, "validade");
                                    if (resultado)
                                    {
                                        return;
                                    }
                                    else
                                    {
                                        FenreNix.Util.ExibeMensagem("Consistência", "Informe a validade do produto especificado no produto da lista abaixo");
                                        return;
                                    }
                                }
                                return;
                            }
                        }

                        // The typed quantity is in volumes and is multiplied by the units per
                        // volume when that is above 1. For example, 3 volumes at 12 per volume are
                        // saved as 36. Non-numeric text makes double.Parse throw, and the catch
                        // below reports it.
                        double quantidadeTotal = double.Parse(_txtQuantidade.Text.Trim());
                        if (detalheProduto.QuantidadeUnidadePrincipal > 1)
                        {
                            quantidadeTotal = quantidadeTotal * detalheProduto.QuantidadeUnidadePrincipal;
                        }

                        string salvou = "";
                        Task task;
                        // The save runs on a separate task that the handler blocks on. Reading
                        // .Result inside the task waits for the web call's string. An empty string
                        // means success; any other text is the server's message.
                        task = new Task(() =>
                        {
                            salvou = new FenreNix.Ws.InventarioWs().SalvarContagem(_inventarioGalrivan.IdInventario, idPosicaoGalrivan,
                                detalheProduto.IdProduto, lote,
                                validade, quantidadeTotal).Result;
                        });
                        task.Start();
                        task.Wait();
                        if (salvou == "")
                        {

                            // On success, clears the fields and hides the lot and expiry inputs.
                            // On a recount it reloads the list, so the newly counted item drops
                            // out. Focus returns to the EAN field after a short delay.
                            FenreNix.Util.ExibeMensagem("Sucesso", "Produto adicionado ao inventário com sucesso");
                            _txtEan.Text = "";
                            _txtLote.Text = "";
                            _txtQuantidade.Text = "";
                            _txtLote.IsVisible = false;
                            _txtValidade.IsVisible = false;
                            if (_contagem > 1)
                            {
                                ListarProduto();
                            }
                            await Task.Delay(600);
                            _txtEan.Focus();
                        }
                        else
                        {
                            FenreNix.Util.ExibeMensagem("Consistência", salvou);
                        }
                    }
                    else
                    {
                        FenreNix.Util.ExibeMensagem("Consistência", "Não foi localizado produto com este código de barras!");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions whose message contains this marker text are shown under the
                    // "Análise" title. All others are shown as "Erro".
                    if (ex.Message.Contains("Analise: Inconsistência de EAN"))
                    {
                        FenreNix.Util.ExibeMensagem("Análise", ex.Message);
                        return;
                    }

                    FenreNix.Util.ExibeMensagem("Erro", $"{ex.Message}");
                }
            };

            //Botão Finalizar
            var _btnFinalizarContagem = new Button
            {
                Text = "Finalizar",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Closes the position. It fetches what was counted here, asks for an extra
            // confirmation when nothing was counted, then asks for the final confirmation and
            // calls the finish service.
            _btnFinalizarContagem.Clicked += async (sender, e) =>
            {
                //Finaliza contagem
                try
                {
                    // Loads the products already counted at this position, using the same blocking
                    // task pattern as the saves. Only the item count is used, to detect an empty
                    // count.
                    List<Classes.Produto> lista = new List<Classes.Produto>();
                    Task task;
                    task = new Task(() =>
                    {
                        lista = new FenreNix.Ws.InventarioWs().ListaProdutoContado(idPosicaoGalrivan).Result;
                    });
                    task.Start();
                    task.Wait();
                    if (lista.Count == 0)
                    {
                        var retornoSemContagem = await DisplayAlert("Sem Contagem", "Você não adicionou NENHUMA contagem a este endereço. Deseja continuar?", "Sim", "Não");
                        if (!retornoSemContagem)
                        {
                            return;
                        }
                    }
                    // This confirmation is always asked, including after the user accepted the
                    // empty-count warning.
                    var retorno = await DisplayAlert("Finalizar", "Tem certeza que deseja finalizar a contagem da posição?", "Sim", "Não");

                    if (retorno)
                    {
                        string finalizou = "";
                        Task task2;
                        task2 = new Task(() =>
                        {
                            finalizou = new FenreNix.Ws.InventarioWs().FinalizarExecucaoEnderecamento(_inventarioGalrivan.IdInventario,
                                idPosicaoGalrivan).Result;
                        });
                        task2.Start();
                        task2.Wait();
                        // An empty return means the position was closed. The user is sent to the
                        // address list of the same inventory and client, which replaces MainPage.
                        if (finalizou == "")
                        {
                            FenreNix.Util.ExibeMensagem("Sucesso", "Operação realizada com sucesso");
                            Application.Current.MainPage = new NavigationPage(new ListaEnderecoInventarioPage(_inventarioGalrivan,
                                _idCliente));
                        }
                        else
                        {
                            FenreNix.Util.ExibeMensagem("Consistência", finalizou);
                        }
                    }
                }
                catch (Exception ex)
                {
                    FenreNix.Util.ExibeMensagem("Erro", ex.Message);
                }
            };

            //StackLayout
            var _stkBotoes = new StackLayout
            {
                Padding = 5,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { _btnAdicionar, _btnFinalizarContagem }
            };

            // The label stays hidden unless one of the list modes below applies.
            var _lblListaProduto = new Label
            {
                Text = "Produtos para Recontagem",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                IsVisible = false
            };

            // A recount takes priority over the per-product mode, so count 2 in a per-product
            // inventory shows the recount list. ListarProduto is not awaited; it sets the list's
            // source when its server call returns.
            if (contagem > 1)
            {
                _lblListaProduto.Text = "Produtos para Recontagem";
                ListarProduto();
                _lblListaProduto.IsVisible = true;
            }
            else if (inventarioGalrivan.PorProduto)
            {
                _lblListaProduto.Text = "Produtos para Contagem";
                ListarProduto();
                _lblListaProduto.IsVisible = true;
            }

            // Starts bound to the initial empty _lista. ListarProduto later assigns a new
            // ItemsSource after each reload.
            _listView = new ListView
            {
                HasUnevenRows = true,
                ItemsSource = _lista,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {

                    Label ean = new Label();
                    ean.SetBinding(Label.TextProperty, "ProdutoApres");
                    ean.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    ean.FontAttributes = FontAttributes.Bold;

                    Label _labelLoteValidade = new Label();
                    _labelLoteValidade.SetBinding(Label.TextProperty, "LoteValidadeApres");
                    _labelLoteValidade.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    _labelLoteValidade.FontAttributes = FontAttributes.Bold;
                    // The lot and expiry line is shown only on recounts, where the listed items
                    // carry those values.
                    _labelLoteValidade.IsVisible = _contagem > 1 ? true : false;

                    var cell = new ViewCell();
                    var layout = new StackLayout
                    {
                        Padding = new Thickness(0, 10),
                        Orientation = StackOrientation.Vertical,
                        Children = { ean, _labelLoteValidade }
                    };

                    cell.View = layout;

                    return cell;
                })
            };
            // On recounts, tapping an item saves a count for that item. The scanned EAN must
            // resolve to the tapped product, and the lot and expiry are taken from the item, not
            // from the entry fields. On the first count, taps do nothing.
            _listView.ItemTapped += async (sender, e) =>
            {
                //adiciona quantidade e informações no produto
                if (_contagem == 1)
                {
                    return;
                }

                var produtoSelecioando = ((AppWms.Classes.Produto)e.Item);
                if (string.IsNullOrWhiteSpace(_txtEan.Text))
                {
                    FenreNix.Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    _txtEan.Focus();
                    return;
                }
                string ean = _txtEan.Text.Trim().Replace("\n", "");
                if (string.IsNullOrWhiteSpace(ean))
                {
                    FenreNix.Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    _txtEan.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(_txtQuantidade.Text))
                {
                    FenreNix.Util.ExibeMensagem("Consistência", "Informe a quantidade do produto");
                    _txtQuantidade.Focus();
                    return;
                }

                try
                {
                    Classes.Galrivan.PreEntradaProdutoGalrivan detalheProduto = await FenreNix.Ws.ProdutoWs.DetalhePorCodigoBarrasAsync(ean, int.Parse(_idCliente.ToString()), 0);
                    if (detalheProduto.IdProduto > 0)
                    {
                        // Rejects a tap when the scanned barcode belongs to a different product
                        // than the tapped item, comparing the item's Codigo with the looked-up
                        // IdProduto.
                        if (produtoSelecioando.Codigo != detalheProduto.IdProduto)
                        {
                            FenreNix.Util.ExibeMensagem("Consistência", "O código EAN informado não pertence ao produto selecionado");
                            return;
                        }

                        double quantidadeTotal = double.Parse(_txtQuantidade.Text.Trim());
                        if (detalheProduto.QuantidadeUnidadePrincipal > 1)
                        {
                            // When the product comes in volumes, the user confirms the computed
                            // total before saving. For example, 2 volumes at 6 per volume shows a
                            // total of 12. Declining ends the handler without saving.
                            var retorno2 = await this.DisplayAlert("Quantidade", $"Quantidade Volumes informado: {quantidadeTotal}{Environment.NewLine}" +
                                   $"Quantidade Por Volume: {detalheProduto.QuantidadeUnidadePrincipal}{Environment.NewLine}" +
                                   $"Quantidade Total: {quantidadeTotal * detalheProduto.QuantidadeUnidadePrincipal}{Environment.NewLine}" +
                                   $"Deseja continuar?", "Sim", "Não");

                            if (!retorno2)
                            {
                                return;
                            }
                            quantidadeTotal = quantidadeTotal * detalheProduto.QuantidadeUnidadePrincipal;
                        }

                        if (detalheProduto.ProdutoControladoPorLote)
                        {
                            _ = produtoSelecioando.Lote;
                        }
                        // Expiry is sent only for expiry-controlled products, formatted from the
                        // item's date. The item's lot is sent whether or not the product is
                        // lot-controlled.
                        string validade = "";
                        if (detalheProduto.ProdutoControladoPorValidade)
                        {
                            validade = produtoSelecioando.Validade.ToString("yyyy-MM-dd");
                        }

                        // The confirmation text names the lot and the expiry only for the
                        // attributes the product controls.
                        var retorno = await this.DisplayAlert("Adicionar", $"Confirma a adição do produto {produtoSelecioando.CodigoProduto}" +
                                (detalheProduto.ProdutoControladoPorLote ? $"  > Lote: {produtoSelecioando.Lote}" : "") +
                                (detalheProduto.ProdutoControladoPorValidade ? $"   > Validade: {produtoSelecioando.Validade.ToString("dd/MM/yyyy")}" : ""), "Sim", "Não");

                        if (!retorno)
                        {
                            return;
                        }

                        string salvou = "";
                        Task task;
                        task = new Task(() =>
                        {
                            salvou = new FenreNix.Ws.InventarioWs().SalvarContagem(_inventarioGalrivan.IdInventario, idPosicaoGalrivan,
                                detalheProduto.IdProduto, produtoSelecioando.Lote,
                                validade, quantidadeTotal).Result;
                        });
                        task.Start();
                        task.Wait();
                        if (salvou == "")
                        {

                            FenreNix.Util.ExibeMensagem("Sucesso", "Produto adicionado ao inventário com sucesso");
                            _txtEan.Text = "";
                            _txtLote.Text = "";
                            _txtQuantidade.Text = "";
                            _txtLote.IsVisible = false;
                            _txtValidade.IsVisible = false;
                            // The list is always reloaded here, because taps are handled only on
                            // recounts.
                            ListarProduto();
                            await Task.Delay(600);
                            _txtEan.Focus();
                        }
                        else
                        {
                            FenreNix.Util.ExibeMensagem("Consistência", salvou);
                        }
                    }
                    else
                    {
                        FenreNix.Util.ExibeMensagem("Consistência", "Não foi localizado produto com este código de barras!");
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("Analise: Inconsistência de EAN"))
                    {
                        FenreNix.Util.ExibeMensagem("Análise", ex.Message);
                        return;
                    }

                    FenreNix.Util.ExibeMensagem("Erro", $"{ex.Message}");
                }
            };

            var _scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            var _stack = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { _contagemProdutoView, _stkBotoes, _lblListaProduto, _scrollView }
            };

            Content = _stack;
        }

        /// <summary>
        /// Moves focus to the quantity only when the embedded view reports the product as
        /// identified. Any exception from the view is shown with this method's name in the message.
        /// </summary>
        private void ValidaProduto()
        {
            try
            {
                if (_contagemProdutoView.IdentificouProduto)
                {
                    var detalheProduto = _contagemProdutoView.Produto;
                    _txtQuantidade.Focus();
                }
            }
            catch (Exception ex)
            {
                FenreNix.Util.ExibeMensagem("Erro", "Erro ao configurar página (ValidaProduto): " + ex.Message);
            }
        }

        /// <summary>
        /// Reloads the product list from the server. On a recount it calls ProdutoContagem for the
        /// inventory, position and client, and shows only the items not yet marked Contado. In
        /// per-product mode it calls ListaTipoProdutoInventario and shows every item. With count 1
        /// and no per-product mode it does nothing. Being async void, callers cannot await it, so
        /// its errors are caught and shown here.
        /// </summary>
        private async void ListarProduto()
        {
            try
            {
                List<AppWms.Classes.Produto> carregadoServer = new List<Classes.Produto>();
                if (_contagem > 1)
                {
                    carregadoServer = await new FenreNix.Ws.InventarioWs().ProdutoContagem(_inventarioGalrivan.IdInventario,
                        _idPosicaoGalrivan, _idCliente);

                    // _lista keeps the full server list, including counted items, for the
                    // membership checks in the Adicionar handler. The view shows only the
                    // uncounted subset.
                    _lista = new ObservableCollection<AppWms.Classes.Produto>(carregadoServer);
                    var itensSource = _lista.Where(m => !m.Contado);
                    _listView.ItemsSource = itensSource;
                }
                else if (_inventarioGalrivan.PorProduto)
                {
                    carregadoServer = await new FenreNix.Ws.InventarioWs().ListaTipoProdutoInventario(_inventarioGalrivan.IdInventario,
                        _idCliente);

                    _lista = new ObservableCollection<AppWms.Classes.Produto>(carregadoServer);
                    var itensSource = _lista;
                    _listView.ItemsSource = itensSource;
                }
            }
            catch (Exception ex)
            {
                FenreNix.Util.ExibeMensagem("Erro", "Erro ao Listar produtos: " + ex.Message);
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back button, so the page is left only through
            // the toolbar or after finishing.
            return true; //desativa botao voltar
        }

        /// <summary>
        /// Runs each time the page shows, including when the calculator modal closes. After 600 ms
        /// it copies a positive calculator result into the quantity and resets it to 0 so it is not
        /// applied twice. Otherwise it focuses an empty EAN field. A result of 0 or less is never
        /// copied.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await Task.Delay(600);
            if (FenreNix.App.ResultadoCalculadora > 0)
            {
                _txtQuantidade.Text = FenreNix.App.ResultadoCalculadora.ToString();
                FenreNix.App.ResultadoCalculadora = 0;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(_txtEan.Text))
                {
                    _txtEan.Focus();
                }
            }
        }

        /// <summary>
        /// Asks the user whether to add a product that is missing from the count, with the prompt
        /// chosen by porLoteOuValidade. Any unmatched key, such as "", keeps the default text. It
        /// returns false when the user declines, when a pre-output is pending, or when the server
        /// returns an error, and true only when the server returns blank.
        /// </summary>
        protected async Task<bool> AdicionarProduto(uint idCliente, Classes.Galrivan.PreEntradaProdutoGalrivan detalheProduto,
            ushort contagem, string lote, string porLoteOuValidade)
        {
            string mensagem = "Esse produto não faz parte da contagem, deseja adicionar o produto nessa contagem?";
            switch (porLoteOuValidade)
            {
                case "loteValidade":
                    mensagem = "Produto encontrado, mas com lote ou validade diferente, deseja adicionar esse produto com esse lote e validade nessa contagem?";
                    break;
                case "lote":
                    mensagem = "Produto encontrado, mas com lote diferente, deseja adicionar esse produto com esse lote nessa contagem?";
                    break;
                case "validade":
                    mensagem = "Produto encontrado, mas com validade diferente, deseja adicionar esse produto com essa validade nessa contagem?";
                    break;
            }

            if (await FenreNix.Util.ObterDecisaoUsuario("Adicionar Produto", mensagem, "Sim", "Não"))
            {
                // A pending pre-output for this client, product and address blocks the add. The
                // false result also makes the caller show its lot or expiry message when the
                // caller passed one of those keys.
                if (await new FenreNix.Ws.InventarioWs().VerificaPreSaidaPendente(idCliente, detalheProduto.IdProduto, _inventarioPosicaoGalrivan.IdEnderecamento))
                {
                    FenreNix.Util.ExibeMensagem("Consistência", "Não é possivel adicionar esse produto nesse endereço pois existe pré-saida pendente para ele, e isso afetaria as movimentaçãoes compensatórias no fechamento do inventário!");
                    return false;
                }

                double segundaContagem = 0, segundaRegistros = 0;
                double terceiraContagem = 0, terceiraRegistros = 0;

                // Expiry is read again from the entry field, not from the caller's formatted
                // string. An empty field gives DateTime.MinValue, which is still formatted and
                // sent to the balance lookup.
                DateTime dataValidade = !string.IsNullOrEmpty(_txtValidade.Text) ? Convert.ToDateTime(_txtValidade.Text) : DateTime.MinValue;

                // Same volume-to-unit conversion as the callers, using the quantity field's
                // current text.
                double quantidade = double.Parse(_txtQuantidade.Text.Trim());
                if (detalheProduto.QuantidadeUnidadePrincipal > 1)
                {
                    quantidade = quantidade * detalheProduto.QuantidadeUnidadePrincipal;
                }

                // Count 2 stores the quantity as the second count with one record. Count 3 stores
                // it as the third count with one record and sets the second count to the fixed
                // value shown. Any other count leaves both counts and both record numbers at zero.
                if (contagem == 2)
                {
                    segundaContagem = quantidade;
                    segundaRegistros = 1;
                }
                else if (contagem == 3)
                {
                    segundaContagem = 0.00004;
                    terceiraRegistros = 1;

                    terceiraContagem = quantidade;
                }

                // Looks up the current balance for this client, product, expiry, lot and address.
                // A result of 0 or less is replaced by the fixed value in Saldo below.
                double quantidadeSaldo = await new FenreNix.Ws.InventarioWs().VerificaSaldoItemEnderecoLoteValidade(idCliente, detalheProduto.IdProduto, dataValidade.ToString("yyyy-MM-dd"), lote, _inventarioPosicaoGalrivan.IdEnderecamento);

                var novoItem = new Models.ItensInventarioGalrivan
                {
                    CodCliente = idCliente,
                    IdProduto = detalheProduto.IdProduto,
                    CodEnderecamento = _inventarioPosicaoGalrivan.IdEnderecamento,
                    Endereco = _inventarioPosicaoGalrivan.Endereco,
                    Validade = dataValidade,
                    Lote = lote,
                    Saldo = quantidadeSaldo > 0 ? quantidadeSaldo : 0.00001,
                    QuantidadeFisica = 0.00002,
                    Quantidade1Contagem = 0.00003,
                    Quantidade2Contagem = segundaContagem,
                    Quantidade3Contagem = terceiraContagem,
                    SaldoAposMovimentacoes = 0,
                    QuantidadeRegistro1Contagem = 1,
                    QuantidadeRegistro2Contagem = segundaRegistros,
                    QuantidadeRegistro3Contagem = terceiraRegistros
                };
                
                string retornoInsercao = "";
                // Sends the new item with the inventory id and the logged-in user's code, using
                // the same blocking task pattern. Blank text means the item was added; anything
                // else is the error message shown to the user.
                Task task = new Task(() =>
                {
                    retornoInsercao = new FenreNix.Ws.InventarioWs().AdicionarProdutoForcado(_inventarioGalrivan.IdInventario, FenreNix.App.Logado.CodUsuario, novoItem).Result;
                });
                task.Start();
                task.Wait();

                if (!string.IsNullOrWhiteSpace(retornoInsercao))
                {
                    FenreNix.Util.ExibeMensagem("Erro", retornoInsercao);
                    return false;
                }
                else
                {
                    FenreNix.Util.ExibeMensagem("Produto", "Contagem do produto adicionada com sucesso!");
                    return true;
                }
            }
            else
            {
                return false;
            }
        }
    }
}
