using FenreNix.Models.Scanner.Produto;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FenreNix.Implementacoes.ViewsPersonalizadas
{
    /// <summary>
    /// Custom view que encapsula leitura, validação e exibição dos dados de um produto com base em seu código de barras.
    /// </summary>
    public class ProdutoView : ContentView
    {
        public readonly Entry TxtEan;
        protected readonly Label LblProduto;
        protected readonly ImageButton BtnCameraProduto;
        protected Label LblUnidadeMedida;
        protected Label LblQuantidadeMultipla;
        protected Button BtnAbrirSelecaoProduto;


        protected StackLayout LayoutView;
        protected int IdCliente;
        protected bool RetornoBuscaSelecaoProduto;
        protected bool GS1Desmembrado;
        protected bool ExibirBotaoBuscaProdutos;
        /// <summary>
        /// Both a null product and an IdProduto of zero count as "not identified", matching the
        /// checks in BuscarProduto and TentarLocalizarNovamente.
        /// </summary>
        public bool IdentificouProduto => Produto != null && Produto.IdProduto > 0;
        public AppWms.Classes.Galrivan.PreEntradaProdutoGalrivan Produto { get; set; }


        /// <summary>
        /// Cria a view com validação por leitura de código de barras.
        /// </summary>
        /// <param name="idCliente"></param>
        /// <param name="abrirSelecaoProduto">Define se vai criar o botão que abre página de PreEntradaProdutos por idCliente</param>
        public ProdutoView(int idCliente, bool abrirSelecaoProduto)
        {
            IdCliente = idCliente;
            ExibirBotaoBuscaProdutos = abrirSelecaoProduto;

            TxtEan = new Entry()
            {
                Style = Util.GetStyle("entryScanner"),
                Placeholder = "EAN, GS1",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                MaxLength = 200,
            };

            
            // Abre a busca de produtos do cliente
            BtnAbrirSelecaoProduto = new Button()
            {
                Text = "...",
                TextColor = Color.Black,
                FontAttributes = FontAttributes.Bold,
                CharacterSpacing = 5,
                BorderWidth = 2,
                BorderColor = Color.Black,
                Padding = new Thickness(0),
                Margin = new Thickness(2),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 50,
                HeightRequest = 40,
                BackgroundColor = Color.Transparent,
            };

            LblProduto = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };

            BtnCameraProduto = new ImageButton
            {
                Style = Util.GetStyle("imgBtnScannerCamera")
            };

            LblUnidadeMedida = new Label
            {
                IsVisible = false,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
            };

            LblQuantidadeMultipla = new Label()
            {
                IsVisible = false,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.IndianRed,
            };

            DefinirLayout();
            ConfigurarEventos();
        }

        #region Métodos Virtuais/Sobrepostos

        /// <summary>
        /// Configura os eventos da view
        /// </summary>
        protected virtual void ConfigurarEventos()
        {
            ConfigurarMessagingCenter();
            // Clearing the field validates at once, so the product and its labels are reset
            // without waiting for focus to leave.
            TxtEan.TextChanged += (sender, e) =>
            {
                if (string.IsNullOrEmpty(TxtEan.Text))
                    ValidarProduto();
            };

            TxtEan.Focused += (sender, e) =>
            {
                if (GS1Desmembrado && IdentificouProduto)
                {
                    // After a split GS1 read the field holds only the bare code, so refocusing
                    // puts the "01" prefix back and the text reads as a GS1 label again when it is
                    // edited.
                    TxtEan.Text = "01" + TxtEan.Text;
                    TxtEan.CursorPosition = TxtEan.Text.Length;
                }
            };

            TxtEan.Unfocused += (sender, e) =>
            {
                ValidarProduto();
            };

            BtnCameraProduto.Clicked += async (sender, e) =>
            {
                await Util.AbrirScanCamera(Navigation, modal: false, mensagemRetorno: "ScanEan");
            };

            //Ao clicar o botão, a aplicação abre a página de busca de SelectProduto
            BtnAbrirSelecaoProduto.Clicked += async (sender, e) =>
            {
                await Util.AdicionarPaginaNavegacao(new Paginas.Outros.BuscaSelecaoProdutoPage(
                    await Ws.ClienteWs.Detalhe(IdCliente)));
            };
        }

        /// <summary>
        /// Configura os eventos de mensageria
        /// </summary>
        protected virtual void ConfigurarMessagingCenter()
        {
            MessagingCenter.Subscribe<ZXing.Net.Mobile.Forms.ZXingScannerPage, string>(this, "ScanEan",
            async (sender, resultadoScan) =>
            {
                try
                {
                    // Readings longer than the field's MaxLength (200) are rejected up front,
                    // because assigning them to Text would be truncated.
                    if (resultadoScan.Length > TxtEan.MaxLength)
                    {
                        Util.ExibeMensagem("Leitura Inválida", $"Valor inválido para o campo {TxtEan.Placeholder}!");
                        return;
                    }

                    // The scan result arrives from the scanner page, so Entry access runs on the
                    // main thread. Focus, then text, then the 700 ms pause and Unfocus, so the
                    // Unfocused handler runs validation on the scanned value.
                    await Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        TxtEan.Focus();
                        TxtEan.Text = resultadoScan;
                        await Task.Delay(700);
                        TxtEan.Unfocus();
                    });
                }
                catch (Exception e)
                {
                    Util.ExibeMensagem("Erro", $"Erro durante escaneamento: {e.Message}");
                }
            });
            MessagingCenter.Subscribe<FenreNix.Paginas.Outros.BuscaSelecaoProdutoPage, AppWms.Classes.Galrivan.PreEntradaProdutoGalrivan>(this, "ProdutoSelecionado", (sender, prod) =>
            {
                // The flag makes a ValidarProduto raised by the refill return without querying,
                // because the chosen product is already set; it is cleared once the refill is done.
                RetornoBuscaSelecaoProduto = true;
                Produto = prod;
                PreencherDadosProduto(Produto.Ean);
                RetornoBuscaSelecaoProduto = false;
            });
        }

        /// <summary>
        /// Define o layout de exibição da view
        /// </summary>
        protected virtual void DefinirLayout()
        {
            StackLayout panelLeitura = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 2,
            };

            panelLeitura.Children.Add(TxtEan);

            if (ExibirBotaoBuscaProdutos) panelLeitura.Children.Add(BtnAbrirSelecaoProduto);
            else panelLeitura.Children.Add(BtnCameraProduto);

            LayoutView = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 2,
            };

            LayoutView.Children.Add(panelLeitura);
            LayoutView.Children.Add(LblProduto);
            LayoutView.Children.Add(LblUnidadeMedida);
            LayoutView.Children.Add(LblQuantidadeMultipla);

            Content = LayoutView;
        }

        protected virtual void ValidarProduto()
        {
            try
            {
                // This consumes the one skip set after a selection from the product search page.
                if (RetornoBuscaSelecaoProduto)
                {
                    RetornoBuscaSelecaoProduto = false;
                    return;
                }

                LblProduto.Text = "";
                LblUnidadeMedida.IsVisible = false;
                LblQuantidadeMultipla.IsVisible = false;

                if (string.IsNullOrWhiteSpace(TxtEan.Text))
                {
                    Produto = null;
                    TxtEan.Text = "";
                    return;
                }

                // Scanners may append line breaks, so they are removed before the label is
                // interpreted.
                TxtEan.Text = TxtEan.Text.Trim().Replace("\n", "");

                if (string.IsNullOrWhiteSpace(TxtEan.Text))
                {
                    TxtEan.Text = "";
                    return;
                }

                EtiquetaProduto etiqueta = InterpretarInputEtiqueta();
                
                #region [ hashtag(GambiarraGs1/DesmembramentoDe(8013/10/21)) ]

                //Identifica se o valor inserido nesta View (input do usuário ou leitura de Scanner) no campo de código de barras veio de uma etiqueta GS1
                //e se a mesma foi desmembrada em 2 operações (uma para o código e outra para a data de validade).

                GS1Desmembrado =
                    !GS1Desmembrado && //Utilizado para garantir que, se o usuário alterar o código EAN do produto manualmente, o produto será
                //revalidado para ser encontrado com o EAN puro do produto
                    etiqueta.TipoIdentificado == EtiquetaProduto.TiposEtiqueta.GS1 &&
                    !string.IsNullOrEmpty(etiqueta.GetEan());

                #endregion
                BuscarProduto(etiqueta);
            }
            catch (Exception e)
            {
                TxtEan.Text = "";
                Produto = null;

                // Messages carrying the EAN-analysis marker get the "Análise" title, and every
                // other exception is shown as a generic error.
                if (e.Message.Contains("Analise: Inconsistência de EAN"))
                {
                    Util.ExibeMensagem("Análise", e.Message);
                    return;
                }
                Util.ExibeMensagem("Erro", e.Message);
            }
        }

        /// <summary>
        /// Remove quaisquer informações escondidas como QuantidadeMultipla, N° Controle, dentre outros, e os formata para que seja possível fazer a leitura para validação de EAN do produto
        /// </summary>
        /// <returns></returns>
        protected virtual EtiquetaProduto InterpretarInputEtiqueta()
        {
            EtiquetaProduto etif = EtiquetaProduto.InterpretarInput(TxtEan.Text);

            // The parsed EAN replaces the field text, so its length is held to the same limit as
            // typed input.
            if (etif.GetEan().Length > TxtEan.MaxLength) throw new Exception("Leitura de etiqueta ultrapassou a quantidade máxima de caracteres para o EAN do Produto!");

            TxtEan.Text = etif.GetEan();
            return etif;
        }

        /// <summary>
        /// Busca o produto com base no EAN inserido, seja via leitura GS1 ou EAN-13
        /// </summary>
        /// <param name="etiqueta"></param>
        protected void BuscarProduto(EtiquetaProduto etiqueta)
        {
            string eanLocalizacao = "";
            if (!string.IsNullOrEmpty(TxtEan.Text))
            {
                // The first query pads to 14 digits. For example, "7891234567895" (13) becomes
                // "07891234567895".
                eanLocalizacao = TxtEan.Text.PadLeft(14, '0');
            }

            bool tentativaEtiquetaOriginal = false;

            do
            {
                // The query is waited on synchronously because the retry loop decides from Produto
                // after each attempt, and the UI thread blocks until it returns.
                Task.Run(async () =>
                {
                    AppWms.Classes.Galrivan.PreEntradaProdutoGalrivan Produto = await Ws.ProdutoWs.DetalhePorCodigoBarrasAsync(
                        eanLocalizacao, IdCliente);
                    this.Produto = Produto;
                }).Wait();
            }
            while (TentarLocalizarNovamente(ref etiqueta, ref eanLocalizacao, ref tentativaEtiquetaOriginal));

            if (Produto != null && Produto.IdProduto > 0)
            {
                // If the match came from the raw original text and not from the parsed GS1 code,
                // the field no longer holds a split GS1 code, so the flag is cleared.
                GS1Desmembrado = GS1Desmembrado && !tentativaEtiquetaOriginal;
                PreencherDadosProduto(eanLocalizacao);
                return;
            }

            Produto = null;
            Util.ExibeMensagem("Consistência", $"Não foi localizado produto com o código de barras {TxtEan.Text}");

            TxtEan.Text = "";
            Task.Delay(600);
            TxtEan.Focus();
        }

        /// <summary>
        /// Retry order after a miss: first the EAN reparsed from the original text, then one
        /// leading zero stripped per try while the first character is '0'. Returns false once a
        /// product is found or nothing is left to try.
        /// </summary>
        private bool TentarLocalizarNovamente(ref EtiquetaProduto etiqueta, ref string eanLocalizacao, ref bool tentativaEtiquetaOriginal)
        {
            if (Produto == null || Produto.IdProduto == 0)
            {
                if (!tentativaEtiquetaOriginal)
                {
                    tentativaEtiquetaOriginal = true;
                    eanLocalizacao = EtiquetaProduto.InterpretarInput(etiqueta.TextoOriginal).GetEan();
                    // From here on the label is treated as a plain EAN.
                    etiqueta = new EanProduto(etiqueta.TextoOriginal);
                    return true;
                }
                if (eanLocalizacao.Length > 1 && eanLocalizacao[0] == '0')
                {
                    eanLocalizacao = eanLocalizacao.Substring(1);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Preenche a view com os dados do produto
        /// </summary>
        /// <param name="eanProduto"></param>
        protected virtual void PreencherDadosProduto(string eanProduto)
        {
            // Writing Text raises TextChanged. Only an empty value triggers validation there, so a
            // non-empty EAN does not search again.
            TxtEan.Text = eanProduto;
            LblProduto.Text = $"{Produto.CodProduto} - {Produto.DescricaoProduto}";
            LblUnidadeMedida.IsVisible = true;
            LblQuantidadeMultipla.IsVisible = true;
            LblUnidadeMedida.Text = Produto.UnidadeApres;
            LblQuantidadeMultipla.Text = $"Múltiplo x{Produto.QuantidadeUnidadePrincipal} unidade(s)";
        }

        #endregion

        /// <summary>
        /// Only affects later searches. The product already shown is left as it is.
        /// </summary>
        public void AlterarIdCliente(int idCliente)
        {
            IdCliente = idCliente;
        }
    }
}
