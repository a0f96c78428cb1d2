/*
 * Shows the products stored at a warehouse position, looked up by a code the user types or scans.
 * Pressing return in the entry or tapping OK calls ListarAsync. The camera button opens a ZXing
 * scanner page, and a scan only fills the entry, so a lookup still needs OK or return. ListarAsync
 * parses the code as an integer, queries the web service on a worker task, rebinds the list, then
 * clears and refocuses the entry for the next code. The scanPage field is shared between the
 * camera handler and the scanner's torch and result callbacks.
 */
using FenreNix;
using FenreNix.Ws;
using AppWms.Classes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;


namespace AppWms.Paginas
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class IdentificacaoPosicaoPalletPage : ContentPage
    {
        /// <summary>
        /// Recreated on every camera tap, so the torch and result callbacks always act on the most
        /// recently pushed scanner page.
        /// </summary>
        private ZXingScannerPage scanPage;
        private Entry txtCodigoEndereco;
        private Button btnCamera;
        private ObservableCollection<Produto> _lista;
        private ListView _listView;
              
        public IdentificacaoPosicaoPalletPage()
        {
            Title = "Identificação de Posição";

            //Menu
            var mi = new ToolbarItem { Text = "Menu", Order = ToolbarItemOrder.Secondary };
            // Replaces the application's main page with a new navigation root instead of popping,
            // so this page and its back stack are discarded.
            mi.Clicked += (sender, e) => VoltarMenu();          
            ToolbarItems.Add(mi); 

            txtCodigoEndereco = new Entry()
            {
                FontSize = 22,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "Código Endereço",
                PlaceholderColor = Color.Gray
            };
            // Completed is raised by the keyboard's return key, not by setting Text in code, so a
            // scanned code does not trigger a lookup here.
            txtCodigoEndereco.Completed += (object sender, EventArgs e) =>
            {
                if (string.IsNullOrEmpty(txtCodigoEndereco.Text)) { return; }
                ListarAsync(txtCodigoEndereco.Text);
            };            

            btnCamera = new Button()
            {
                ImageSource = (FileImageSource)"camera.png",             
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End,                
            };

            btnCamera.Clicked += async (object c, EventArgs e) =>
            {
                try
                {
                    var customLayout = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                    };
                    var torchButton = new Button { Text = "Ligar Lanterna" };
                    // The torch callback reads the scanPage field, which is assigned below before
                    // the page is pushed, so it is never null when the button can be tapped.
                    torchButton.Clicked += (object r, EventArgs t) =>
                    {
                        scanPage.ToggleTorch();
                    };

                    // Only these four symbologies are decoded; barcodes in any other format are
                    // ignored by the scanner.
                    var options = new MobileBarcodeScanningOptions
                    {
                        PossibleFormats = new List<ZXing.BarcodeFormat>
                        {
                            ZXing.BarcodeFormat.EAN_13, ZXing.BarcodeFormat.CODE_128, ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.CODE_39
                        }
                    };
                    customLayout.Children.Add(torchButton);

                    scanPage = new ZXingScannerPage(options, customLayout);
                    scanPage.OnScanResult += result =>
                    {
                        // Stop analysis until we navigate away so we don't keep reading barcodes
                        scanPage.IsScanning = false;

                        // UI work is posted to the main thread because the page and the Entry must
                        // be changed there. Popping the scanner makes this page reappear, and
                        // OnAppearing then refocuses the entry.
                        Device.BeginInvokeOnMainThread(() =>
                        {                        
                            Navigation.PopAsync();
                            txtCodigoEndereco.Text = result.Text;
                        });
                    };

                    await Navigation.PushAsync(scanPage);
                }//try
                catch (Exception ex)
                {
                    // Any failure while building or pushing the scanner page is shown as an alert
                    // instead of escaping the async event handler.
                    await DisplayAlert("Erro", ex.Message, "Sim", "Não");
                }

            };//btnCamera.Clicked

            var btnprocura = new Button()
            {
                Text = "OK",
                WidthRequest = 100,
                HorizontalOptions = LayoutOptions.End
            };
            btnprocura.Clicked += (object sender, EventArgs e) =>
            {
                if (string.IsNullOrEmpty(txtCodigoEndereco.Text)) { return; }
                if (txtCodigoEndereco.Text != "")
                {
                    ListarAsync(txtCodigoEndereco.Text);
                }
            };

            var h1 = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                WidthRequest = 400,
                Children = { btnCamera, btnprocura },
            };

            // Each row stacks five labels bound by property name to a Produto. A misspelled name
            // fails silently and leaves its label blank. The lote label is hidden whenever its
            // visibility property is false.
            _listView = new ListView()
            {
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {
                    var produto = new Label
                    {
                       
                    };
                   
                    produto.SetBinding(Label.TextProperty, "ProdutoApres");
                    produto.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                 

                    var lote = new Label();
                    
                    lote.SetBinding(Label.TextProperty, "LoteValidadeApres");
                    lote.SetBinding(IsVisibleProperty, "LoteValidadeVisibleApress");
                    lote.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    var ean = new Label();

                    ean.SetBinding(Label.TextProperty, "EanApres");
                    ean.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
 
                    
                    var estoque = new Label();
            
                    estoque.SetBinding(Label.TextProperty, "SaldoReservacoNfApres");
                    estoque.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));

                    
                    var cliente = new Label();
            
                    cliente.SetBinding(Label.TextProperty, "ClienteApres");
                    cliente.FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label));
                 
                    return new ViewCell
                    {
                        View = new StackLayout
                        {
                            Padding = new Thickness(0, 5),
                            Orientation = StackOrientation.Vertical,
                            Children =
                                  {
                                   produto,ean,lote,estoque,cliente},
                        }
                    };
                })
            };
           
            _listView.ItemTapped += async (object sender, ItemTappedEventArgs e) =>
            {
            };
            var scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _listView,
            };            

            var lblDetalhes = new Label
            {
                Text = "Produtos Armazenados",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
            };

            Content = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    txtCodigoEndereco,h1,lblDetalhes,scrollView                            
                }
            };            
        }

        /// <summary>
        /// Callers start this without awaiting it. Both callers already reject null or empty text,
        /// and a null code would still only make int.Parse throw inside the try below.
        /// </summary>
        private async void ListarAsync(string codigoEndereco)
        {
            if (codigoEndereco == "") { return; }

            List<Produto> listaProduto = new List<Produto>();

            // Runs the web service call on a worker task and awaits it, so the UI thread stays
            // responsive until the position's products arrive. int.Parse throws on non-numeric or
            // out-of-range input, so codes must be plain integers; any failure is shown as an alert.
            try
            {
                listaProduto = await Task.Run(() => EnderecamentoWs.ListaProdutoPorEnderecamentoGalrivan(int.Parse(codigoEndereco)));
            }
            catch (Exception ex)
            {
                // The early return leaves the previous results and the typed code unchanged, so
                // the user can correct the code and retry.
                await DisplayAlert("Erro", ex.Message, "OK");
                return;
            }

            // A new collection replaces the list's source on each lookup, so results from an
            // earlier position are never mixed in.
            _lista = new ObservableCollection<Produto>(listaProduto);
            _listView.ItemsSource = _lista;

            // This message must run before the entry is cleared below, because it quotes the code
            // still held in the entry's Text.
            if (listaProduto.Count == 0) { Util.ExibeMensagem("Posição", "Não há produtos armazenados nessa posição no código " + txtCodigoEndereco.Text); }
            
            // Clearing the entry and refocusing it after a short pause readies the page for the
            // next code without touching the list just shown.
            txtCodigoEndereco.Text = "";
            await Task.Delay(600);
            txtCodigoEndereco.Focus();
        }


        //Sempre Foca no Codigo Endereco 
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on first display and again each time the page comes back into view, such as
            // after the scanner page is popped.
            txtCodigoEndereco.Focus();
        }

        //Voltar Menu
        private void VoltarMenu() { App.Current.MainPage = new NavigationPage(new MainPage()); }

    }
}
