/*
 * Provides a product counting form built on ProdutoView: a product code field, a quantity field
 * that can also be filled by a camera scan, and lot and expiry fields that appear only when the
 * identified product requires them. The constructor creates the controls, lays them out and
 * attaches events. A scanned quantity returns through the "ScanQuantidade" MessagingCenter
 * message. A read label is decoded into EAN, lot and expiry, and PreencherDadosProduto then sets
 * field visibility and recomputes the total. QuantidadeTotal is recalculated on each quantity
 * change and product fill, and callers read it together with the lot and expiry checks.
 */
using FenreNix.Models.Scanner.Produto;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;



namespace FenreNix.Implementacoes.ViewsPersonalizadas
{
    public class ContagemProdutoView : ProdutoView
    {
        #region "Propriedades"
        /// <summary>
        /// The 8-character limit is also used to reject scanned quantities that are too long.
        /// </summary>
        public readonly Entry TxtQuantidade;
        public readonly Entry TxtLote;
        public readonly Xamarin.Forms.MaskedEntry.MaskedEntry TxtValidade;
        Label LblQtdTotal;
        /// <summary>
        /// Created only when the constructor receives scanQuantidade, and stays null otherwise;
        /// both the layout and the event wiring test it before use.
        /// </summary>
        ImageButton BtnCameraQuantidade;
        /// <summary>
        /// Cached product of the typed quantity and the product's main-unit multiple. It is 0
        /// whenever there is no product or no positive quantity.
        /// </summary>
        double QuantidadeTotal;
        #endregion

        #region "Construtores"
        public ContagemProdutoView(int idCliente, bool scanQuantidade, bool paginaCalculaTotalMultiplo, bool abrirSelecaoProduto) : base(idCliente, abrirSelecaoProduto)
        {
            // The controls are created here, after the base constructor has already run, so
            // overrides that touch them guard against null.
            TxtQuantidade = new Entry()
            {
                Style = Util.GetStyle("entryPadrao"),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                Keyboard = Keyboard.Numeric,
                Margin = new Thickness(5, 0, 0, 0),
                HorizontalOptions = LayoutOptions.End,
                Placeholder = "Qtde.",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center,
                MaxLength = 8,
                WidthRequest = 100
            };
            TxtQuantidade.Behaviors.Add(new NumericValidationBehavior());

            TxtLote = new Entry()
            {
                Style = Util.GetStyle("entryPadrao"),
                IsVisible = false,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                Keyboard = Keyboard.Text,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Lote",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                MaxLength = 20
            };

            TxtValidade = new Xamarin.Forms.MaskedEntry.MaskedEntry()
            {
                Style = Util.GetStyle("entryPadrao"),
                IsVisible = false,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                Mask = "XX/XX/XXXX",
                Keyboard = Keyboard.Numeric,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Validade",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                Text = string.Empty
            };

            LblQtdTotal = new Label()
            {
                IsVisible = false,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.Italic,
                TextColor = Color.IndianRed
            };

            if (scanQuantidade)
            {
                BtnCameraQuantidade = new ImageButton()
                {
                    Style = Util.GetStyle("imgBtnScannerCamera")
                };
            }


            DefinirLayout();      // Definir layout antes dos eventos
            ConfigurarEventos();  //Eventos(se houverem)     
        }

        #endregion

        protected override void DefinirLayout()
        {
            // If this override runs before the constructor body has created TxtQuantidade, for
            // instance from the base constructor, it does nothing; the explicit call in the
            // constructor then builds the real layout.
            if (TxtQuantidade != null)
            {
                StackLayout SlLayoutScannerProduto = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 2
                };
                SlLayoutScannerProduto.Children.Add(TxtEan);
                StackLayout slHorizontalScannerProduto = SlLayoutScannerProduto;

                // Only one of the two product buttons is placed next to the code field: the
                // selection button or the camera button.
                if (ExibirBotaoBuscaProdutos)
                {
                    slHorizontalScannerProduto.Children.Add(BtnAbrirSelecaoProduto);
                }
                else
                {
                    slHorizontalScannerProduto.Children.Add(BtnCameraProduto);
                }

                slHorizontalScannerProduto.Children.Add(TxtQuantidade);

                if (BtnCameraQuantidade != null)
                {
                    slHorizontalScannerProduto.Children.Add(BtnCameraQuantidade);
                }

                FlexLayout SlVerticalQuantidadeMultipla = new FlexLayout
                {
                    Direction = FlexDirection.Row,
                    JustifyContent = FlexJustify.SpaceAround
                };
                SlVerticalQuantidadeMultipla.Children.Add(LblQuantidadeMultipla);
                SlVerticalQuantidadeMultipla.Children.Add(LblQtdTotal);

                StackLayout SlLayoutLoteValidade = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 2
                };
                SlLayoutLoteValidade.Children.Add(TxtLote);
                SlLayoutLoteValidade.Children.Add(TxtValidade);

                // Rows stack in this order: the code and quantity row, the product and unit
                // labels, the multiple and total row, and the lot and expiry row.
                LayoutView = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    Spacing = 2
                };
                LayoutView.Children.Add(slHorizontalScannerProduto);
                LayoutView.Children.Add(LblProduto);
                LayoutView.Children.Add(LblUnidadeMedida);
                LayoutView.Children.Add(SlVerticalQuantidadeMultipla);
                LayoutView.Children.Add(SlLayoutLoteValidade);

                Content = LayoutView;
            }
        }

        protected override void ConfigurarEventos()
        {
            // Uses the same null guard as DefinirLayout, so events are attached only once, from
            // the explicit constructor call, after the controls exist.
            if (TxtQuantidade != null)
            {
                base.ConfigurarEventos();

                // Each edit recomputes QuantidadeTotal, including edits made by the scan handler
                // and by NumericValidationBehavior.
                TxtQuantidade.TextChanged += (sender, e) => { AnalisarQuantidadeTotal(); };

                if (BtnCameraQuantidade != null)
                {
                    BtnCameraQuantidade.Clicked += async (sender, e) =>
                    {
                        // The scanner page publishes its result under the key "ScanQuantidade",
                        // which ConfigurarMessagingCenter subscribes to.
                        await Util.AbrirScanCamera(Navigation, false, "ScanQuantidade");
                    };
                }
            }
        }

        protected override void ConfigurarMessagingCenter()
        {
            base.ConfigurarMessagingCenter();

            MessagingCenter.Subscribe<ZXingScannerPage, string>(this, "ScanQuantidade", async (sender, resultadoScan) =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Run(async () =>
                    {
                        // Validar se a quantidade está preenchida com valor válido
                        double valorQtd;
                        // A scan is rejected if it is longer than the field's MaxLength or is not
                        // a number. For example, a nine-digit read fails the length check, and a
                        // read such as "12ab" fails the parse.
                        if (resultadoScan.Length > TxtQuantidade.MaxLength || !double.TryParse(resultadoScan, out valorQtd))
                        {
                            Util.ExibeMensagem("Leitura Inválida", "Valor inválido para o campo Quantidade!");
                            return;
                        }

                        // Control updates are marshalled back to the main thread because this code
                        // runs inside Task.Run.
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            TxtQuantidade.Focus();
                            // Setting Text raises TextChanged, so the numeric behavior and the
                            // total recalculation run on the scanned value.
                            TxtQuantidade.Text = valorQtd.ToString();
                            await System.Threading.Tasks.Task.Delay(700);
                            TxtQuantidade.Unfocus();
                        });
                    });
                }
                catch (Exception ex)
                {
                    Util.ExibeMensagem("Erro", $"Erro durante leitura de quantidade: {ex.Message}");
                }
            });
        }

        protected override void ValidarProduto()
        {

            // A validation raised while the product chosen on the selection screen is filled in
            // consumes this flag and keeps batch, expiry and quantity as they are.
            if (RetornoBuscaSelecaoProduto)
            {
                RetornoBuscaSelecaoProduto = false;
                return;
            }

            // Limpar campos específicos para produtos
            TxtLote.Text = "";
            TxtLote.IsVisible = false;
            TxtValidade.Text = "";
            TxtValidade.IsVisible = false;
            LblQtdTotal.IsVisible = false;
            TxtQuantidade.Text = "";

            // The base validation runs only after the lot, expiry and quantity left over from the
            // previous product have been cleared.
            base.ValidarProduto();

        }

        protected override EtiquetaProduto InterpretarInputEtiqueta()
        {
            string eanProduto = TxtEan.Text;
            // Clearing these first means a plain EAN read leaves no lot or expiry from an earlier
            // label. The fields stay hidden until PreencherDadosProduto decides whether to show
            // them.
            TxtLote.Text = "";
            TxtLote.IsVisible = false;
            TxtValidade.Text = "";
            TxtValidade.IsVisible = false;

            EtiquetaProduto etiqueta = EtiquetaProduto.InterpretarInput(eanProduto);

            switch (etiqueta.TipoIdentificado)
            {
                case EtiquetaProduto.TiposEtiqueta.EtiquetaRastreabilidade:

                    EtiquetaRastreabilidade etiquetaRastreabilidade = etiqueta as EtiquetaRastreabilidade;
                    eanProduto = etiquetaRastreabilidade.EAN;
                    TxtLote.Text = etiquetaRastreabilidade.Lote;
                    TxtValidade.Text = etiquetaRastreabilidade.Validade;
                    break;

                case EtiquetaProduto.TiposEtiqueta.GS1:

                    GS1 etiquetaGS1 = etiqueta as GS1;
                    eanProduto = etiquetaGS1.Gtim;
                    TxtLote.Text = etiquetaGS1.Lote;
                    TxtValidade.Text = etiquetaGS1.DataValidade;
                    break;

                case EtiquetaProduto.TiposEtiqueta.QrCodeProdutoPreEntrada:

                    QrCodeProduto qrCodeProduto = etiqueta as QrCodeProduto;
                    eanProduto = qrCodeProduto.EanProduto;
                    TxtLote.Text = qrCodeProduto.Lote;
                    // The QR expiry is parsed with the current culture and rewritten as
                    // day/month/year to fit the XX/XX/XXXX mask; if parsing fails, expiry stays
                    // empty.
                    if (DateTime.TryParse(qrCodeProduto.Validade, out DateTime validadeParseada))
                    {
                        TxtValidade.Text = validadeParseada.ToString("dd/MM/yyyy");
                    }
                    break;

                default:
                    // Any other label type only supplies its EAN, so lot and expiry remain
                    // cleared.
                    eanProduto = etiqueta.GetEan();
                    break;
            }

            // The check runs before TxtEan is written, so an oversized read throws and leaves the
            // field holding the raw input.
            if (eanProduto.Length > TxtEan.MaxLength)
            {
                throw new Exception("Leitura de etiqueta ultrapassou a quantidade máxima de caracteres!");
            }

            TxtEan.Text = eanProduto;

            return etiqueta;
        }

        void AnalisarQuantidadeTotal()
        {
            // The labels are hidden and the total is reset first, so a missing product or an
            // invalid quantity leaves no stale total on screen.
            LblQtdTotal.IsVisible = false;
            LblQuantidadeMultipla.IsVisible = false;
            QuantidadeTotal = 0;
            if (Produto != null)
            {
                LblQuantidadeMultipla.IsVisible = true;
                LblQuantidadeMultipla.Text = $"Múltiplo x{Produto.QuantidadeUnidadePrincipal} unidades";
                double qtdDigitada;
                // A dot is turned into the current culture's decimal separator before parsing. For
                // example, with a comma separator, "2.5" becomes "2,5" and parses as 2.5. Zero or
                // negative values leave the total at 0.
                if (double.TryParse((TxtQuantidade.Text ?? "").Replace(".", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator), out qtdDigitada) && qtdDigitada > 0)
                {
                    LblQtdTotal.IsVisible = true;
                    // For example, a multiple of 12 and a typed 2.5 give a total of 30.
                    QuantidadeTotal = Convert.ToDouble((Produto.QuantidadeUnidadePrincipal * qtdDigitada));
                    LblQtdTotal.Text = $"Qtd Total: {QuantidadeTotal}";
                }
            }
        }

        protected override void PreencherDadosProduto(string eanProduto)
        {
            // Produto is read right after the base call, which is expected to have identified the
            // product.
            base.PreencherDadosProduto(eanProduto);

            TxtLote.IsVisible = Produto.ProdutoControladoPorLote;
            TxtValidade.IsVisible = Produto.ProdutoControladoPorValidade;

            // When a lot is not required, any lot decoded from the label is dropped. When it is
            // required, the product's own lot replaces the label value only if PreencherDadosApp
            // is set and the lot is not blank.
            if (!Produto.ProdutoControladoPorLote)
            {
                TxtLote.Text = "";
            }
            else if (Produto.PreencherDadosApp && !string.IsNullOrWhiteSpace(Produto.Lote))
            {
                TxtLote.Text = Produto.Lote;
            }

            if (!Produto.ProdutoControladoPorValidade)
            {
                TxtValidade.Text = "";
            }
            else if (Produto.PreencherDadosApp)
            {
                // Year 1 is the default DateTime value, so a product without an expiry keeps
                // whatever the label supplied.
                if (Produto.Validade.Year > 1)
                {
                    TxtValidade.Text = Produto.Validade.ToString("dd/MM/yyyy");
                }
            }

            // Recomputed because the multiple depends on the product just loaded.
            AnalisarQuantidadeTotal();
        }

        public DateTime GetDataValidade()
        {
            // Returns DateTime(1, 1, 1) when the text fails Util.CheckDate. This matches the Year
            // > 1 test used in PreencherDadosProduto.
            DateTime dtaValidade = new DateTime(1, 1, 1);
            if (Util.CheckDate(TxtValidade.Text))
            {
                // pt-BR parsing reads the masked text in day/month/year order.
                dtaValidade = Convert.ToDateTime(TxtValidade.Text, CultureInfo.GetCultureInfo("pt-BR"));
            }
            return dtaValidade;
        }

        public bool VerificarLote(out string retornoValidacoes)
        {
            retornoValidacoes = "";

            if (Produto == null)
            {
                retornoValidacoes = "Não foi possível verificar o Lote pois o Produto não está identificado!";
                return false;
            }

            // A lot is required only for lot-controlled products; for other products any value,
            // including blank, passes.
            if (Produto.ProdutoControladoPorLote && string.IsNullOrWhiteSpace(TxtLote.Text))
            {
                retornoValidacoes = "O Produto é controlado por Lote e o Lote informado é inválido!";
                return false;
            }

            return true;
        }

        public bool VerificarValidade(out string retornoValidacoes)
        {
            retornoValidacoes = "";

            if (Produto == null)
            {
                retornoValidacoes = "Não foi possível verificar a Data de Validade pois o Produto não está identificado!";
                return false;
            }

            // This first check applies only to products controlled by expiry and requires a valid
            // date.
            if (Produto.ProdutoControladoPorValidade && !Util.CheckDate(TxtValidade.Text))
            {
                retornoValidacoes = "O Produto é controlado por validade e a Validade informada é inválida!";
                return false;
            }

            // This second check applies to every product: any non-trivial text must still be a
            // valid date, while empty or one-character text passes.
            if (TxtValidade.Text.Trim().Length > 1 && !Util.CheckDate(TxtValidade.Text))
            {
                retornoValidacoes = "A Validade digitada é inválida!";
                return false;
            }

            return true;
        }

        public double GetQuantidadeTotal()
        {
            // Returns the value from the last AnalisarQuantidadeTotal run, not a fresh parse of
            // the field.
            return QuantidadeTotal;
        }
    }


    /// <summary>
    /// Keeps an Entry limited to digits plus dots and commas by undoing the last typed character
    /// whenever the new text contains anything else.
    /// </summary>
    public class NumericValidationBehavior : Behavior<Entry>
    {
        protected override void OnAttachedTo(Entry entry)
        {
            entry.TextChanged += OnEntryTextChanged;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnEntryTextChanged;
            base.OnDetachingFrom(entry);
        }

        static void OnEntryTextChanged(object sender, TextChangedEventArgs args)
        {
            if (!string.IsNullOrWhiteSpace(args.NewTextValue))
            {
                // Separators are removed before the digit test, so "1.2,3" is accepted; there is
                // no limit on how many separators appear or where.
                bool isValid = args.NewTextValue.Replace(",", "").Replace(".", "").ToCharArray().All(x => char.IsDigit(x));

                //Make sure we get the Entry object from the sender before using it
                ((Entry)sender).Text = isValid ? args.NewTextValue : args.NewTextValue.Remove(args.NewTextValue.Length - 1);
            }
        }
    }
}
