/*
 * Creates a shipping expedition for a pre-saida reached from either the separation flow or the
 * blind-check flow, asking only for the expected shipping date. Save validates the date and
 * creates the expedition for the pre-saida's client. It then attaches the pre-saida's volumes by
 * its SaidaCodigo, deleting the expedition again if that attach fails. The separacao flag chosen
 * at construction decides which pending list both Voltar and a completed save navigate to.
 */
using FenreNix.Ws;
using AppWms.Classes.Galrivan;
using AppWms.Paginas.PreSaida;
using AppWms.Paginas.PreSaida.ConferenciaCega;
using AppWms.Paginas.PreSaida.Separacao;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FenreNix.Paginas.Expedicao
{
    public class AdicionarExpedicaoViaSeparacaoConferenciaPage : ContentPage
    {
        /// <summary>
        /// preSaidaGalrivan supplies the client id and SaidaCodigo used on save; separacao is true
        /// when called from separation and false when called from blind check.
        /// </summary>
        public AdicionarExpedicaoViaSeparacaoConferenciaPage(PreSaidaGalrivan preSaidaGalrivan, bool separacao)
        {
            Title = "Adic. Expedição ";

            _separacao = separacao;
            _preSaidaGalrivan = preSaidaGalrivan;

            var toolbarItemVoltar = new ToolbarItem
            {
                Text = "Voltar",
                Order = ToolbarItemOrder.Primary,

            };

            // Like saving, going back pushes a freshly loaded pending list for the originating
            // flow instead of popping; the separation list is requested with both arguments zero.
            toolbarItemVoltar.Clicked += async (sender, e) =>
            {
                if (_separacao)
                {
                    var lstPreSaida = await FenreNix.Ws.PreSaidaSeparacaoWs.ListaPreSaidaPendenteSepacaoAsync(0, 0);

                    await Navigation.PushAsync(new AppWms.Paginas.PreSaida.Separacao.ListaPreSaidaSeparacaoGalrivanPage(lstPreSaida));
                }
                else
                {
                    var lstPreSaida = await FenreNix.Ws.PreSaidaConferenciaCegaWs.ListaPreSaidaPendenteConferenciaCegaAsync();

                    await Navigation.PushAsync(new AppWms.Paginas.PreSaida.ConferenciaCega.ListaPreSaidaConferenciaCegaPage(lstPreSaida));
                }
            };

            ToolbarItems.Add(toolbarItemVoltar);

            // Prefilled with today's date in the dd/MM/yyyy form the mask expects.
            _txtValidade = new Xamarin.Forms.MaskedEntry.MaskedEntry
            {
                Mask = "XX/XX/XXXX",
                Keyboard = Keyboard.Numeric,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Placeholder = "Prev. Embarque",
                Text = DateTime.Now.Date.ToString("dd/MM/yyyy")
            };

            Button btnIncluirExpedicao = new Button
            {
                Text = "Salvar",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // There is no barcode step here: after the two date checks and confirmation, the
            // client comes straight from the pre-saida.
            btnIncluirExpedicao.Clicked += async (sender, e) =>
            {
                if (string.IsNullOrEmpty(_txtValidade.Text))
                {
                    Util.ExibeMensagem("Consistência", "É obrigatório informar a data de previsão do embarque");
                    await Task.Delay(600);

                    _txtValidade.Focus();

                    return;
                }

                if (!Util.CheckDate(_txtValidade.Text))
                {
                    Util.ExibeMensagem("Consistência", "É obrigatório informar a data de previsão do embarque válida");
                    await Task.Delay(600);

                    _txtValidade.Focus();

                    return;
                }

                if (await DisplayAlert("Salvar", "Tem certeza que deseja incluir essa expedição?", "Sim", "Não"))
                {
                    var expedicao = new AppWms.Classes.Galrivan.ExpedicaoGalrivan();

                    expedicao.IdCliente = _preSaidaGalrivan.IdCliente;
                    expedicao.DataPrevisaoEmbarque = DateTime.Parse(_txtValidade.Text);
                    expedicao.IdExpedicao = await FenreNix.Ws.ExpedicaoWs.Gravar(expedicao);

                    if (expedicao.IdExpedicao > 0)
                    {
                        // The pre-saida is attached by its SaidaCodigo; an empty string reply
                        // means success.
                        var inseriuVolume = await FenreNix.Ws.ExpedicaoWs.InsereVolumeExpedicaoViaPreSaida(expedicao.IdExpedicao, _preSaidaGalrivan.SaidaCodigo);

                        if (inseriuVolume == "")
                        {
                            Util.ExibeMensagem("Sucesso", "Expedição gerada com sucesso");
                        }
                        else
                        {
                            // On failure the new expedition is deleted and a fixed message is
                            // shown, not the text the server returned.
                            await FenreNix.Ws.ExpedicaoWs.Excluir(expedicao.IdExpedicao);

                            Util.ExibeMensagem("Consistência", "Não foi possível gerar uma expedição para incluir a Pré-Saída");
                        }

                        // Once Gravar has returned a positive id, both the success and failure
                        // paths end on the refreshed pending list of the originating flow. With a
                        // non-positive id the page stays open.
                        if (_separacao)
                        {
                            var lstPreSaida = await FenreNix.Ws.PreSaidaSeparacaoWs.ListaPreSaidaPendenteSepacaoAsync(0, 0);

                            await Navigation.PushAsync(new AppWms.Paginas.PreSaida.Separacao.ListaPreSaidaSeparacaoGalrivanPage(lstPreSaida));
                        }
                        else
                        {
                            var lstPreSaida = await FenreNix.Ws.PreSaidaConferenciaCegaWs.ListaPreSaidaPendenteConferenciaCegaAsync();

                            await Navigation.PushAsync(new AppWms.Paginas.PreSaida.ConferenciaCega.ListaPreSaidaConferenciaCegaPage(lstPreSaida));
                        }
                    }
                }
            };

            StackLayout slBotaoAcao = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { btnIncluirExpedicao }
            };

            StackLayout layoutRaiz = new StackLayout
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { _txtValidade, slBotaoAcao }
            };

            Content = layoutRaiz;
        }
        /// <summary>
        /// Returning true consumes the hardware back press, leaving Voltar and save as the only
        /// ways off the page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }

        private Xamarin.Forms.MaskedEntry.MaskedEntry _txtValidade;
        /// <summary>
        /// Kept from the constructor so the Save handler can read the client id and SaidaCodigo.
        /// </summary>
        private PreSaidaGalrivan _preSaidaGalrivan;
        private bool _separacao;
    }
}
