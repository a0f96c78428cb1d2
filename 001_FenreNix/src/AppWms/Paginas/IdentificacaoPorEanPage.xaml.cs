/*
 * Identifies a product from an EAN, either typed in or received from a scanner page through
 * MessagingCenter, and lists the addresses that hold stock for it. A ProdutoView built for the
 * current client owns the EAN entry and the product lookup; after Completed or OK, this page reads
 * its IdentificouProduto and Produto. When a product is found, its code, description and unit fill
 * a label, the per-address balance list comes from ProdutoWs and is bound to the ListView, and the
 * entry is cleared and refocused for the next read. A tap on the product label opens the label
 * list for that product, and the Menu toolbar item goes back to the main page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using FenreNix.Implementacoes.ViewsPersonalizadas;
using FenreNix.Paginas.Etiqueta;
using FenreNix.Ws;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using System.Collections.ObjectModel;

namespace AppWms.Paginas
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class IdentificacaoPorEanPage : ContentPage
    {
        Entry txtCodigoEan;
        Label lblDadosProduto;
        /// <summary>
        /// Each search builds a new collection instead of clearing this one, so ItemsSource is
        /// assigned again every time.
        /// </summary>
        ObservableCollection<Produto> _lista;
        ListView _listView;
        ProdutoView _produtoView;

        public IdentificacaoPorEanPage()
        {
            // Subscribes this page instance to "ScanEan" messages sent by a ZXingScannerPage.
            InscreverMessagingCenter();

            Title = "Identificação de Produto";

            ToolbarItem _btnTbMenu = new ToolbarItem() { Text = "Menu", Order = ToolbarItemOrder.Secondary };
            _btnTbMenu.Clicked += (sender, e) =>
            {
                VoltarMenu();

            };
            ToolbarItems.Add(_btnTbMenu);

            lblDadosProduto = new Label { Text = "", FontSize = 16, FontAttributes = FontAttributes.Bold };
            // The view resolves products for App.ClienteOperacao.IdCliente. This page uses its
            // entry, IdentificouProduto flag and Produto.
            _produtoView = new ProdutoView(FenreNix.App.ClienteOperacao.IdCliente, false);

            // Uses the view's own entry so that Completed, focus and text changes act on the
            // control the view reads.
            txtCodigoEan = _produtoView.TxtEan;
            txtCodigoEan.Completed += (sender, e) =>
            {
                if (string.IsNullOrEmpty(txtCodigoEan.Text))
                    return;

                // Not awaited. BuscaDadosItemAsync is async void and catches its own exceptions.
                BuscaDadosItemAsync(txtCodigoEan.Text);
            };

            Button btnOk = new Button { Text = "OK", WidthRequest = 100, HorizontalOptions = LayoutOptions.FillAndExpand };
            btnOk.Clicked += (sender, e) =>
            {
                if (string.IsNullOrEmpty(txtCodigoEan.Text))
                    return;

                if (txtCodigoEan.Text != "")
                {
                    BuscaDadosItemAsync(txtCodigoEan.Text);
                }
            };

            Label lblListaConferencias = new Label { Text = "Dados do Item", FontSize = 14, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };
            Label lblListaSaldo = new Label { Text = "Endereços com Saldo", FontSize = 14, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };

            // _lista is still null here, so the list starts empty until the first successful
            // search.
            _listView = new ListView
            {
                HasUnevenRows = true,
                ItemsSource = _lista,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label lblEndereco = new Label();
                    // Binding paths name properties of Produto, the item type returned by the
                    // balance web service.
                    lblEndereco.SetBinding(Label.TextProperty, "EnderecoApres");
                    lblEndereco.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    lblEndereco.FontAttributes = FontAttributes.Bold;

                    Label lblSaldo = new Label();
                    lblSaldo.SetBinding(Label.TextProperty, "SaldoReservacoMoviApres");
                    lblSaldo.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    lblSaldo.FontAttributes = FontAttributes.Bold;

                    Label lblLoteValidadeSemUnidMedida = new Label();
                    lblLoteValidadeSemUnidMedida.SetBinding(Label.TextProperty, "LoteValidadeSemUnidApres");
                    lblLoteValidadeSemUnidMedida.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    lblLoteValidadeSemUnidMedida.FontAttributes = FontAttributes.Bold;

                    ViewCell viewCell = new ViewCell();
                    StackLayout linha = new StackLayout { Orientation = StackOrientation.Vertical };
                    linha.Padding = new Thickness(10, 10, 0, 10);

                    linha.Children.Add(lblEndereco);
                    linha.Children.Add(lblSaldo);
                    linha.Children.Add(lblLoteValidadeSemUnidMedida);
                    viewCell.View = linha;
                    return viewCell;
                }
                )
            };

            StackLayout stackDados = new StackLayout
            {
                Children = { _produtoView, btnOk, lblListaConferencias, lblDadosProduto, lblListaSaldo, _listView },
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            Content = stackDados;
        }

        private void InscreverMessagingCenter()
        {
            // The scan text is written while the entry has focus, and focus is dropped after 200
            // ms. This callback starts no search itself; any lookup comes from what the entry or
            // ProdutoView does on these focus and text changes.
            MessagingCenter.Subscribe<ZXing.Net.Mobile.Forms.ZXingScannerPage, string>(this, "ScanEan", async (sender, resultadoScan) =>
            {
                try
                {
                    txtCodigoEan.Focus();
                    txtCodigoEan.Text = resultadoScan;
                    await Task.Delay(200);
                    txtCodigoEan.Unfocus();
                }
                catch (Exception e)
                {
                    FenreNix.Util.ExibeMensagem("Erro", "Erro ao obter o Item da Pré-Carga: " + e.Message);
                }
            });
        }

        private async void BuscaDadosItemAsync(string codigoEan)
        {
            try
            {
                // Cleared first so that an early return never leaves the previous product's data
                // on screen.
                lblDadosProduto.Text = "";

                if (codigoEan == "")
                    return;

                // Depends on ProdutoView having finished its own lookup. If it has not, the method
                // returns silently and the previous address list stays bound.
                if (!_produtoView.IdentificouProduto)
                    return;

                PreEntradaProdutoGalrivan produto = _produtoView.Produto;

                _lista = new ObservableCollection<Produto>();

                // IdProduto 0 means the view found no product for the EAN.
                if (produto.IdProduto == 0)
                {
                    FenreNix.Util.ExibeMensagem("Identifição de Produto", "Não foi localizado nenhum produto com o EAN informado: " + txtCodigoEan.Text);
                    return;
                }
                else
                {
                    lblDadosProduto.Text = $"Código: {produto.CodProduto}{Environment.NewLine}" +
                                           $"Descrição: {produto.DescricaoProduto}{Environment.NewLine}" +
                                           $"UM: {produto.UnidadeMedidaPrincipal}";
                }

                // The web service call runs for the product's internal id, not for the EAN text.
                List<Produto> lista = await ProdutoWs.ListaSaldoProdutoEnderecamentoGalrivanAsync(produto.IdProduto);

                _lista = new ObservableCollection<Produto>(lista);

                var list = _lista;
                _listView.ItemsSource = list;

                // The entry is cleared and focused again after 600 ms so that the next scan or
                // typing starts in an empty field.
                txtCodigoEan.Text = "";
                await Task.Delay(600);
                txtCodigoEan.Focus();

                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Command = new Command(async () =>
                {
                    await FenreNix.Util.AdicionarPaginaNavegacao(new ListarEtiquetaPorProduto(produto.IdProduto, ""), true);
                });
                // Clearing first keeps repeated searches from stacking tap handlers, so a tap
                // opens only the latest product's labels.
                lblDadosProduto.GestureRecognizers.Clear();
                lblDadosProduto.GestureRecognizers.Add(tapGestureRecognizer);

            }
            catch (Exception e)
            {
                // Messages that contain this text are shown under the "Análise" title; any other
                // error is shown under "Erro".
                if (e.Message.Contains("Analise: Inconsistência de EAN"))
                {
                    FenreNix.Util.ExibeMensagem("Análise", e.Message);
                    return;
                }

                FenreNix.Util.ExibeMensagem("Erro", e.Message);
            }
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Puts focus on the EAN entry every time the page appears, including after returning
            // from the label list.
            txtCodigoEan.Focus();
        }


        /// <summary>
        /// Replaces the whole MainPage with a new NavigationPage, which drops the current
        /// navigation stack instead of popping back.
        /// </summary>
        private void VoltarMenu()
        {
            //VOLTANDO PARA A PAGINA PRINCIPAL//
            Application.Current.MainPage = new NavigationPage((new FenreNix.MainPage()));
        }
    }
}
