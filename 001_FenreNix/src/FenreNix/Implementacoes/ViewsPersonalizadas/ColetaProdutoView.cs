/*
 * Adds an address (location) field to a product-counting view, and that address must be resolved
 * before it is used. Typed or scanned text is converted to a numeric id, looked up through
 * EnderecamentoWs, and kept in Enderecamento only if AptoUso accepts it; its description then
 * shows in a green label. The constructor builds the address controls and then runs DefinirLayout
 * and ConfigurarEventos, whose overrides do nothing while TxtEndereco is null. Camera scans arrive
 * through MessagingCenter under the "ScanEndereco" key and are written into the field, where
 * losing focus or completing the entry triggers verification.
 */
using System;
using System.Threading.Tasks;
using FenreNix.Models.Scanner.Produto;
using FenreNix.Ws;
using AppWms.Classes;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace FenreNix.Implementacoes.ViewsPersonalizadas
{
    public class ColetaProdutoView : ContagemProdutoView
    {
        #region Propriedades
        protected Label LblEnderecoBipado;
        public Entry TxtEndereco;
        public ImageButton BtnCameraEndereco;
        public Enderecamento Enderecamento;
        /// <summary>
        /// True only when an address is held and its Codigo is positive.
        /// </summary>
        public bool EnderecoIdentificado => Enderecamento != null && Enderecamento.Codigo > 0;
        #endregion

        public ColetaProdutoView(int idCliente, bool scanQuantidade, bool paginaCalculaTotalMultiplo, bool abrirSelecaoProduto)
            : base(idCliente, scanQuantidade, paginaCalculaTotalMultiplo, abrirSelecaoProduto)
        {
            IdCliente = idCliente;
            // Hidden until an address passes verification.
            LblEnderecoBipado = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), TextColor = Color.ForestGreen, HorizontalOptions = LayoutOptions.Center, IsVisible = false };
            TxtEndereco = new Entry()
            {
                Placeholder = "Endereço",
                Style = Util.GetStyle("entryScanner"),
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                MaxLength = 20
            };

            BtnCameraEndereco = new ImageButton()
            {
                Style = Util.GetStyle("imgBtnScannerCamera"),
                Command = new Command(async () =>
                {
                    // The scanner page publishes its result under "ScanEndereco", which the
                    // subscription in ConfigurarEventos picks up.
                    await Util.AbrirScanCamera(Navigation, false, "ScanEndereco");
                })
            };
            // Called here after the address controls exist, because both overrides return early
            // while TxtEndereco is null.
            DefinirLayout();
            ConfigurarEventos();
        }

        /// <summary>
        /// Handles both Completed and Unfocused, so it can run twice for one entry, and each run
        /// starts by clearing the previous address.
        /// </summary>
        private void VerificarEndereco(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(TxtEndereco.Text))
                {
                    Enderecamento = null;
                    LblEnderecoBipado.Text = "";
                    LblEnderecoBipado.IsVisible = false;
                    TxtEndereco.Text = "";
                    return;
                }

                // State is cleared before parsing, so a failed conversion or lookup leaves no
                // stale address behind.
                Enderecamento = null;
                LblEnderecoBipado.Text = "";
                LblEnderecoBipado.IsVisible = false;

                // Non-numeric text such as "A1" throws here and ends in the catch message, while
                // "0" or "-3" parse but are rejected just below.
                int idEnderecamento = Convert.ToInt32(TxtEndereco.Text);
                if (idEnderecamento < 1)
                {
                    TxtEndereco.Text = "";
                    return;
                }

                // Blocks until the web-service lookup completes, so AptoUso below sees the loaded
                // address.
                Task.Run(async () =>
                {
                    Enderecamento = await EnderecamentoWs.Detalhe(idEnderecamento);
                }).Wait();

                // Enderecamento is cleared when it is not fit for use, so
                // EnderecoIdentificado stays false.
                if (!Enderecamento.AptoUso(out string mensagem))
                {
                    Enderecamento = null;
                    TxtEndereco.Text = "";
                    Util.ExibeMensagem("Endereçamento", mensagem);
                    return;
                }

                LblEnderecoBipado.Text = Enderecamento.Descrever();
                LblEnderecoBipado.IsVisible = true;
            }
            catch (Exception ex)
            {
                // Reports any failure, including unparseable text or a failed lookup, and leaves
                // the entry text as it was typed.
                Util.ExibeMensagem("Erro", "Falha ao verificar endereço! " + ex.Message);
            }
        }

        protected override void DefinirLayout()
        {
            // Returns until the constructor has created TxtEndereco, so the address row is only
            // built once its controls exist.
            if (TxtEndereco == null)
                return;

            base.DefinirLayout();

            StackLayout stackLocal = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    TxtEndereco,
                    BtnCameraEndereco
                }
            };

            // The two inserts at index 0 put the address row first, then the label, then the base
            // view's children.
            LayoutView.Children.Insert(0, LblEnderecoBipado);
            LayoutView.Children.Insert(0, stackLocal);
            this.Content = LayoutView;
        }

        protected override void ConfigurarEventos()
        {
            // Same guard as DefinirLayout: the handlers and the subscription are attached only
            // once the field exists.
            if (TxtEndereco == null)
                return;

            base.ConfigurarEventos();

            TxtEndereco.Completed += VerificarEndereco;
            TxtEndereco.Unfocused += VerificarEndereco;

            MessagingCenter.Subscribe<ZXingScannerPage, string>(this, "ScanEndereco", async (sender, resultado) =>
            {
                try
                {
                    TxtEndereco.Focus();
                    // Leading zeros from the label are dropped, so "000123" becomes "123".
                    // Focusing and then unfocusing after 200 ms fires Unfocused, which runs
                    // VerificarEndereco.
                    TxtEndereco.Text = resultado.TrimStart('0');
                    await Task.Delay(200);
                    TxtEndereco.Unfocus();
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", "Erro durante leitura de Etiqueta de Endereço: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Clears the address field and then the EAN field, cycling focus on each with a 300 ms
        /// pause so their Unfocused handlers run on the emptied text; for the address this resets
        /// Enderecamento and hides the label.
        /// </summary>
        public async void Reset()
        {
            TxtEndereco.Focus();
            TxtEndereco.Text = "";
            await Task.Delay(300);
            TxtEndereco.Unfocus();
            TxtEan.Focus();
            TxtEan.Text = "";
            await Task.Delay(300);
            TxtEan.Unfocus();
        }

        private async void BtnCameraEndereco_Clicked()
        {
            await Util.AbrirScanCamera(Navigation, false, "ScanEndereco");
        }
    }
}
