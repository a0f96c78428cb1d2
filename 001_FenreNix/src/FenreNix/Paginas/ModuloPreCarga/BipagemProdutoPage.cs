/*
 * Records product bipagens for one PreCarga and can print labels for each saved bipagem. The
 * address is optional. The constructor builds a header, the product entry view from
 * ContagemProdutoView (whose entries this page keeps references to) and a label-printing panel,
 * then fills the printer pickers asynchronously. Leaving the EAN or quantity field refreshes
 * _produtoSelecionado and the suggested label count. Save re-checks the product and runs
 * ValidarBipagem, then sends a PreCargaItem carrying a PreCargaBipagem to PreCargaWs. If a label
 * type is chosen, it then prints through ImpressoraEtiquetaWs. After a successful save only the
 * EAN and quantity are cleared, ready for the next bipagem.
 */
using FenreNix.Classes;
using FenreNix.Implementacoes;
using FenreNix.Implementacoes.ViewsPersonalizadas;
using FenreNix.Ws;
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using AppWms.Models;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace FenreNix.Paginas.ModuloPreCarga
{
    public class BipagemProdutoPage : ContentPage
    {
        private PreCarga _preCarga;
        private Enderecamento _enderecamento;
        /// <summary>
        /// Owns the product entry controls; the four Entry fields below are references to its
        /// TxtEan, TxtQuantidade, TxtLote and TxtValidade, not separate controls.
        /// </summary>
        private ContagemProdutoView _produtoView;
        private Entry _txtEan;
        private Entry _txtQuantidade;
        private Entry _txtLote;
        private Entry _txtValidade;
        private Entry _txtQtdEtiqueta;
        private Picker _pickerImpressora;
        private Picker _pickerDimensoesEtiqueta;
        private CheckBox _chkImprimirEtiqueta;
        /// <summary>
        /// Set only by ConferirProdutoIdentificado, which resets it to null first, so it is null
        /// whenever the view has not identified a product.
        /// </summary>
        private PreEntradaProdutoGalrivan _produtoSelecionado;

        public BipagemProdutoPage(PreCarga preCarga, Enderecamento endereco)
        {
            _preCarga = preCarga;
            _enderecamento = endereco;
            Title = "Bipagem de Produtos";

            ToolbarItem tbiMenu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Secondary
            };
            tbiMenu.Clicked += async (sender, e) =>
            {
                // Each secondary toolbar item navigates differently: this one passes 3 to
                // Util.VoltarPaginasNavegacao, the list item passes 2, and address selection pops
                // only this page with Navigation.PopAsync.
                await Util.VoltarPaginasNavegacao(3);
            };
            ToolbarItems.Add(tbiMenu);

            ToolbarItem tbiListaProdutosWeldavikWms = new ToolbarItem
            {
                Text = "Lista de Pré-Cargas",
                Order = ToolbarItemOrder.Secondary
            };
            tbiListaProdutosWeldavikWms.Clicked += async (sender, e) =>
            {
                try
                {
                    PreCargaWs ws = new PreCargaWs();
                    await Util.VoltarPaginasNavegacao(2);
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", ex.Message);
                }
            };
            ToolbarItems.Add(tbiListaProdutosWeldavikWms);

            ToolbarItem tbiSelecaoEndereco = new ToolbarItem
            {
                Text = "Seleção de Endereço",
                Order = ToolbarItemOrder.Secondary
            };
            tbiSelecaoEndereco.Clicked += async (sender, e) =>
            {
                await Navigation.PopAsync();
            };
            ToolbarItems.Add(tbiSelecaoEndereco);

            Label lbCod = new Label
            {
                Text = $"Pré-Carga: {_preCarga.Codigo}",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };

            Label lbCli = new Label
            {
                Text = $"Cliente: {_preCarga.NomeCliente}",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                Margin = new Thickness(40, 0, 0, 0)
            };

            Label lbEnderecamento = new Label
            {
                Text = _enderecamento == null ? "SEM ENDEREÇAMENTO" : $"End: {_enderecamento.Descrever()}",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };

            FlexLayout flexCabecalho = new FlexLayout
            {
                Direction = FlexDirection.Column,
                Wrap = FlexWrap.Wrap,
                JustifyContent = FlexJustify.SpaceBetween
            };
            flexCabecalho.Children.Add(lbCod);
            flexCabecalho.Children.Add(lbCli);
            flexCabecalho.Children.Add(lbEnderecamento);

            Frame frCabecalho = new Frame
            {
                BorderColor = Color.Black,
                BackgroundColor = Color.Transparent,
                CornerRadius = 6,
                Padding = new Thickness(5),
                Margin = new Thickness(0),
                VerticalOptions = LayoutOptions.Start,
                Content = flexCabecalho
            };

            Button btnSalvar = new Button
            {
                Text = "Salvar",
                Style = Util.GetStyle("btnAcaoAzul"),
                Margin = new Thickness(0, 10)
            };
            btnSalvar.Clicked += IncluirBipagemProduto;

            // Must run before slRoot is built, because it assigns the _produtoView placed in the
            // layout.
            ConstruirLayoutProduto();

            View layoutImpressaoEtiqueta = ConstruirLayoutImpressaoEtiqueta();

            StackLayout slRoot = new StackLayout()
            {
                Spacing = 2,
                Children = {
                    frCabecalho, _produtoView, layoutImpressaoEtiqueta, btnSalvar
                }
            };

            ScrollView scvRoot = new ScrollView()
            {
                Content = slRoot,
                VerticalOptions = LayoutOptions.Start
            };

            Content = scvRoot;

            // Runs after ConstruirLayoutImpressaoEtiqueta has created both pickers, since it adds
            // items to them.
            PreencherPickerImpressora();
        }

        private void ConstruirLayoutProduto()
        {
            _produtoView = new ContagemProdutoView(_preCarga.CodigoCliente, false, true, true);
            _txtEan = _produtoView.TxtEan;
            _txtLote = _produtoView.TxtLote;
            _txtQuantidade = _produtoView.TxtQuantidade;
            _txtValidade = _produtoView.TxtValidade;

            // Leaving the EAN field re-reads the identified product, so _produtoSelecionado
            // follows whatever the view resolved from the typed or scanned code.
            _txtEan.Unfocused += (sender, e) =>
            {
                ConferirProdutoIdentificado();
            };

            _txtQuantidade.Unfocused += (sender, e) =>
            {
                VerificarQuantidadeEtiquetas();
            };

            // Refers to _chkImprimirEtiqueta, which is created later in
            // ConstruirLayoutImpressaoEtiqueta; this works because the handler only runs on a
            // focus event, after construction.
            _produtoView.Unfocused += (sender, e) =>
            {
                if (_chkImprimirEtiqueta.IsChecked)
                {
                    _txtQtdEtiqueta.Focus();
                }
            };
        }

        private void VerificarQuantidadeEtiquetas()
        {
            try
            {
                // Cleared first so a stale count does not survive when the checkbox is off, no
                // product is identified or the quantity does not parse.
                _txtQtdEtiqueta.Text = "";

                if (_chkImprimirEtiqueta.IsChecked &&
                    _produtoView.IdentificouProduto &&
                    double.TryParse(_txtQuantidade.Text, out double qtd))
                {
                    // Refreshes _produtoSelecionado before it is used, so the multiplication below
                    // uses the product currently identified by the view.
                    ConferirProdutoIdentificado();

                    // Convert.ToInt32 rounds to the nearest integer, ties to even. Example:
                    // quantity 2.6 with QuantidadeUnidadePrincipal 12 gives 3 × 12 = 36 labels.
                    // The saved quantity in IncluirBipagemProduto is not rounded, so it would be
                    // 2.6 × 12 = 31.2.
                    int qtdEtiqUnidadeVenda = Convert.ToInt32(qtd);
                    _txtQtdEtiqueta.Text = (_produtoSelecionado.QuantidadeUnidadePrincipal * qtdEtiqUnidadeVenda).ToString();
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Erro ao verificar quantidade de etiquetas: " + ex.Message);
            }
        }

        private void ConferirProdutoIdentificado()
        {
            try
            {
                // Resetting to null means a failed identification leaves no product selected,
                // which ValidarBipagem then rejects.
                _produtoSelecionado = null;

                if (_produtoView.IdentificouProduto)
                {
                    _produtoSelecionado = _produtoView.Produto;
                    // Moves the cursor to the quantity only when it is still empty, so a quantity
                    // already typed is kept.
                    if (string.IsNullOrWhiteSpace(_txtQuantidade.Text))
                        _txtQuantidade.Focus();

                    _txtLote.Text = _produtoView.TxtLote.Text;
                    _txtValidade.Text = _produtoView.TxtValidade.Text;
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Erro ao verificar produto selecionado: " + ex.Message);
            }
        }

        private View ConstruirLayoutImpressaoEtiqueta()
        {
            // Hidden until the checkbox is ticked. MaxLength 4 caps the label count at 9999, which
            // always fits the uint parsed in ValidarBipagem.
            _txtQtdEtiqueta = new Entry
            {
                IsVisible = false,
                Text = "",
                Placeholder = "Qtd. Etiq.",
                MaxLength = 4,
                Keyboard = Keyboard.Numeric,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                Margin = new Thickness(2, 0),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Fill
            };

            _chkImprimirEtiqueta = new CheckBox
            {
                Scale = 1.2,
                Margin = new Thickness(2, 0),
                Color = Color.Green,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };

            Label lbImprimirEtiqueta = new Label
            {
                Text = "Imprimir etiquetas ao salvar",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 4)
            };
            TapGestureRecognizer lbTap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };
            // Tapping the label toggles the checkbox and so fires its CheckedChanged handler, the
            // same as tapping the box itself.
            lbTap.Tapped += (sender, e) =>
            {
                _chkImprimirEtiqueta.IsChecked = !_chkImprimirEtiqueta.IsChecked;
            };
            lbImprimirEtiqueta.GestureRecognizers.Add(lbTap);

            _pickerDimensoesEtiqueta = new Picker
            {
                IsVisible = false,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Title = "Tipo Etiq."
            };

            _pickerImpressora = new Picker
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Title = "Impressora"
            };
            // Any change of printer clears the chosen label type. The type picker is shown only
            // while a printer is selected, so a type is always picked after its printer.
            _pickerImpressora.SelectedIndexChanged += (sender, e) =>
            {
                _pickerDimensoesEtiqueta.SelectedIndex = -1;
                _pickerDimensoesEtiqueta.IsVisible = _pickerImpressora.SelectedIndex >= 0;
            };

            StackLayout slImprimEtiq = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    _chkImprimirEtiqueta, lbImprimirEtiqueta
                }
            };

            StackLayout slPickers = new StackLayout
            {
                Children =
                {
                    _pickerImpressora,

                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            _txtQtdEtiqueta,
                            _pickerDimensoesEtiqueta
                        }
                    }
                }
            };

            // Holds both pickers and the label count entry; its visibility is driven by the
            // checkbox handler below.
            Frame frImpressaoEtiqueta = new Frame
            {
                IsVisible = false,
                BackgroundColor = Color.Transparent,
                Padding = new Thickness(5),
                Margin = new Thickness(0, 10, 0, 0),
                BorderColor = Color.FromRgba(0, 0, 0, 0.5),
                CornerRadius = 6,

                Content = new StackLayout
                {
                    Children = { slPickers }
                }
            };

            // Ticking or unticking always resets the printer and hides the type picker, so
            // printing needs a fresh printer and type choice each time the box is ticked. Ticking
            // it also recomputes the suggested label count from the current quantity.
            _chkImprimirEtiqueta.CheckedChanged += (sender, e) =>
            {
                bool visivel = _chkImprimirEtiqueta.IsChecked;
                _txtQtdEtiqueta.IsVisible = visivel;
                frImpressaoEtiqueta.IsVisible = visivel;

                _pickerImpressora.SelectedIndex = -1;
                _pickerDimensoesEtiqueta.IsVisible = false;

                if (visivel)
                {
                    VerificarQuantidadeEtiquetas();
                }
            };

            return new StackLayout
            {
                Children =
                {
                    slImprimEtiq,
                    frImpressaoEtiqueta
                }
            };
        }

        /// <summary>
        /// Runs as async void from the constructor, so the pickers are filled after the page is
        /// already shown. A failure to list the printers is shown as a message.
        /// </summary>
        private async void PreencherPickerImpressora()
        {
            List<string> listaNomesImpressoraEtiqueta;
            try
            {
                // The label types below are loaded only after this call succeeds. On failure the
                // method returns early and the type picker stays empty.
                listaNomesImpressoraEtiqueta = await ImpressoraEtiquetaWs.ListarNomesImpressoraEtiqueta();
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Erro ao listar impressoras de etiqueta: " + ex.Message);
                return;
            }

            if (listaNomesImpressoraEtiqueta.Count > 0)
            {
                foreach (var nome in listaNomesImpressoraEtiqueta)
                {
                    _pickerImpressora.Items.Add(nome);
                }
            }

            // Types come from the PreCarga label module, independent of which printer is later
            // chosen.
            List<string> tiposEtiqueta = ImpressoraEtiqueta.ObterTiposEtiqueta(ImpressoraEtiqueta.ModuloEtiqueta.PreCarga);

            foreach (string tipo in tiposEtiqueta)
            {
                _pickerDimensoesEtiqueta.Items.Add(tipo);
            }
        }

        private async void IncluirBipagemProduto(object sender, EventArgs e)
        {
            try
            {
                // Re-reads the product first, because Save can be pressed without leaving the EAN
                // field and so without its Unfocused handler having run.
                ConferirProdutoIdentificado();

                // ValidarBipagem shows its own message, so nothing more is needed here on failure.
                if (!ValidarBipagem())
                    return;

                var item = new PreCargaItem();
                item.EmpCodigo = _preCarga.EmpCodigo;
                item.CodigoPreCarga = _preCarga.Codigo;
                item.CodigoProduto = _produtoSelecionado.IdProduto;
                item.EAN = _txtEan.Text;

                if (_enderecamento != null)
                {
                    item.CodigoEnderecamento = Convert.ToInt32(_enderecamento.Codigo);
                    item.DescricaoEnderecamento = _enderecamento.Descrever();
                }

                // Apostrophes become backticks, then the lot is trimmed and uppercased. Example: "
                // ab'1 " becomes "AB`1".
                item.Lote = _txtLote.Text.Replace("'", "`").Trim().ToUpper();

                // The validity date is set only when the text passes Util.CheckDate; otherwise the
                // item goes without one.
                if (Util.CheckDate(_txtValidade.Text))
                    item.DataValidade = _produtoView.GetDataValidade();

                var bipagem = new PreCargaBipagem();
                bipagem.EmpCodigo = _preCarga.EmpCodigo;
                bipagem.CodigoUsuario = App.Logado.CodUsuario;
                bipagem.DataHora = DateTime.Now;
                // The typed quantity is in the product's sale unit and is scaled by
                // QuantidadeUnidadePrincipal. Example: 2 × 12 = 24, which is also stored as the
                // item's TotalQuantidade.
                bipagem.QuantidadeItem = Convert.ToDouble(_txtQuantidade.Text) * _produtoSelecionado.QuantidadeUnidadePrincipal;

                item.TotalQuantidade = bipagem.QuantidadeItem;
                item.Bipagem = bipagem;

                PreCargaWs ws = new PreCargaWs();
                string resposta = await ws.SalvarBipagem(item);

                // A numeric reply is the new item code. Any other reply is shown as the server's
                // message and stops here, leaving the fields filled so the user can retry.
                if (!int.TryParse(resposta, out int codItem))
                {
                    Util.ExibeMensagem("Ação interrompida", "A bipagem não foi registrada no sistema!" + Environment.NewLine + resposta);
                    return;
                }

                item.Codigo = codItem;

                // Printing is keyed on a selected label type. Validation has already required a
                // printer, a type and a positive label count whenever the checkbox is ticked, so
                // the conversions below have valid input.
                if (_pickerDimensoesEtiqueta.SelectedIndex > -1)
                {
                    item.Fornecedor = _produtoSelecionado.Fornecedor;
                    item.Embalagem = _produtoSelecionado.Embalagem;
                    item.CodProduto = _produtoSelecionado.CodProduto;
                    item.DescricaoProduto = _produtoSelecionado.DescricaoProduto;

                    resposta = await ImpressoraEtiquetaWs.ImprimirEtiquetaPreCarga(
                        _pickerDimensoesEtiqueta.SelectedItem.ToString(), _preCarga.NomeCliente,
                        ImpressoraEtiqueta.GetIdImpressoraViaPicker(_pickerImpressora.SelectedItem.ToString()), item,
                        Convert.ToUInt32(_txtQtdEtiqueta.Text)
                    );

                    // A print failure is only reported: the bipagem is already saved, so the flow
                    // still continues to IniciarNovaBipagem.
                    if (!string.IsNullOrEmpty(resposta))
                    {
                        Util.ExibeMensagem("Falha", "A impressão de Etiqueta falhou!" + Environment.NewLine + resposta);
                    }
                }

                IniciarNovaBipagem();
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao incluir bipagem do produto:" + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Keeps lot, validity, label settings and pickers, so consecutive bipagens of the same lot
        /// need only a new EAN and quantity.
        /// </summary>
        private void IniciarNovaBipagem()
        {
            _txtEan.Text = "";
            _txtQuantidade.Text = "";
            _txtEan.Focus();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            System.Threading.Tasks.Task.Delay(600);
            // Focuses the EAN only when it is empty, so returning to the page with a code already
            // typed does not move the cursor.
            if (string.IsNullOrEmpty(_txtEan.Text))
            {
                _txtEan.Focus();
            }
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, each with its own message.
        /// Lot, validity and label count failures also move focus to the field to correct.
        /// </summary>
        private bool ValidarBipagem()
        {
            if (_produtoSelecionado == null || _produtoSelecionado.IdProduto == 0)
            {
                Util.ExibeMensagem("Ação inválida", "Produto não informado! " + Environment.NewLine +
                    "É preciso bipar uma etiqueta do produto ou buscar pelo Cód.Produto ou Descrição na tela de busca (botão 3 pontos)");
                return false;
            }

            // Both integer and decimal input are accepted here; "abc" or an empty field fails the
            // parse.
            if (!double.TryParse(_txtQuantidade.Text, out double rquantidade))
            {
                Util.ExibeMensagem("Quantidade inválida",
                    "O valor inserido para a Quantidade é inválido!" + Environment.NewLine +
                    "A quantidade deve ser um Número Positivo, sendo ele Inteiro ou Real.");
                return false;
            }

            // Catches values that parse but are not positive, such as "0" or "-3".
            if (rquantidade <= 0)
            {
                Util.ExibeMensagem("Quantidade mínima", "A quantidade deve ser um Número Positivo, sendo ele Inteiro ou Real.");
                return false;
            }

            // The rules for lot and validity live in ContagemProdutoView; this page only shows the
            // message it returns.
            if (!_produtoView.VerificarLote(out string msg))
            {
                Util.ExibeMensagem("Lote inválido", msg);
                _txtLote.Focus();
                return false;
            }

            if (!_produtoView.VerificarValidade(out msg))
            {
                Util.ExibeMensagem("Validade inválida", msg);
                _txtValidade.Focus();
                return false;
            }

            if (_chkImprimirEtiqueta.IsChecked)
            {
                // A failed uint parse covers empty, negative and non-numeric text; zero is
                // rejected separately, so at least one label is always requested.
                if (!uint.TryParse(_txtQtdEtiqueta.Text, out uint qtdEtiqueta) ||
                    qtdEtiqueta == 0)
                {
                    Util.ExibeMensagem("Quantidade etiquetas", "Para imprimir etiquetas é preciso informar uma quantidade maior que zero.");
                    _txtQtdEtiqueta.Focus();
                    return false;
                }
                if (_pickerImpressora.SelectedIndex < 0)
                {
                    Util.ExibeMensagem("Impressora não escolhida", "Para imprimir etiquetas é preciso escolher a impressora.");
                    return false;
                }
                if (_pickerDimensoesEtiqueta.SelectedIndex < 0)
                {
                    Util.ExibeMensagem("Dimensão não escolhida", "Para imprimir etiquetas é preciso escolher o tipo de etiqueta (dimensão).");
                    return false;
                }
            }

            return true;
        }
    }
}
