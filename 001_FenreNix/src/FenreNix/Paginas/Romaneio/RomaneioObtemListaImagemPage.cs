/*
 * Lets the user photograph the device camera's images for a romaneio, keeps them in a pending
 * list, shows them with a delete button each, and uploads them one by one when Salvar is tapped.
 * `_listaImagemRomaneio` holds that pending state. `Listar` copies it into the list view after
 * every capture or deletion, so the screen always mirrors the list. A tap on the camera icon first
 * confirms camera permission, then initializes the media plugin, checks for a usable camera and
 * only then takes the photo. After a successful upload run, a chain of dialogs decides among three
 * paths: finalizing through `FinalizaRomaneioAsync`, opening a fresh copy of this page, or pushing
 * the detail page.
 */
using FenreNix.Classes;
using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FenreNix.Paginas.Romaneio
{
    public class RomaneioObtemListaImagemPage : ContentPage
    {
        private ImagemRomaneio _imagem;

        /// <summary>
        /// Photos captured but not yet uploaded, in capture order, which is also upload order.
        /// Entries are found again by their `EnderecoImagem` file path when deleted.
        /// </summary>
        private List<ImagemRomaneio> _listaImagemRomaneio;
        /// <summary>
        /// Rebuilt as a new copy on each `Listar` call, so the list view does not see direct
        /// changes to `_listaImagemRomaneio` until `Listar` runs again.
        /// </summary>
        private ObservableCollection<ImagemRomaneio> _lista;

        private ListView _listView;

        /// <summary>
        /// Kept for the upload, finalize and server calls, and to rebuild the detail page on every
        /// navigation away from here.
        /// </summary>
        private int _idRomaneio;
        private int _idEnderecoExpedicao;

        /// <summary>
        /// Held as a field so the save handler can disable it while uploads are awaited and
        /// re-enable it afterwards.
        /// </summary>
        private Button _btnSalvar;

        public RomaneioObtemListaImagemPage(int idRomaneio, int idEnderecoExpedicao)
        {
            try
            {
                // The system back button is hidden. "Voltar" pushes a new detail page instead of
                // popping, so each return adds a page to the navigation stack.
                NavigationPage.SetHasBackButton(this, false);
                var okContent = new ToolbarItem { Text = "Voltar", Order = ToolbarItemOrder.Primary };
                okContent.Clicked += async (sender, e) =>
                {
                    await Navigation.PushAsync(new RomaneioDetalhePage(_idRomaneio, _idEnderecoExpedicao));
                };
                ToolbarItems.Add(okContent);

                _imagem = new ImagemRomaneio();
                
                _listaImagemRomaneio = new List<ImagemRomaneio>();
                
                _idRomaneio = idRomaneio;
                _idEnderecoExpedicao = idEnderecoExpedicao;

                BackgroundImageSource = "fundo.png";
                Title = "Romaneio: " + idRomaneio;

                new Label { Text = "Imagens do Comprovante", FontSize = 10, FontAttributes = FontAttributes.Bold }.HorizontalOptions = LayoutOptions.Center;

                // `HasUnevenRows` is true, so rows can differ from the nominal 200 height; each
                // row asks for a 200-high image plus a 40-wide delete button.
                _listView = new ListView
                {
                    HasUnevenRows = true,
                    RowHeight = 200,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    ItemTemplate = new DataTemplate(() =>
                    {
                        Image image = new Image();
                        image.SetBinding(Image.SourceProperty, "EnderecoImagem");
                        image.HeightRequest = 200;

                        var imagens = new StackLayout { Spacing = -3, HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children ={image}
                        };

                        var btnExcluir = new ImageButton()
                        {
                            Source = "lixo48.png",
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.Center,
                            HeightRequest = 40,
                            WidthRequest = 40,
                            BackgroundColor = Color.Transparent
                        };

                        // The row's file path travels as the button's `CommandParameter`;
                        // `ExcluirClicked` reads it back to know which pending entry to remove.
                        btnExcluir.SetBinding(ImageButton.CommandParameterProperty, "EnderecoImagem");
                        btnExcluir.Clicked += ExcluirClicked;

                        var col = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions= LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Padding = 5, Children = { imagens, btnExcluir } };

                        return new ViewCell
                        {
                            View = col,
                        };
                    }),
                };

                ScrollView _scrollView = new ScrollView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Content = _listView
                };

                _btnSalvar = new Button()
                {
                    Text = "Salvar",
                    VerticalOptions = LayoutOptions.EndAndExpand,
                };

                // With an empty pending list nothing is uploaded and the button is simply
                // re-enabled. On the first failed upload the loop stops, the button is re-enabled
                // and the list is left as it is, so the user can tap again.
                _btnSalvar.Clicked += async (sender, e) =>
                {
                    try
                    {                 
                        if (_listaImagemRomaneio.Count > 0)
                        {
                            for (int i = 0; i < _listaImagemRomaneio.Count; i++)
                            {
                                // Disabling inside the loop keeps a second tap from starting
                                // another upload run while this one is awaiting the server.
                                _btnSalvar.IsEnabled = false;
                                // Each image is sent as its open stream together with its local
                                // path; a false result counts as failure for the whole run.
                                if (!await Util.UploadImagemRomaneioStreamAsync(idRomaneio, _listaImagemRomaneio[i].Imagem, _listaImagemRomaneio[i].EnderecoImagem))
                                {
                                    _btnSalvar.IsEnabled = true;
                                    Util.ExibeMensagem("Romaneio", "Não foi possível gravar a imagem!");
                                    return;
                                }

                                // Pauses 600 ms after every upload, including the last. For
                                // example, three images add 1.8 s of waiting on top of the
                                // uploads.
                                await Task.Delay(600);
                            }

                            /*pergunta e finaliza romaneio*/
                            await DisplayAlert("Sucesso", "Imagem salva com sucesso", "OK");

                            /*verifica se existe imagem de comprovante ja concluido*/
                            if (await Util.VerificaExisteFotoComprovante(_idRomaneio))
                            {
                                // Reached only when `Util.VerificaExisteFotoComprovante` reports a
                                // proof photo already on record; the user only chooses between
                                // finalizing and going to the detail page.
                                var opcaoComprovante = await DisplayAlert("Aviso", "Gostaria de finalizar o romaneio?", "Sim", "Não");

                                if (opcaoComprovante)
                                {
                                    await FinalizaRomaneioAsync();
                                }
                                else
                                {
                                    await Navigation.PushAsync(new RomaneioDetalhePage(_idRomaneio, _idEnderecoExpedicao));
                                }
                            }
                            else
                            {
                                /*perguntar se deseja adicionar comprovante ou finalizar*/
                                var opcao = await DisplayAlert("Aviso", "Deseja adicionar imagem de comprovante?", "Sim", "Não");

                                // "Sim" opens a new instance of this page, whose pending list
                                // starts empty.
                                if (opcao)
                                {
                                    await Navigation.PushAsync(new RomaneioObtemListaImagemPage(_idRomaneio, _idEnderecoExpedicao));

                                }
                                else
                                {
                                    // Second question, asked only after the user declines to add a
                                    // proof image; "Não" leads back to the detail page without
                                    // finalizing.
                                    var opc = await DisplayAlert("Aviso", "Deseja finalizar o romaneio?", "Sim", "Não");
                                    if (opc)
                                    {
                                        await FinalizaRomaneioAsync();
                                    }
                                    else
                                    {
                                        await Navigation.PushAsync(new RomaneioDetalhePage(_idRomaneio, _idEnderecoExpedicao));
                                    }
                                }
                            }
                           
                        }

                        // Reached after the dialog and navigation flow finishes, and also right
                        // away when there was nothing to upload.
                        _btnSalvar.IsEnabled = true;
                    }
                    catch (Exception ex)
                    {
                        // Any exception from uploads, dialogs or navigation ends up here as a
                        // message.
                        Util.ExibeMensagem("Erro", ex.Message);
                        return;
                    }
                };


                Image imgAdd = new Image()
                {
                    Source = "camera48.png",
                    HeightRequest = 55,
                    WidthRequest = 55
                };

                // The tap runs permission check, optional request, plugin setup, availability
                // check and capture in that order; each stage can end the command early.
                imgAdd.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(async () =>
                    {
                        try
                        {
                            try
                            {
                                var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
                                if (status != PermissionStatus.Granted)
                                {
                                    // `Util.SolicitaAutorizacaoCamera` is asked only when the
                                    // current status is not Granted. A refusal replaces the app's
                                    // whole main page with a new navigation root, discarding this
                                    // page's stack and its pending images.
                                    if (!await Util.SolicitaAutorizacaoCamera())
                                    {
                                        await DisplayAlert("Acesso da Câmera", "Necessário acesso a câmera para capturar a imagem", "OK");
                                        App.Current.MainPage = new NavigationPage(new MainPage());
                                        return;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure while checking or requesting permission stops the
                                // command before the camera is touched.
                                Util.ExibeMensagem("Erro", ex.Message);
                                return;
                            }

                            // Must be awaited before reading `IsCameraAvailable` or
                            // `IsTakePhotoSupported`, which depend on the plugin being
                            // initialized.
                            await CrossMedia.Current.Initialize();

                            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                            {
                                Util.ExibeMensagem("Sem câmera", "Sem câmera disponível");
                                return;
                            }

                            // The name joins the romaneio id with the current time as day, month,
                            // year, hour, minute and second digits with no separators. For id 42
                            // that gives "romaneio_42_" followed by 14 digits and ".jpg".
                            var imagem = new ImagemRomaneio
                            {
                                NomeImagem = "romaneio_" + idRomaneio + "_" + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".jpg"
                            };

                            var mediaOptions = new StoreCameraMediaOptions()
                            {
                                DefaultCamera = CameraDevice.Rear,
                                Directory = "ddstmsocorrencia",
                                Name = imagem.NomeImagem,
                                PhotoSize = PhotoSize.Small
                            };

                            // Returns null when no photo is produced, for example when the user
                            // cancels; then nothing is added.
                            var file = await CrossMedia.Current.TakePhotoAsync(mediaOptions);

                            if (file != null)
                            {
                                // The display source opens a fresh stream from the file each time
                                // the image needs it, separate from the stream kept for upload.
                                imagem.ImagemRomaneioApres.Source = ImageSource.FromStream(() => { return file.GetStream(); });

                                // `Imagem` keeps a stream for the later upload. `EnderecoImagem`
                                // keeps the file path used for the row binding, the delete lookup
                                // and the upload call.
                                imagem.Imagem = file.GetStream();
                                imagem.EnderecoImagem = file.Path;

                                _listaImagemRomaneio.Add(imagem);

                                file.Dispose();
                                // Refreshes the list view so the new photo appears as the last
                                // row.
                                Listar();

                                imagem = null;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Util.ExibeMensagem("Erro", ex.Message);
                        }

                    })
                });

                Content = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(10, 10, 10, 20),
                    
                    Spacing = 25,
                    Children =
                    {
                        new StackLayout
                        {
                            Padding = 10,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Spacing = 30,
                            Children =
                            {
                                imgAdd,
                                _scrollView,
                                _btnSalvar
                            }
                        }                      
                    }

                };
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Wraps a snapshot of the pending list in a new `ObservableCollection` and assigns it as
        /// `ItemsSource`, so the whole list is re-rendered on every call. It is called after each
        /// capture and deletion.
        /// </summary>
        private IEnumerable<ImagemRomaneio> Listar()
        {
            try
            {
                _lista = new ObservableCollection<ImagemRomaneio>(_listaImagemRomaneio);

                var itemsSource = _lista; ;

                _listView.ItemsSource = itemsSource;

                return itemsSource; 
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Sends the request with the romaneio id and the logged user's code, blocking until the
        /// response string arrives. A response that contains "Erro=" after its first character is
        /// read as a JSON string and shown with the "Erro=&gt;" prefix stripped. For example,
        /// `"Erro=&gt;x"` in quotes has the marker at index 1 and shows "x". Any other response is
        /// read as a bool. The method returns false on an error reply, on a false reply or on an
        /// exception.
        /// </summary>
        private bool AualizaUsuarioExpedicao()
        {
            bool retorno = false;
            try
            {
                string acao = "Romaneio/AtualizaUsuarioExpedicao?idRomaneio=" + _idRomaneio + "&idUsuario=" + App.Logado.CodUsuario;
                string resultado = "";

                // The request runs on a started task and `Wait` blocks the caller until
                // `resultado` has been assigned inside it.
                Task task = new Task(() =>
               {
                   resultado = Util.SendRequest(acao, App.UrlPrincipal, App.UrlPorta).Result;

               });

                task.Start();
                task.Wait();

                if (resultado.IndexOf("Erro=") > 0)
                {
                    var result1 = JsonConvert.DeserializeObject<string>(resultado);
                    Util.ExibeMensagem("Alerta", result1.Replace("Erro=>", ""));
                    return retorno;
                }

                retorno = JsonConvert.DeserializeObject<bool>(resultado);

                if (!retorno)
                {
                    Util.ExibeMensagem("Romaneio", "Não foi possível cadastrar o romaneio.");
                    return retorno;
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Romaneio", "Não foi possível cadastrar o romaneio." + ex.Message);
            }

            return retorno;
        }

        /// <summary>
        /// Calls `Util.FinalizarRomaneio` and reports success or failure; either way it then pushes
        /// the detail page.
        /// </summary>
        private async Task FinalizaRomaneioAsync()
        {
            bool retorno = await Util.FinalizarRomaneio(_idRomaneio);

            if (retorno)
            {
                await DisplayAlert("Sucesso", "Romaneio finalizado com sucesso", "OK");
            }
            else
            {
                await DisplayAlert("Erro", "Não foi possível finalizar o romaneio.", "OK");
            }

            /*navega*/
            await Navigation.PushAsync(new RomaneioDetalhePage(_idRomaneio, _idEnderecoExpedicao));
        }

        /// <summary>
        /// Removes only the first pending entry whose path equals the button's parameter, deletes
        /// that file from storage and refreshes the list. If no entry matches, nothing changes.
        /// </summary>
        public void ExcluirClicked(object sender, EventArgs e)
        {
            var path = (string)((ImageButton)sender).CommandParameter;

            if (_listaImagemRomaneio.Count > 0)
            {
                for (int i = 0; i < _listaImagemRomaneio.Count; i++)
                {
                    if (_listaImagemRomaneio[i].EnderecoImagem == path)
                    {
                        _listaImagemRomaneio.RemoveAt(i);

                        /*deleta fisicamente da memória*/
                        try
                        {
                            // If deleting the file fails, the entry stays removed from the list;
                            // only a message reports the failure.
                            System.IO.File.Delete(path);
                        }
                        catch (Exception ex)
                        {
                            Util.ExibeMensagem("Deletar Mensagem", ex.Message);
                        }

                        Listar();
                        return;
                    }
                }
            }
        }

    }
}
