/*
 * Runs the dispatch screen for the volumes of one pre-exit. The user types or scans a volume
 * barcode, and AtualizarVolumeExpedicao asks the web service whether the volume belongs to this
 * pre-exit, then marks it dispatched. Each success calls Listar, which fetches the volumes into
 * _lista and hands them to Filtrar; Filtrar fills the ListView, optionally keeping only pending
 * rows. Toolbar items lead back to a reloaded list of pending pre-exits or open label printing,
 * and Finalizar closes the whole dispatch through the service.
 */
using FenreNix;
using FenreNix.Classes.Galrivan;
using FenreNix.Ws;
using AppWms.Classes.Galrivan;
using AppWms.Paginas.Etiqueta;
using AppWms.Paginas.PreSaida.Expedicao;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace AppWms.Paginas.PreSaida.Expedicao
{
    public class ListaPreSaidaExpedicaoVolumePage : ContentPage
    {
        /// <summary>
        /// Holds the full volume list from the last Listar call; Listar replaces it with a new
        /// collection instead of editing it, and Filtrar only reads it.
        /// </summary>
        private ObservableCollection<VolumeExpedicaoGalrivan> _lista;
        private ListView _listView;
        private Entry _txtEan;
        private PreSaidaGalrivan _preSaida;
        /// <summary>
        /// Starts as true, so the list first shows only volumes whose NomeUsuario is an empty
        /// string.
        /// </summary>
        private bool _exibirSomentePendentes;

        public ListaPreSaidaExpedicaoVolumePage(PreSaidaGalrivan preSaida)
        {
            _exibirSomentePendentes = true;

            Title = "Expedição de Volumes";

            _preSaida = preSaida;

            _lista = new ObservableCollection<VolumeExpedicaoGalrivan>();

            var btnVoltar = new ToolbarItem
            {
                Text = "Voltar",
                Order = ToolbarItemOrder.Secondary
            };

            // Goes back to a freshly loaded order list, which takes the place of the previous one,
            // so that list shows current pending orders.
            btnVoltar.Clicked += async (sender, e) =>
            {
                // The pending pre-exit list is fetched before any navigation, so the new list page
                // is built with current data.
                var listaPreSaida = await PreSaidaExpedicaoWs.ListaPreSaidaPendenteExpedicaoAsync();

                var pilha = Navigation.NavigationStack;
                // The page just below this one sits second from the top of the stack; it is null
                // when this page is the only one.
                var anterior = pilha.Count > 1 ? pilha[pilha.Count - 2] : null;

                // A new list page is placed under this page and the old list page is removed, so
                // PopAsync lands on the reloaded list instead of a stale one.
                Navigation.InsertPageBefore(new ListaPreSaidaExpedicaoPage(listaPreSaida), this);

                if (anterior is ListaPreSaidaExpedicaoPage)
                    Navigation.RemovePage(anterior);

                await Navigation.PopAsync();
            };

            ToolbarItems.Add(btnVoltar);

            var btnEtiquetaVol = new ToolbarItem
            {
                Text = "Imprimir Etiqueta",
                Order = ToolbarItemOrder.Secondary
            };

            btnEtiquetaVol.Clicked += async (sender, e) =>
            {
                var imprimirEtiqueta = new ImprimirEtiquetaVolumePage(_preSaida.SaidaCodigo);

                // Reloads the volume list each time the modal label page goes away.
                imprimirEtiqueta.Disappearing += (sender2, e2) => Listar();

                await Navigation.PushModalAsync(imprimirEtiqueta);
            };

            ToolbarItems.Add(btnEtiquetaVol);

            _txtEan = new Entry
            {
                FontSize = 16,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código Barras Volume",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                FontAttributes = FontAttributes.Bold
            };

            // Enter on the entry ignores empty or non-numeric input without a message, unlike the
            // OK button, and it has no 9-digit limit.
            _txtEan.Completed += (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(_txtEan.Text))
                    return;

                // Trim removes outer whitespace and line breaks, and Replace removes inner ones,
                // so "12\n34" becomes "1234".
                string ean = _txtEan.Text.Trim().Replace("\n", "");

                if (string.IsNullOrWhiteSpace(ean))
                    return;

                // TryParse fails on anything outside the Int32 range, such as "3000000000", and on
                // letters, so such codes are dropped here.
                if (!int.TryParse(ean, out int codigoBarras))
                    return;

                AtualizarVolumeExpedicao(codigoBarras);
            };

            var btnLeitura = new Button
            {
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End,
                ImageSource = "camera.png"
            };

            btnLeitura.Clicked += async (c, e) =>
            {
                try
                {
                    var btnLanterna = new Button
                    {
                        Text = "Ligar Lanterna"
                    };

                    // The scanner accepts four formats, but only purely numeric text within Int32
                    // range is used later; other QR or CODE_128 text is rejected at parsing.
                    var scanPage = new ZXingScannerPage(
                        new MobileBarcodeScanningOptions
                        {
                            PossibleFormats = new List<BarcodeFormat>
                                {
                                    BarcodeFormat.EAN_13,
                                    BarcodeFormat.CODE_128,
                                    BarcodeFormat.QR_CODE,
                                    BarcodeFormat.CODE_39
                                }
                        },
                        customOverlay: new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Children = {
                                btnLanterna
                            }
                        }
                    );

                    btnLanterna.Clicked += (o, ev) =>
                    {
                        scanPage.ToggleTorch();
                    };

                    // Scanning is switched off first so one barcode does not raise repeated
                    // results while the page closes. Popping the page and writing the entry run on
                    // the main thread.
                    scanPage.OnScanResult += (result) =>
                    {
                        // Stop scanning
                        scanPage.IsScanning = false;

                        // Pop the page and show the result
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Navigation.PopAsync();

                            // Setting Text does not raise Completed, so the scanned code still
                            // needs OK or Enter to be submitted.
                            _txtEan.Text = result.Text;
                        });
                    };

                    await Navigation.PushAsync(scanPage);
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            var stBotoes = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    btnLeitura,
                    new Button
                    {
                        Text = "OK",
                        HorizontalOptions = LayoutOptions.FillAndExpand
                    }.Action(c =>
                    {
                        c.Clicked += async (sender, e) =>
                        {
                            if (string.IsNullOrWhiteSpace(_txtEan.Text))
                            {
                                Util.ExibeMensagem("Consistência", "Informe o código de barras do volume");

                                await Task.Delay(600);
                                _txtEan.Focus();

                                return;
                            }

                            string ean = _txtEan.Text.Trim().Replace("\n", "");

                            if (string.IsNullOrWhiteSpace(ean))
                            {
                                Util.ExibeMensagem("Consistência", "Informe o código de barras do volume");

                                await Task.Delay(600);
                                _txtEan.Focus();

                                return;
                            }

                            // Nine digits always fit in an int (999,999,999 is below
                            // 2,147,483,647), so the length check turns away 10-digit codes such
                            // as "1234567890" even when they would parse.
                            if (ean.Length > 9 || !int.TryParse(ean, out int codigoBarras))
                            {
                                Util.ExibeMensagem("Consistência", "Código de barras de volume inválido");

                                await Task.Delay(600);
                                _txtEan.Focus();

                                return;
                            }

                            AtualizarVolumeExpedicao(codigoBarras);
                        };
                    }),
                    new Button
                    {
                        Text = "Finalizar",
                        HorizontalOptions = LayoutOptions.FillAndExpand
                    }.Action(c =>
                    {
                        c.Clicked += async (sender, e) =>
                        {
                            if (await DisplayAlert("Finalizar", "Tem certeza que deseja finalizar a expedição?", "Sim", "Não"))
                            {
                                // An empty string from the service means success; any other text
                                // is shown to the user as the error.
                                string messageRetorno = await PreSaidaExpedicaoWs.FinalizarExpedicaoAsync(_preSaida.SaidaCodigo);

                                if (messageRetorno == "")
                                {
                                    Util.ExibeMensagem("Finalização", "Expedição finalizada com sucesso");

                                    var listaPreSaida = await PreSaidaExpedicaoWs.ListaPreSaidaPendenteExpedicaoAsync();

                                    // The new list page is pushed on top of this page, unlike
                                    // Voltar, which replaces the pages below.
                                    await Navigation.PushAsync(new ListaPreSaidaExpedicaoPage(listaPreSaida));
                                }
                                else
                                {
                                    Util.ExibeMensagem("Separação", messageRetorno);
                                }
                            }
                        };
                    })
                }
            };

            var lblRelacao = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                Text = "Relação de Volumes",
                FontSize = 12,
                FontAttributes = FontAttributes.Bold
            };

            var btnExibirTodos = new Button
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = 10,
                Text = _exibirSomentePendentes ? "Exibir Todos" : "Exibir Somente Pendentes",
                HeightRequest = 40
            };

            btnExibirTodos.Clicked += (sender, e) =>
            {
                // Toggling filters the cached _lista again and makes no service call.
                _exibirSomentePendentes = !_exibirSomentePendentes;
                btnExibirTodos.Text = _exibirSomentePendentes ? "Exibir Todos" : "Exibir Somente Pendentes";
                Filtrar();
            };

            _listView = new ListView
            {
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var lblVol = new Label();
                    lblVol.SetBinding(Label.TextProperty, "IdVolumeApres");
                    lblVol.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblStatus = new Label();
                    lblStatus.SetBinding(Label.TextProperty, "StatusApres");
                    lblStatus.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lblDtHr = new Label();
                    lblDtHr.SetBinding(Label.TextProperty, "DataHoraFuncApres");
                    lblDtHr.SetBinding(Label.IsVisibleProperty, "DataHoraFuncVisibleApres");
                    lblDtHr.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var lbl1 = new StackLayout
                    {
                        Padding = new Thickness(0, 10),
                        Orientation = StackOrientation.Vertical,
                        Children = { lblVol, lblStatus, lblDtHr }
                    };

                    // Each row's background comes from the item's StatusCorApres, so the colour
                    // follows the volume status.
                    lbl1.SetBinding(StackLayout.BackgroundColorProperty, "StatusCorApres");

                    return new ViewCell
                    {
                        View = lbl1
                    };
                })
            };

            // Listar runs only after _listView exists, because Filtrar assigns
            // _listView.ItemsSource.
            Listar();

            _listView.ItemTapped += async (sender, e) =>
            {
                var vol = (VolumeExpedicaoGalrivan)e.Item;

            };

            var sl1 = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };

            var symbol = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    _txtEan,
                    stBotoes,
                    lblRelacao,
                    btnExibirTodos,
                    sl1
                }
            };

            Content = symbol;
        }

        /// <summary>
        /// Returning true swallows the hardware back button, so leaving goes through Voltar, which
        /// reloads the previous list, or through Finalizar.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        /// <summary>
        /// Runs each time the page appears, including after the scanner page pops. After a 600 ms
        /// pause it puts the cursor back in the barcode entry.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await Task.Delay(600);

            _txtEan.Focus();
        }

        /// <summary>
        /// Makes two service calls in order: a membership check, then the dispatch update. Only
        /// after both succeed does it clear the entry, reload the list and refocus. If the update
        /// fails, the entry keeps its text so the same code can be tried again.
        /// </summary>
        private async void AtualizarVolumeExpedicao(int codigoBarras)
        {
            try
            {
                var existeEtiqueta = await PreSaidaExpedicaoWs.VerificaVolumePertencePreSaidaAsync(_preSaida.SaidaCodigo, codigoBarras);

                if (!existeEtiqueta)
                {
                    // A code that is not found also clears the entry, so the next scan starts
                    // empty.
                    Util.ExibeMensagem("Consistência", $"Não foi localizado nessa Pré-Saída nenhum volume com o código de  barras {codigoBarras}");

                    _txtEan.Text = "";

                    await Task.Delay(600);

                    _txtEan.Focus();

                    return;
                }

                var retorno = await PreSaidaExpedicaoWs.AtualizaExpedicaoVolumeAsync(_preSaida.SaidaCodigo, codigoBarras);

                if (!retorno)
                {
                    Util.ExibeMensagem("Consistência", $"Não foi possível expedir esse item. Informe o Analista");

                    return;
                }

                Util.ExibeMensagem("Sucesso", "Volume expedido com sucesso");

                _txtEan.Text = "";

                Listar();

                await Task.Delay(600);

                _txtEan.Focus();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void Listar()
        {
            List<VolumeExpedicaoGalrivan> listaVolumes;

            try
            {
                listaVolumes = new List<VolumeExpedicaoGalrivan>();

                // The service call runs on a separate task, and Wait holds Listar until it
                // finishes. This means listaVolumes is filled before the collection is built. A
                // service exception comes out of Wait wrapped in an AggregateException.
                var task = new Task(() => listaVolumes = PreSaidaExpedicaoWs.ListaPreSaidaVolumeExpedicaoAsync(_preSaida.SaidaCodigo).Result);

                task.Start();

                task.Wait();

                // A new collection replaces the old one, so Filtrar always works on the latest
                // fetch.
                _lista = new ObservableCollection<VolumeExpedicaoGalrivan>(listaVolumes);

                Filtrar();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void Filtrar()
        {
            try
            {
                // The full list is shown as it is unless the pending filter is on.
                IEnumerable<VolumeExpedicaoGalrivan> lista = _lista;

                if (_exibirSomentePendentes)
                {
                    // Pending means NomeUsuario equals the empty string; a volume whose
                    // NomeUsuario is null does not match and is hidden in this mode.
                    lista = lista.Where(m => m.NomeUsuario == "");
                }

                // Where is deferred, so the ListView runs the filter when it enumerates
                // ItemsSource.
                _listView.ItemsSource = lista;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
