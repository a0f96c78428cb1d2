/*
 * Lets the operator confirm the destination of a movement step of a fracionamento by showing the
 * expected address and accepting only the address code the fracionamento was configured with. The
 * constructor keeps the fracionamento and the product list and builds the layout, and the Concluir
 * button runs Concluir. Concluir parses the typed code, looks up the address through the web
 * service and compares it with the fracionamento's CodEnderecamento. On a match it sends
 * everything to SalvarMovimentacoes. A shared _concluindo flag keeps a second press from starting
 * another run while one is still awaiting.
 */
using FenreNix.Classes.Galrivan;
using AppWms.Classes;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FenreNix.Paginas.ModuloFracionamento
{
    public class DestinoMovimentacaoFracionamentoPage : ContentPage
    {
        private Entry Txt_Endereco;
        private ImageButton Btn_CameraEndereco;
        private Label Lbl_Orientacao;
        private Label Lbl_EnderecoEsperado;
        private Fracionamento _fracionamento;
        private List<FracionamentoProdutoMovimentacao> _listaAvancar;
        /// <summary>
        /// True while a Concluir run is in progress; it is set at the start of the run and cleared
        /// in its finally block.
        /// </summary>
        private bool _concluindo;

        public DestinoMovimentacaoFracionamentoPage(Fracionamento fracionamento, List<FracionamentoProdutoMovimentacao> listaAvancar)
        {
            _fracionamento = fracionamento;
            _listaAvancar = listaAvancar;

            Title = "Destino";

            var toolMenu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Secondary
            };

            toolMenu.Clicked += async (sender, e) => {

                if (await Util.ObterDecisaoUsuario(titulo: "Menu", mensagem: "Tem certeza que deseja retornar ao menu? O progresso concluído será perdido!", sim: "Sim", nao: "Cancelar"))
                {
                    await Util.VoltarPaginasNavegacao(4);
                }
            };

            ToolbarItems.Add(toolMenu);

            Txt_Endereco = new Entry
            {
                Style = Util.GetStyle("entryScanner"),
                Placeholder = "Endereçamento"
            };

            Btn_CameraEndereco = new ImageButton
            {
                Style = Util.GetStyle("imgBtnScannerCamera")
            };

            // Showing _fracionamento.Endereco tells the operator which address to scan, since
            // Concluir rejects any other.
            Lbl_EnderecoEsperado = new Label()
            {
                Text = _fracionamento.Endereco,
                FontSize = Device.GetNamedSize(NamedSize.Title, typeof(Label)),
            };

            Lbl_Orientacao = new Label
            {
                Text = "Informe o endereço de destino." + Environment.NewLine + "Destino esperado:",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            var btnEntrar = new Button
            {
                Text = "Concluir",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Command = new Command(Concluir)
            };

            Content = new StackLayout
            {
                Margin = new Thickness(5),
                Children = {
                    Lbl_Orientacao,
                    Lbl_EnderecoEsperado,
                    new StackLayout()
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            Txt_Endereco,
                            Btn_CameraEndereco
                        }
                    },
                    btnEntrar
                }
            };
        }

        private async void Concluir()
        {
            // A repeated tap while an earlier run is still awaiting the web service returns here
            // without doing anything.
            if (_concluindo)
            {
                return;
            }
            _concluindo = true;
            try
            {
                // The early returns inside try still run the finally block, so _concluindo is
                // reset and the button works again after a validation message.
                if (string.IsNullOrWhiteSpace(Txt_Endereco.Text))
                {
                    return;
                }

                if (!int.TryParse(Txt_Endereco.Text, out int codEndrDestino))
                {
                    Util.ExibeMensagem("Concluir", "Verifique o endereço informado!");
                    return;
                }

                Enderecamento endereco = await Ws.EnderecamentoWs.Detalhe(codEndrDestino);

                // A returned address with Codigo 0 is treated as not found.
                if (endereco.Codigo == 0)
                {
                    Util.ExibeMensagem("Concluir", "Endereço não identificado!");
                    return;
                }

                // A mismatch is a hard stop here with no option to continue, unlike the storage
                // destination page. For example, a fracionamento with CodEnderecamento 125 accepts
                // only input that parses to 125.
                if (endereco.Codigo != _fracionamento.CodEnderecamento)
                {
                    Util.ExibeMensagem("Concluir", "Endereço difere do configurado no fracionamento!");
                    return;
                }

                string retorno = await Ws.FracionamentoWs.SalvarMovimentacoes(_fracionamento, (int)endereco.Codigo, _listaAvancar);
                // Only an exactly empty reply means success; any other text is shown, and the page
                // stays open so the operator can retry.
                if (retorno != "")
                {
                    Util.ExibeMensagem(titulo: "Retorno", mensagem: retorno);
                    return;
                }
                else
                {
                    Util.ExibeMensagem(titulo: "Sucesso", mensagem: "Procedimento concluído com sucesso!");
                    await Util.VoltarPaginasNavegacao(3);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem(titulo: "Erro", mensagem: "Falha ao concluir! " + ex.Message);
            }
            finally
            {
                _concluindo = false;
            }
        }
    }
}
