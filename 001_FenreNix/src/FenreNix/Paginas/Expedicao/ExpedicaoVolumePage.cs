/*
 * Lets the user attach volumes to one expedition by typing or scanning a barcode, and remove them
 * by tapping a row. Each change is sent to ExpedicaoWs and the list is then reloaded from the
 * service. The typed Entry, the Adicionar button and the camera scanner all end in
 * AdicionarVolume, which accepts the code only as a positive int before calling
 * InsereVolumeExpedicao. Listar replaces both _expedicaoGalrivan and the list's ItemsSource with
 * the detail returned by ExpedicaoWs.Detalhe, so later insert and remove calls use the refreshed
 * ids. The hardware back button is swallowed, so leaving goes through the toolbar, which pushes a
 * fresh list page.
 */
using AppWms.Classes.Galrivan;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing;
using ZXing.Net.Mobile.Forms;
using FenreNix.Ws;

namespace FenreNix.Paginas.Expedicao
{ 
    public class ExpedicaoVolumePage : ContentPage
    {
        /// <summary>
        /// Listar replaces this collection as a whole rather than editing it in place, so the
        /// ListView's ItemsSource is reassigned each time.
        /// </summary>
        private ObservableCollection<AppWms.Classes.Galrivan.ExpedicaoVolume> _lista;
        private ListView _listView;
        private Entry _txtEan;
        /// <summary>
        /// Starts as the object passed in by the list page and is overwritten by each Listar call
        /// with the service's detail. IdExpedicao and IdCliente are read from it for every insert,
        /// remove and delete.
        /// </summary>
        private ExpedicaoGalrivan _expedicaoGalrivan;

        public ExpedicaoVolumePage(ExpedicaoGalrivan expedicaoGalrivan)
        {
            Title = "Adic. Volumes - Exp. " + expedicaoGalrivan.IdExpedicao.ToString();
            
            _expedicaoGalrivan = expedicaoGalrivan;

            _lista = new ObservableCollection<AppWms.Classes.Galrivan.ExpedicaoVolume>();

            var btnVoltarCarregamento = new ToolbarItem
            {
                Text = "Voltar",
                Order = ToolbarItemOrder.Primary,
            };
            // Fetches the pending expeditions again and pushes a new list page with them, so this
            // page stays below it on the navigation stack.
            btnVoltarCarregamento.Clicked += async (sender, e) =>
            {
                var lista = await ExpedicaoWs.ListaPendente();
                await Navigation.PushAsync(new ListaExpedicaoPage(lista));
            };

            ToolbarItems.Add(btnVoltarCarregamento);

            var btnExcluirExpedicao = new ToolbarItem
            {
                Text = "Excluir Expedição",
                Order = ToolbarItemOrder.Secondary,
            };
            btnExcluirExpedicao.Clicked += async (sender, e) =>
            {
                var resp = await DisplayAlert("Excluir", "Tem certeza que deseja excluir essa expedição?", "Sim", "Não");

                if (resp)
                {
                    // Only a true result shows the success message and moves to the list; on false
                    // nothing is shown and the page stays as it is.
                    bool excluir = await ExpedicaoWs.Excluir(_expedicaoGalrivan.IdExpedicao);

                    if (excluir)
                    {
                        Util.ExibeMensagem("Excluir", "Expedição excluída com sucesso");
                        var lista = await ExpedicaoWs.ListaPendente();
                        await Navigation.PushAsync(new ListaExpedicaoPage(lista));
                    }
                }

            };
            
            ToolbarItems.Add(btnExcluirExpedicao);




            _txtEan = new Entry
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Código Barras",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                HorizontalTextAlignment = TextAlignment.Center
            };

            Button btnCameraEan = new Button
            {
                ImageSource = "camera.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End
            };

            // Opens a ZXing scanner page limited to the four listed formats, with a torch toggle
            // button laid over the camera view.
            btnCameraEan.Clicked += async (c, e) =>
            {
                try
                {
                    var layout = new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                    };

                    Button btnTorch = new Button { Text = "Ligar Lanterna" };

                    var opt = new MobileBarcodeScanningOptions
                    {
                        PossibleFormats = new List<BarcodeFormat>() { BarcodeFormat.EAN_13, BarcodeFormat.CODE_128, BarcodeFormat.QR_CODE, BarcodeFormat.CODE_39 }
                    };

                    layout.Children.Add(btnTorch);

                    // The layout given here is drawn over the camera view, which is where the
                    // torch button appears.
                    var scanPage = new ZXingScannerPage(opt, layout);

                    btnTorch.Clicked += (object r, EventArgs s) =>
                    {
                        scanPage.ToggleTorch();
                    };

                    // The scan result can arrive off the UI thread. Scanning is stopped at once so
                    // further results are dropped, and the pop, the text update and the insert are
                    // marshalled to the main thread.
                    scanPage.OnScanResult += (result) =>
                    {
                        scanPage.IsScanning = false;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // The pop is not awaited, so the lines below run while the scanner
                            // page is still closing.
                            Navigation.PopAsync();
                            _txtEan.Text = result.Text;

                            if (!String.IsNullOrEmpty(_txtEan.Text))
                            {
                                AdicionarVolume();
                            }
                        });
                    };

                    await Navigation.PushAsync(scanPage);

                }
                catch (Exception ex)
                {
                    await DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            var strEan = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
            strEan.Children.Add(_txtEan);
            strEan.Children.Add(btnCameraEan);

            // The Enter key, the Adicionar button and a scan all reach AdicionarVolume, which is
            // async void, so none of them awaits it.
            _txtEan.Completed += (sender, e) => 
            {
                AdicionarVolume();
            };

            var btnAdicionar = new Button
            {
                Text = "Adicionar",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };


            btnAdicionar.Clicked += async (sender, e) => 
            {
                AdicionarVolume();
            };

            var layoutAdicionar = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };

            layoutAdicionar.Children.Add(btnAdicionar);

            _listView = new ListView
            {
                HasUnevenRows = true,
                ItemsSource = _lista,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var lblVolume = new Label();
                    lblVolume.SetBinding(Label.TextProperty, "VolumeApres");
                    lblVolume.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));

                    var lblNfePedido = new Label();
                    lblNfePedido.SetBinding(Label.TextProperty, "NfePedidoApres");
                    lblNfePedido.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
 
                    return new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(0, 10, 0, 0),
                            Orientation = StackOrientation.Vertical,
                            Children =
                            {
                               lblVolume,
                               lblNfePedido,
                            }
                        }
                    };
                })
            };

            // Removal goes by the tapped row's IdPreSaidaExpedicaoVolume, not by barcode. On a
            // false result the list is left as it is and is not reloaded.
            _listView.ItemTapped += async (sender, e) => 
            {
                bool resp = await DisplayAlert("Remover", "Tem certeza que deseja remover este volume da expedição?", "Sim", "Não");

                if (resp)
                {
                    var selItem = (AppWms.Classes.Galrivan.ExpedicaoVolume)e.Item;

                    var removeu = await ExpedicaoWs.RemoveVolumeExpedicao(_expedicaoGalrivan.IdExpedicao, _expedicaoGalrivan.IdCliente, selItem.IdPreSaidaExpedicaoVolume);

                    if (removeu == false)
                    {
                        Util.ExibeMensagem("Remover Vol.", "Não foi possível remover o volume selecionado!");
                        return;
                    }

                    // On success the rows are reloaded from the service instead of the tapped row
                    // being removed locally.
                    Util.ExibeMensagem("Remover Vol.", "Volume removido com sucesso!");
                    _txtEan.Text = "";
                    Listar();
                    await Task.Delay(600);
                    _txtEan.Focus();
                }
            };

            var scrollView = new ScrollView()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView
            };


            var itemsStack = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    strEan,
                    layoutAdicionar,
                    scrollView
                }
            };

            // Not awaited, so the page first shows the empty _lista, and the rows appear when the
            // detail call finishes.
            Listar();

            Content = itemsStack;
        }

        /// <summary>
        /// Reloads the expedition from ExpedicaoWs.Detalhe and shows its ListaExpedicaoVolume.
        /// Callers do not await it, so they continue before the reload ends.
        /// </summary>
        async private void Listar()
        {
            try
            {
                _expedicaoGalrivan = await ExpedicaoWs.Detalhe(_expedicaoGalrivan.IdExpedicao);

                // If the detail's ListaExpedicaoVolume is null, this constructor throws and the
                // catch below shows the message. The previous rows stay bound, although
                // _expedicaoGalrivan has already been replaced.
                _lista = new ObservableCollection<AppWms.Classes.Galrivan.ExpedicaoVolume>(_expedicaoGalrivan.ListaExpedicaoVolume);
                _listView.ItemsSource = _lista;
            }
            catch (Exception ex)
            {
                // An async void method cannot pass errors to the caller, so the error is shown
                // here.
                Util.ExibeMensagem("Erro", ex.Message);
            }
        }

        /// <summary>
        /// Returning true marks the back press as handled, so the hardware back button never leaves
        /// this page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // After 600 ms the entry gets focus, but only when it holds no text.
            await Task.Delay(600);

            if (String.IsNullOrEmpty(_txtEan.Text))
            {
                _txtEan.Focus();
            }
        }

        /// <summary>
        /// Checks the entry text, sends it as a volume number to InsereVolumeExpedicao and reloads
        /// the list on success. Null or whitespace-only text does nothing at all, not even a
        /// message.
        /// </summary>
        async private void AdicionarVolume()
        {
            if (!String.IsNullOrWhiteSpace(_txtEan.Text))
            {
                // Trim drops the surrounding whitespace and Replace drops inner line feeds, so
                // "12\n34 " becomes "1234".
                string codigoBarras = _txtEan.Text.Trim().Replace("\n", "");

                if (!String.IsNullOrWhiteSpace(codigoBarras))
                {
                    try
                    {
                        // Non-numeric codes such as CODE_39 or QR contents, and numbers past the
                        // int range such as a 13-digit EAN, are refused before reaching the service.
                        if (Util.IsNumericInteiroPositivo(codigoBarras) == false || !int.TryParse(codigoBarras, out int codVolume))
                        {
                            Util.ExibeMensagem("Código de Barras", "Código de barras " + codigoBarras + " inválido");

                            _txtEan.Text = "";
                            await Task.Delay(600);
                            _txtEan.Focus();
                            return;
                        }

                        // The service answers with a string. Empty or null means the volume was
                        // added; any other text is shown to the user, the entry is cleared and the
                        // list is not reloaded.
                        var retorno = await ExpedicaoWs.InsereVolumeExpedicao(_expedicaoGalrivan.IdExpedicao, _expedicaoGalrivan.IdCliente, codVolume);

                        if (!String.IsNullOrEmpty(retorno))
                        {
                            Util.ExibeMensagem("Código de Barras", retorno);

                            _txtEan.Text = "";
                            await Task.Delay(600);
                            _txtEan.Focus();
                            return;
                        }

                        _txtEan.Text = "";

                        // Not awaited, so focus can return after the delay while the reload is
                        // still running.
                        Listar();

                        await Task.Delay(600);
                        _txtEan.Focus();
                    }
                    catch (Exception ex)
                    {
                        // Both branches only show the message, under different titles. Neither
                        // clears the entry, so the code stays in place for another try.
                        if(ex.Message.Contains("Analise: Inconsistência de EAN"))
                        {
                            Util.ExibeMensagem("Análise", ex.Message);
                            return;
                        }

                        Util.ExibeMensagem("Erro", ex.Message);
                    }
                }
            }
        }
    }
}
