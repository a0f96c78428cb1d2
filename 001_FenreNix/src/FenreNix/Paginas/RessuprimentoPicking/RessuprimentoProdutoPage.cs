/*
 * The second step of a picking restock identifies the product and the quantity taken from the
 * origin address. The operator identifies the product through a shared ContagemProdutoView and
 * enters lot, expiry and quantity. The OK handler re-reads the product from the web service by
 * EAN, checks each value against the SuprimentoPicking, and then registers the product scan before
 * pushing RessuprimentoEnderecoDestinoPage. ValidaProduto runs when the EAN field loses focus and
 * only prefills or focuses the quantity field. The lower half shows the restock's expected data,
 * and tapping it opens the label list for the product.
 */
using FenreNix.Implementacoes.ViewsPersonalizadas;
using FenreNix.Models;
using FenreNix.Paginas.Etiqueta;
using FenreNix.Ws;
using AppWms.Classes.Galrivan;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.MaskedEntry;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace FenreNix.Paginas.RessuprimentoPicking
{
    public class RessuprimentoProdutoPage : ContentPage
    {
        /// <summary>
        /// This and the next three fields are aliases of entries owned by _contagemProdutoView; the
        /// handlers here read, clear and focus them directly.
        /// </summary>
        private Entry _txtEan;

        private Entry _txtLote;

        private Entry _txtQuantidade;

        private MaskedEntry _txtValidade;

        private SuprimentoPicking _suprimentoPicking;

        /// <summary>
        /// Counting view built for the restock's client; besides supplying the entries, it exposes
        /// IdentificouProduto and Produto, which ValidaProduto reads.
        /// </summary>
        private ContagemProdutoView _contagemProdutoView;

        public RessuprimentoProdutoPage(SuprimentoPicking suprimentoPicking)
        {
            Title = "Ressuprimento";
            _suprimentoPicking = suprimentoPicking;

            var btnVoltar = new ToolbarItem
            {
                Text = "Voltar",
                Order = ToolbarItemOrder.Primary
            };
            btnVoltar.Clicked += async (sender, e) =>
            {
                // Voltar pushes a new origin page onto the stack instead of popping, so the
                // operator scans the origin address again before returning to this step.
                await Navigation.PushAsync(new RessuprimentoEnderecoOrigemPage(suprimentoPicking));
            };
            ToolbarItems.Add(btnVoltar);

            _contagemProdutoView = new ContagemProdutoView(suprimentoPicking.CodCliente, false, true, false);

            _txtEan = _contagemProdutoView.TxtEan;
            _txtQuantidade = _contagemProdutoView.TxtQuantidade;
            _txtLote = _contagemProdutoView.TxtLote;
            _txtValidade = _contagemProdutoView.TxtValidade;

            // ValidaProduto runs whenever the EAN field loses focus, independently of the OK
            // handler.
            _txtEan.Unfocused += (sender, e) =>
            {
                ValidaProduto();
            };
            // After the lot is entered, focus moves to quantity after the same 600 ms delay used
            // elsewhere on these pages.
            _txtLote.Completed += async (sender, e) =>
            {
                await Task.Delay(600);
                _txtQuantidade.Focus();
            };

            var _btnOk = new Button { Text = "OK", HorizontalOptions = LayoutOptions.FillAndExpand };
            // Checks run in a fixed order and stop at the first failure, each showing a message
            // and often focusing the field to correct. Nothing is sent to the server until the EAN
            // lookup, every field check and the inventory check have passed.
            _btnOk.Clicked += async (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtEan.Text))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    _txtEan.Focus();
                    return;
                }

                string codEanProduto = _txtEan.Text.Trim().Replace("\n", "");

                if (string.IsNullOrWhiteSpace(codEanProduto))
                {
                    Util.ExibeMensagem("Consistência", "Informe o código EAN do produto");
                    _txtEan.Focus();
                    return;
                }

                try
                {
                    // The lookup is scoped by the restock's client code; an IdProduto that is not
                    // positive means no product matched and leads to the final else.
                    PreEntradaProdutoGalrivan detalheProduto = await ProdutoWs.DetalhePorCodigoBarrasAsync(codEanProduto, suprimentoPicking.CodCliente, 0);

                    if (detalheProduto.IdProduto > 0)
                    {
                        // A valid EAN of another product is rejected, so only the product named in
                        // the restock can be supplied.
                        if (detalheProduto.IdProduto != suprimentoPicking.IdProduto)
                        {
                            Util.ExibeMensagem("Consistência", "Informe o produto solicitado no ressuprimento.");
                            _txtEan.Focus();
                            return;
                        }

                        if (string.IsNullOrEmpty(_txtLote.Text) && detalheProduto.ProdutoControladoPorLote)
                        {
                            Util.ExibeMensagem("Consistência", "É obrigatório informar o lote para este produto");
                            _txtLote.Focus();
                            return;
                        }

                        // For lot-controlled products the typed lot must equal the restock lot,
                        // ignoring case and whitespace around the typed value; e.g. " ab12 "
                        // matches a restock lot of "AB12".
                        if (detalheProduto.ProdutoControladoPorLote && _txtLote.Text.Trim().ToUpper() != suprimentoPicking.Lote.ToUpper())
                        {
                            Util.ExibeMensagem("Consistência", "O lote informado diverge do lote do ressuprimento");
                            _txtLote.Focus();
                            return;
                        }

                        if (_txtValidade == null && detalheProduto.ProdutoControladoPorValidade)
                        {
                            Util.ExibeMensagem("Consistência", "É obrigatório informar a validade para este produto");
                            return;
                        }

                        string validade = _txtValidade.Text;

                        // For expiry-controlled products the typed date must pass Util.CheckDate
                        // and then fall on the same calendar day as the restock's DataValidade;
                        // comparing Date ignores any time part of either parsed string.
                        if (detalheProduto.ProdutoControladoPorValidade && !Util.CheckDate(_txtValidade.Text))
                        {
                            Util.ExibeMensagem("Consistência", "É obrigatório informar a validade para este produto");
                            return;
                        }
                        else if (detalheProduto.ProdutoControladoPorValidade)
                        {
                            if (DateTime.Parse(validade).Date != DateTime.Parse(suprimentoPicking.DataValidade).Date)
                            {
                                Util.ExibeMensagem("Consistência", "A validade informada diverge da validade do ressuprimento");
                                return;
                            }
                        }

                        if (string.IsNullOrWhiteSpace(_txtQuantidade.Text))
                        {
                            Util.ExibeMensagem("Consistência", "Informe a quantidade do produto");
                            _txtQuantidade.Focus();
                            return;
                        }

                        // Rejected quantities are cleared so the operator types the value again
                        // rather than editing it.
                        if (!Util.IsNumericPositivo(_txtQuantidade.Text))
                        {
                            Util.ExibeMensagem("Consistência", "Informe um número positivo no campo quantidade");
                            _txtQuantidade.Text = "";
                            _txtQuantidade.Focus();
                            return;
                        }

                        // An open inventory for this client and product blocks the restock; this
                        // server call is made only after the field checks have passed.
                        bool possuiInventarioAberto = await new InventarioWs().VerificaInventarioAbertoCliente(suprimentoPicking.CodCliente, detalheProduto.IdProduto, 0);
                        if (possuiInventarioAberto)
                        {
                            Util.ExibeMensagem("Inventário Aberto", "Não é possível realizar o processo, pois o cliente possui um inventário aberto");
                            return;
                        }

                        // When the product's QuantidadeUnidadePrincipal is above 1, the typed
                        // number is multiplied by it; e.g. 2 typed with a factor of 12 gives 24,
                        // which is the value compared with the restock Quantidade and sent to the
                        // server. A factor of 1 or less leaves the typed number unchanged.
                        double quantidadeTotal = double.Parse(_txtQuantidade.Text.Trim());
                        if (detalheProduto.QuantidadeUnidadePrincipal > 1)
                        {
                            quantidadeTotal *= detalheProduto.QuantidadeUnidadePrincipal;
                        }

                        // Without partial restock permission, the converted total must equal the
                        // restock quantity exactly. With it, any total up to that quantity passes:
                        // 18 of 24 is accepted, while 30 of 24 is rejected by the next check.
                        if (quantidadeTotal != suprimentoPicking.Quantidade && !suprimentoPicking.ClientePermitirRessuprimentoParcialPicking)
                        {
                            Util.ExibeMensagem("Consistência", "A quantidade informada diverge da quantidade do ressuprimento");
                            _txtQuantidade.Text = "";
                            _txtQuantidade.Focus();
                            return;
                        }

                        if (suprimentoPicking.ClientePermitirRessuprimentoParcialPicking && quantidadeTotal > suprimentoPicking.Quantidade)
                        {
                            Util.ExibeMensagem("Consistência - Ressuprimento Parcial", "A quantidade informada não pode ser superior a quantidade do ressuprimento");
                            _txtQuantidade.Text = "";
                            _txtQuantidade.Focus();
                            return;
                        }

                        // True only when partial restock is allowed and the total is below the
                        // requested quantity, since larger totals were rejected above.
                        bool ressuprimentoParcial = suprimentoPicking.ClientePermitirRessuprimentoParcialPicking && quantidadeTotal != suprimentoPicking.Quantidade;

                        // The product scan is registered with the converted total before the
                        // destination page opens, and the same total is handed to that page.
                        await SuprimentoPickingWs.RegistrarBipagemProduto(_suprimentoPicking.Codigo, quantidadeTotal);
                        await Navigation.PushAsync(new RessuprimentoEnderecoDestinoPage(_suprimentoPicking, ressuprimentoParcial, quantidadeTotal));
                    }
                    else
                    {
                        Util.ExibeMensagem("Consistência", "Não foi localizado produto com este código de barras");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions whose message contains this text are shown under a separate
                    // title; any other exception is shown as an error. Either way the page stays
                    // as it is.
                    if (ex.Message.Contains("Analise: Inconsistência de EAN"))
                    {
                        Util.ExibeMensagem("Análise", ex.Message);
                        return;
                    }

                    Util.ExibeMensagem("Erro", ex.Message);
                }
            };

            Label _lblTitulo = new Label { Text = "Dados do Produto", FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };

            // Expected values of the restock for the operator. The lot and expiry lines are added
            // only when those strings are not empty, and the expiry is reformatted as
            // day/month/year.
            var detalheUnidadeMedida = "Código: " + suprimentoPicking.CodProduto + Environment.NewLine +
                "Descrição: " + suprimentoPicking.DescricaoProduto + Environment.NewLine +
                "UM: " + suprimentoPicking.UnidadeMedida + Environment.NewLine +
                "Quantidade: " + suprimentoPicking.Quantidade + Environment.NewLine;

            if (suprimentoPicking.Lote != "")
            {
                detalheUnidadeMedida += "Lote: " + suprimentoPicking.Lote + Environment.NewLine;
            }

            if (suprimentoPicking.DataValidade != "")
            {
                detalheUnidadeMedida += "Validade: " + DateTime.Parse(suprimentoPicking.DataValidade).ToString("dd/MM/yyyy") + Environment.NewLine;
            }

            detalheUnidadeMedida += "Cliente: " + suprimentoPicking.NomeCliente + Environment.NewLine;

            // The barcode list is appended only for admin users and only when it is not empty.
            if (Util.IsUserAdmin())
            {
                detalheUnidadeMedida += suprimentoPicking.ListaEan != "" ? "Códigos Barras: " + suprimentoPicking.ListaEan : "";
            }

            Label _lblProduto = new Label { Text = detalheUnidadeMedida, FontSize = 16, FontAttributes = FontAttributes.Bold };

            // Tapping the product details opens the labels for this product and client through
            // Util.AdicionarPaginaNavegacao.
            var tapGestureRecognizer = new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    await Util.AdicionarPaginaNavegacao(new ListarEtiquetaPorProduto(suprimentoPicking.IdProduto, suprimentoPicking.NomeCliente), true);
                })
            };

            _lblProduto.GestureRecognizers.Add(tapGestureRecognizer);

            StackLayout detalheLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    _btnOk
                }
            };

            var layoutGrid = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    _contagemProdutoView,
                    detalheLayout,
                    _lblTitulo,
                    _lblProduto
                }
            };

            Content = layoutGrid;
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true suppresses the hardware back button, so this page is left through
            // Voltar or by completing the step.
            return true;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await Task.Delay(600);
            // Focus goes to the EAN field only while it is empty, so the field that has focus when
            // the page reappears is not changed once a product has been entered.
            if (string.IsNullOrEmpty(_txtEan.Text))
            {
                _txtEan.Focus();
            }
        }

        /// <summary>
        /// Does anything only after the counting view has identified a product, and waits 600 ms
        /// first. For any database name other than the one compared below, a product with
        /// QuantidadeUnidadePrincipal above 1 gets the quantity 1 prefilled, and focus is left
        /// alone. When the name matches, focus moves to the quantity field instead. In all other
        /// cases nothing changes.
        /// </summary>
        private async void ValidaProduto()
        {
            try
            {
                if (_contagemProdutoView.IdentificouProduto)
                {
                    PreEntradaProdutoGalrivan detalheProduto = _contagemProdutoView.Produto;

                    await Task.Delay(600);

                    // The logged-in database name is upper-cased before the comparison, so the
                    // match ignores its case.
                    if (App.Logado.NomeBancoDados.ToUpper() != "BD_DDSWMS_TWELVE")
                    {
                        if (detalheProduto.QuantidadeUnidadePrincipal > 1)
                        {
                            // One package, which Ok multiplies by QuantidadeUnidadePrincipal.
                            _txtQuantidade.Text = "1";
                            return;
                        }
                    }
                    else
                    {
                        _txtQuantidade.Focus();
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Erro ao configurar página (ValidaProduto): " + ex.Message);
            }
        }
    }
}
