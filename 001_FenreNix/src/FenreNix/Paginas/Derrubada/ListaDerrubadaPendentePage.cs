/*
 * Shows the pending derrubadas handed to the constructor as tappable rows. The user opens one by
 * tapping its row, typing its number or a 44-character access key, or scanning a barcode. Each
 * row's visible label holds "Id     NomeCliente - TipoCliente", and a hidden label holds
 * IdCliente. The search and the tap handlers both parse the code and client name back out of that
 * text. Scanning fills the entry and raises Completed, so typed and scanned input share one lookup
 * path. Opening a derrubada needs App.Logado; it loads the summary, calls two update services,
 * then pushes DerrubadaResumoPage.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing;
using ZXing.Net.Mobile.Forms;
using FenreNix.Classes.Bribeza;
using FenreNix.Ws;
using AppWms.Paginas.Outros;

namespace FenreNix.Paginas.Derrubada
{
    public class ListaDerrubadaPendentePage : ContentPage
    {
        /// <summary>
        /// Kept as a field rather than a local because OnAppearing focuses it, besides the scanner
        /// callback and the Completed handler that write and read it.
        /// </summary>
        Entry _txtEntry;
        /// <summary>
        /// Returning true swallows the hardware back button. The toolbar back button is also hidden
        /// in the constructor, so the page is left only through the Menu item or the pages it
        /// pushes.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }
        public ListaDerrubadaPendentePage(List<DerrubadaPendente> lista)
        {
            NavigationPage.SetHasBackButton(this, false);
            Title = "DERRUBADAS PENDENTES";
            BackgroundColor = Color.White;

            var itemMenu = new ToolbarItem();
            itemMenu.Text = "Menu";
            itemMenu.Order = ToolbarItemOrder.Primary;
            itemMenu.Clicked += async (sender, e) =>
            {
                // Menu pushes a new MainPage on top of this one rather than popping back to an
                // earlier page.
                await Navigation.PushAsync(new MainPage());
            };
            ToolbarItems.Add(itemMenu);

            // Accepts either a derrubada number or a 44-character access key; the Completed
            // handler tells them apart by length.
            _txtEntry = new Entry
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)),
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.Fill,
                Placeholder = "Chave de Acesso/Número Derrubada",
                PlaceholderColor = Color.FromHex("#D3D3D3"),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            Frame frameEntryNomeCliente = new Frame
            {
                BackgroundColor = Color.White,
                CornerRadius = 15,
                Padding = 5,
                BorderColor = Color.Transparent,
                Content = _txtEntry
            };
            Image imageScan = new Image
            {
                Scale = 0.9,
                Source = "cameraFundoBranco.png",
                GestureRecognizers =
                {
                    new TapGestureRecognizer {
                        // Each tap builds a fresh scanner page, with an overlay that holds a torch
                        // button.
                        Command = new Command( async () =>  {

                            StackLayout containerBotao = new StackLayout{ HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand  };
                            Button lanterna = new Button { Text="Ligar Lanterna" };

                            // Only these four symbologies are decoded; other barcode types are not
                            // reported.
                            var options = new ZXing.Mobile.MobileBarcodeScanningOptions
                            {
                                PossibleFormats = new List<ZXing.BarcodeFormat>()
                                {
                                    BarcodeFormat.EAN_13, BarcodeFormat.CODE_128,BarcodeFormat.QR_CODE,BarcodeFormat.CODE_39
                                }
                            };

                            containerBotao.Children.Add(lanterna);
                            // containerBotao is passed as the overlay, so the torch button is
                            // drawn over the camera view and can toggle the torch on this same
                            // scanner page.
                            ZXingScannerPage scanPage = new ZXingScannerPage(options, containerBotao);

                            lanterna.Clicked += (c, e) => {
                                    scanPage.ToggleTorch();
                            };

                            scanPage.OnScanResult += (result) => {

                                // Stopping the scan first keeps further results from firing while
                                // the page closes. The navigation and entry changes are then
                                // posted to the main thread.
                                scanPage.IsScanning = false;
                                Device.BeginInvokeOnMainThread(() =>
                                {

                                    Navigation.PopAsync();
                                    // Leading zeros are removed so a padded code matches the Id
                                    // shown in the rows, e.g. "000123" becomes "123". An all-zero
                                    // result becomes empty, and the Completed handler ignores it.
                                    string resultado = result.Text.TrimStart(new Char[] { '0' });

                                    // Setting Text and raising Completed performs the lookup
                                    // exactly as if the code had been typed and confirmed.
                                    _txtEntry.Text = resultado;
                                    _txtEntry.SendCompleted();
                                });
                            };
                            // A failure to open the scanner page is shown in an alert instead of
                            // escaping the command.
                            try
                            {
                                await Navigation.PushAsync(scanPage);
                            }
                            catch (Exception err)
                            {
                                await DisplayAlert("Erro", err.Message, "Ok");
                            }
                        }),
                    },
                }
            };
            Grid gridFiltro = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition{ Height = new GridLength(1, GridUnitType.Star) },

                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(),
                    new ColumnDefinition()
                }
            };
            // The entry frame is placed across column positions 0 to 4 and the camera icon at
            // position 5, both in the single row.
            gridFiltro.Children.Add(frameEntryNomeCliente, 0, 5, 0, 1);
            gridFiltro.Children.Add(imageScan, 5, 6, 0, 1);
            Frame frameGrid = new Frame
            {
                Padding = 5,
                BorderColor = Color.LightGray,
                BackgroundColor = Color.Transparent,
                CornerRadius = 10,
                HasShadow = true,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout
                {
                    Children = 
                    {
                       gridFiltro
                    }
                }
                
            };
            // Holds one Frame per pending derrubada. The Completed handler reads the children back
            // by position, so each child must stay a Frame whose StackLayout has the visible label
            // first and the hidden IdCliente label second.
            StackLayout scrollDerrubadaPendente = new StackLayout
            {
            };
            _txtEntry.Completed += async (sender, e) =>
            {
                var chave = _txtEntry.Text;
                ulong codDerrubada = 0;
                // The lookup runs only when the entry is completed, so each keystroke while
                // typing does not start one; text under five characters, or only blanks, is ignored.
                if (!string.IsNullOrWhiteSpace(chave) && (chave.Length >= 5))
                {
                    // A 44-character value is treated as an access key and resolved to a derrubada
                    // code by the web service. A result of 0 means not found; the handler then
                    // returns early and leaves the text in the entry.
                    if (chave.Length == 44)
                    {
                        codDerrubada = await DerrubadaWs.ProcuraCodDerrubadaPelaChaveAcesso(chave);
                        if (codDerrubada == 0)
                        {
                            Util.ExibeMensagem("Derrubada não encontrada", "Chave de acesso não localizada em nenhuma derrubada da lista.");
                            return;
                        }
                    }
                    else
                    {
                        // Any other length is taken as the derrubada number itself, with leading
                        // zeros removed as in the scan path.
                        chave = chave.TrimStart(new Char[] { '0' });
                    }
                    // Set to the resolved code when the key lookup succeeded, otherwise to the
                    // typed number; e.g. a key resolving to 4521 searches for "4521".
                    string DerrubadaBusca = "";
                    if (codDerrubada > 0)
                    {
                        DerrubadaBusca = codDerrubada.ToString();
                    }
                    else
                    {
                        DerrubadaBusca = chave;
                    }
                    int existe = 0;
                    // Each row's code is the text before the five-space gap, e.g. "123     JOAO -
                    // VAREJO" gives "123". The loop does not stop at a match, so every row with
                    // that code is handled.
                    for (int i = 0; i < scrollDerrubadaPendente.Children.Count; i++)
                    {
                        Label derrubada = ((StackLayout)((Frame)scrollDerrubadaPendente.Children[i]).Content).Children[0] as Label;
                        Label idCliente = ((StackLayout)((Frame)scrollDerrubadaPendente.Children[i]).Content).Children[1] as Label;
                        string derrubadaCod = derrubada.Text.Substring(0, derrubada.Text.IndexOf("     ")).Trim();
                        if (derrubadaCod == DerrubadaBusca)
                        {
                            existe = 1;
                            // Without a logged user, the login page is pushed and the derrubada is
                            // not opened. Since existe is already 1, no not-found message follows.
                            if (App.Logado == null)
                            {
                                await Navigation.PushAsync(new LoginPagePage());
                            }
                            else
                            {
                                // For "123     JOAO SILVA - VAREJO", the first space is at 3 and "
                                // -" at 18. The next space from 20 is at 20, so the first
                                // Substring is empty. The second takes 14 characters from 4, "
                                // JOAO SILVA", which TrimStart turns into "JOAO SILVA".
                                int separadorEsuario = derrubada.Text.IndexOf(' ');
                                int separadorClienteI = derrubada.Text.IndexOf(" -");
                                int separadorClienteF = derrubada.Text.IndexOf(" ", separadorClienteI + 2) - (separadorClienteI + 2);
                                string clienteNome = derrubada.Text.Substring(separadorClienteI + 2, separadorClienteF) + " " +
                                    derrubada.Text.Substring(separadorEsuario + 1, (separadorClienteI - separadorEsuario) - 1);
                                clienteNome = clienteNome.TrimStart();

                                // The summary is fetched first, then the two update calls run in
                                // order. The resume page is pushed only after all three have
                                // completed.
                                List<DerrubadaResumo> list = await Ws.DerrubadaWs.ListaDerrubadaResumoAsync(int.Parse(derrubadaCod));
                                await DerrubadaWs.AtualizarImpressaoDerrubada(int.Parse(derrubadaCod), 1);
                                await DerrubadaWs.AtualizarStatusDerrubadaPreSaidaItem(0, int.Parse(derrubadaCod), 0);
                                await Navigation.PushAsync(new DerrubadaResumoPage(int.Parse(derrubadaCod), int.Parse(idCliente.Text), clienteNome, list));
                                clienteNome = null;
                                list = null;
                            }
                        }
                    }
                    // existe stays 0 only when no row's code equals DerrubadaBusca.
                    if (existe == 0)
                    {
                        Util.ExibeMensagem("Derrubada não encontrada", "Derrubada não encontrada na lista de pendentes.");
                    }
                    // Clearing the entry does not raise Completed, so no second lookup runs.
                    _txtEntry.Text = "";

                }
            };
            //----------------------------INIT----------------------------//
            atualizaTela();

            //-----------------------------TELA---------------------------------//
            Grid gridFundoNaoImpresso = new Grid();
            // The list area gets a fixed 900 height request; the ScrollView placed inside it is
            // what lets a long list scroll.
            Frame frameFundoNaoImpresso = new Frame
            {
                BorderColor = Color.Transparent,
                BackgroundColor = Color.Transparent,
                Padding = new Thickness(8, 5, 8, 5),
                HeightRequest = 900,
                Content = new Frame
                {
                    Padding = 8,
                    CornerRadius = 10,
                    BackgroundColor = Color.White,
                    Content = gridFundoNaoImpresso
                }
            };
            Frame frameImpressaoGeral = new Frame
            {
                Padding = 3,
                Content = new StackLayout
                {
                    Children =
                    {
                        frameGrid,
                        frameFundoNaoImpresso,
                    }
                }
            };
            // Wraps the row list, which the earlier atualizaTela call has already filled.
            gridFundoNaoImpresso.Children.Add(new ScrollView { Content = scrollDerrubadaPendente }, 0, 0);
            Content = frameImpressaoGeral;

            //-----------------------------METHODS---------------------------------//

            async Task atualizaTela()
            {
                // atualizaTela contains no await, so the call made before the layout is built
                // finishes and the rows exist before the page is shown. Each call rebuilds the
                // rows from lista.
                scrollDerrubadaPendente.Children.Clear();
                // An empty lista leaves the list blank and only shows a message.
                if (lista.Count > 0)
                {
                    scrollDerrubadaPendente.Children.Clear();
                    for (int i = 0; i < lista.Count; i++)
                    {
                        Frame derrubadaFrame = new Frame();
                        // The five spaces and " - " in this text are the separators the search and
                        // tap handlers use to recover the code and client name. Changing this
                        // format requires changing that parsing too.
                        Label derrubada = new Label()
                        {
                            FontSize = 18,
                            TextColor = Color.Black,
                            FontAttributes = FontAttributes.Bold,
                            Text = lista[i].Id + "     " + lista[i].NomeCliente + " - " + lista[i].TipoCliente
                        };
                        // IdCliente is kept in a hidden label and read back as idCliente.Text when
                        // the resume page is opened.
                        Label idCliente = new Label() { IsVisible = false, Text = lista[i].IdCliente.ToString() };
                        derrubadaFrame = new Frame
                        {
                            BorderColor = Color.Black,
                            CornerRadius = 18,

                            BackgroundColor = Color.Transparent,
                            Content = new StackLayout
                            {
                                Children =
                                {
                                    derrubada,
                                    idCliente
                                }
                            }
                        };
                        // The tap handler captures this row's own labels and repeats the open path
                        // of the search: login check, summary fetch, the two updates, then
                        // DerrubadaResumoPage.
                        derrubada.GestureRecognizers.Add(new TapGestureRecognizer
                        {
                            Command = new Command(async () =>
                            {
                                if (App.Logado == null)
                                {
                                    await Navigation.PushAsync(new LoginPagePage());
                                }
                                else
                                {

                                    string derrubadaCod = derrubada.Text.Substring(0, derrubada.Text.IndexOf("     ")).Trim();

                                    int separadorEsuario = derrubada.Text.IndexOf(' ');
                                    int separadorClienteI = derrubada.Text.IndexOf(" -");
                                    int separadorClienteF = derrubada.Text.IndexOf(" ", separadorClienteI + 2) - (separadorClienteI + 2);
                                    string clienteNome = derrubada.Text.Substring(separadorClienteI + 2, separadorClienteF) + " " +
                                        derrubada.Text.Substring(separadorEsuario + 1, (separadorClienteI - separadorEsuario) - 1);
                                    clienteNome = clienteNome.TrimStart();

                                    List<DerrubadaResumo> list = await Ws.DerrubadaWs.ListaDerrubadaResumoAsync(int.Parse(derrubadaCod));
                                    await DerrubadaWs.AtualizarImpressaoDerrubada(int.Parse(derrubadaCod), 1);
                                    await DerrubadaWs.AtualizarStatusDerrubadaPreSaidaItem(0, int.Parse(derrubadaCod), 0);
                                    await Navigation.PushAsync(new DerrubadaResumoPage(int.Parse(derrubadaCod), int.Parse(idCliente.Text), clienteNome, list));
                                    clienteNome = null;
                                    list = null;
                                }
                            }),
                        });
                        scrollDerrubadaPendente.Children.Add(derrubadaFrame);

                    }
                }
                else
                {
                    Util.ExibeMensagem("Lista de Derrubada Pendente", "No momento não existem derrubadas pendentes de separação.");
                }


            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Focusing the entry on every appearance, including a return from the resume page,
            // lets the next code be typed or keyed in at once.
            _txtEntry.Focus();
        }
    }
}
