/*
 * Collects a driver's identity document, full name and drawn signature for one romaneio, sends
 * them to be saved, and can then finalize the romaneio. The constructor builds the layout and
 * wires the handlers. The list button fetches the drivers for the romaneio's carrier and fills
 * both entries from the chosen one. The save button runs SalvarAssinaturaAsync, which checks the
 * three inputs, renders the signature as a PNG stream and sends it with the two texts. The
 * handlers share the two ids and the entry and pad fields, and they leave the page by pushing a
 * new page rather than popping.
 */
using FenreNix.Ws;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FenreNix.Paginas.Romaneio
{
    public class RomaneioAssinaturaMotoristaPage : ContentPage
    {
        /// <summary>
        /// Used for the driver lookup, the save call and finalization, and passed to the detail
        /// page pushed afterwards.
        /// </summary>
        private int _idRomaneio;
        private int _idEnderecoExpedicao;
        private Entry _documentoMotorista;
        private Entry _nomeMotorista;
        private SignaturePad.Forms.SignaturePadView assinatura;

        public RomaneioAssinaturaMotoristaPage(int idRomaneio, int idEnderecoExpedicao)
        {
            // The default back arrow is hidden, so the only way back is the toolbar item below,
            // which pushes a fresh detail page.
            NavigationPage.SetHasBackButton(this, false);

            var toolButton = new ToolbarItem
            {
                Text = "Voltar",
                Order = ToolbarItemOrder.Primary,
            };
            toolButton.Clicked += async (sender, e) =>
            {
                // The lambda reads the fields, which are set later in this constructor and so are
                // filled before any click can run.
                await Navigation.PushAsync(new RomaneioDetalhePage(_idRomaneio, _idEnderecoExpedicao));
            };
            ToolbarItems.Add(toolButton);

            _idRomaneio = idRomaneio;
            _idEnderecoExpedicao = idEnderecoExpedicao;
            this.Title = "Assinatura do Motorista";

            this.BackgroundImageSource = "fundo.png";

            this._documentoMotorista = new Entry
            {
                Placeholder = "Digite RG, CPF ou CNH",
                PlaceholderColor = Color.WhiteSmoke,
                TextColor = Color.White
            };

            this._nomeMotorista = new Entry
            {
                Placeholder = "Digite o nome completo",
                PlaceholderColor = Color.WhiteSmoke,
                TextColor = Color.White
            };

            assinatura = new SignaturePad.Forms.SignaturePadView
            {
                HeightRequest = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density / 1.25,
                CaptionText = "Assinatura",
                CaptionFontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                ClearText = "Limpar",
                StrokeColor = Color.Black,
            };

            var btnBuscaMotorista = new Button
            {
                Text = "Salvar",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var btnListaMotorista = new Button
            {
                ImageSource = "menu.png",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.End
            };

            btnListaMotorista.Clicked += async (c, e) =>
            {
                try
                {
                    // Obtém os dados das pessoas.
                    var listaMotorista = await new TransportadoraWs().ObtemListaMotoristaPorTransportadoraRomaneioAsync(_idRomaneio);

                    // With no drivers the user is told and no action sheet is shown.
                    if (listaMotorista.Count == 0)
                    {
                        await this.DisplayAlert("Motoristas não encontrados.", "Não foi encontrado mostoristas para a transportadora informada no Romaneio.", "Ok");
                        return;
                    }

                    var listaDescricao = new System.Collections.Generic.List<string>();
                    for (var i = 0; i < listaMotorista.Count; i++)
                    {
                        // Each option reads "id - name", with names longer than 20 characters cut
                        // to their first 20; the id prefix is what gets parsed back after the
                        // choice.
                        listaDescricao.Add($"{listaMotorista[i].IdMotorista} - {(listaMotorista[i].Nome.Length > 20 ? listaMotorista[i].Nome.Substring(0, 20) : listaMotorista[i].Nome)}");
                    }

                    string action = await this.DisplayActionSheet("Selecione o motorista:", "Cancelar", "", listaDescricao.ToArray());
                    // Cancelling returns the cancel text, which has no " -", so the handler stops
                    // without touching the entries.
                    if (string.IsNullOrEmpty(action) || action.IndexOf(" -") < 0)
                    {
                        return;
                    }
                    // The text before the first " -" is the id; an option "15 - ABC" gives 15,
                    // which is matched against the fetched list.
                    var motorista = listaMotorista.Where(x => x.IdMotorista == Convert.ToInt32(action.Substring(0, action.IndexOf(" -")))).SingleOrDefault();

                    // The entries get the stored document and the full name, not the truncated
                    // text shown in the sheet.
                    this._documentoMotorista.Text = motorista.Cadastro;
                    this._nomeMotorista.Text = motorista.Nome;
                }
                catch (Exception ex)
                {
                    // Any failure in the lookup or parsing is shown as an alert instead of
                    // escaping the event handler.
                    await this.DisplayAlert("Erro", ex.Message, "Ok");
                }
            };

            btnBuscaMotorista.Clicked += async (sender, e) =>
            {
                // A false result means SalvarAssinaturaAsync has already shown its own message, so
                // nothing else happens here.
                var result = await SalvarAssinaturaAsync();

                if (result)
                {
                    await this.DisplayAlert("Sucesso", "Assinatura salva com sucesso!", "OK");
                    if (await this.DisplayAlert("Aviso", "Deseja finalizar o romaneio?", "Sim", "Não")) {
                        // Finalization runs only after the signature is saved and the user answers
                        // "Sim".
                        if (await Util.FinalizarRomaneio(_idRomaneio)) {
                            await this.DisplayAlert("Sucesso", "Romaneio finalizado com sucesso", "OK");
                            await Navigation.PushAsync(new RomaneioListaPage());
                        }
                        else
                        {
                            await this.DisplayAlert("Erro", "Não foi possível finalizar o romaneio.", "OK");
                            // Both a failed finalization and a "Não" answer lead back to the
                            // romaneio's detail page.
                            await Navigation.PushAsync(new RomaneioDetalhePage(_idRomaneio, _idEnderecoExpedicao));
                        }
                    }
                    else
                    {
                        await Navigation.PushAsync(new RomaneioDetalhePage(_idRomaneio, _idEnderecoExpedicao));
                    }
                }
            };

            // The document entry and the list button share one row, with the button fixed at 80
            // units on the right.
            var buscaMotoristaLayout = new StackLayout
            {
                Spacing = 10,
                Orientation = StackOrientation.Horizontal,
                Children = {
                    this._documentoMotorista,
                    btnListaMotorista
                }
            };

            var content = new StackLayout
            {
                Margin = new Thickness(20),
                Spacing = 10,
                Children = {
                    buscaMotoristaLayout,
                    this._nomeMotorista,
                    this.assinatura,
                    btnBuscaMotorista,
                }
            };

            this.Content = content;
        }

        private async Task<Boolean> SalvarAssinaturaAsync()
        {
            // The checks run in order and stop at the first empty field, so only one error is
            // shown at a time.
            if (string.IsNullOrWhiteSpace(this._documentoMotorista.Text))
            {
                await this.DisplayAlert("Erro", "O campo Documento é obrigatório.", "OK");
                return false;
            }

            if (string.IsNullOrWhiteSpace(this._nomeMotorista.Text))
            {
                await this.DisplayAlert("Erro", "O Nome do Motorista é obrigatório.", "OK");
                return false;
            }

            if (this.assinatura.IsBlank)
            {
                await this.DisplayAlert("Erro", "A assinatura é obrigatória.", "OK");
                return false;
            }

            var documentoMotorista = this._documentoMotorista.Text;
            var nomeMotorista = this._nomeMotorista.Text;

            // The drawing is rendered as a PNG with a black stroke on a white background before it
            // is uploaded.
            var assinaturaMotorista = await assinatura.GetImageStreamAsync(SignaturePad.Forms.SignatureImageFormat.Png, Color.Black, Color.White, true, true);

            // Only an explicit true from the save call counts as success.
            if (await AssinaturaMotoristaWs.SalvarImagemAssinaturaMotorista(_idRomaneio, assinaturaMotorista, documentoMotorista, nomeMotorista) == true)
            {
                return true;
            }

            // The failure message is not awaited, and returning false makes the caller skip the
            // finalization prompt.
            Util.ExibeMensagem("Romaneio", "Não foi possível gravar a assinatura!");
            return false;
        }
    }
}
