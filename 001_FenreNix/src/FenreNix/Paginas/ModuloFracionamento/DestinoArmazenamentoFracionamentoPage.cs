/*
 * Lets the operator finish a storage step of a fracionamento by typing or scanning the numeric
 * code of a destination address and pressing Concluir. The constructor keeps the fracionamento and
 * the list of products to store, builds the toolbar and layout, and binds the button to Concluir.
 * Concluir parses the code, loads the address from the web service and runs the hard and soft
 * checks. It then hands the fracionamento, the address code and the list to SalvarArmazenamentos,
 * and a reported success navigates back.
 */
using FenreNix.Classes.Galrivan;
using AppWms.Classes;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FenreNix.Paginas.ModuloFracionamento
{
    public class DestinoArmazenamentoFracionamentoPage : ContentPage
    {
        private Enderecamento EnderecoNecessario;
        private Entry Txt_Endereco;
        private ImageButton Btn_CameraEndereco;
        private Label Lbl_Orientacao;
        private Label Lbl_EnderecoEsperado;
        /// <summary>
        /// Both this and _listaAvancar are set once by the constructor and read only when Concluir
        /// sends them to SalvarArmazenamentos.
        /// </summary>
        private Fracionamento _fracionamento;
        private List<FracionamentoProdutoArmazenamento> _listaAvancar;

        public DestinoArmazenamentoFracionamentoPage(Fracionamento fracionamento, List<FracionamentoProdutoArmazenamento> listaAvancar)
        {
            _fracionamento = fracionamento;
            _listaAvancar = listaAvancar;

            Title = "Destino";

            var toolMenu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Secondary
            };

            // The menu item asks for confirmation first; only a true answer passes 4 to
            // Util.VoltarPaginasNavegacao, so a cancel leaves the page and its typed input in
            // place.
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

            Lbl_EnderecoEsperado = new Label()
            {
                Text = "",
                IsVisible = false,
                FontSize = Device.GetNamedSize(NamedSize.Title, typeof(Label)),
            };

            Lbl_Orientacao = new Label
            {
                Text = "Informe o endereço de destino.",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            // The Command invokes Concluir on each press; Concluir is async void, so the command
            // does not wait for it to finish.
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
            try
            {
                // Empty or whitespace-only input ends silently, with no message, so a press on an
                // empty field does nothing.
                if (string.IsNullOrWhiteSpace(Txt_Endereco.Text))
                {
                    return;
                }

                // The address must be a whole number: "0125" parses to 125, while "A-12" or "12.5"
                // fails and shows the warning.
                if (!int.TryParse(Txt_Endereco.Text, out int codEndrDestino))
                {
                    Util.ExibeMensagem("Concluir", "Verifique o endereço informado!");
                    return;
                }

                Enderecamento endereco = await Ws.EnderecamentoWs.Detalhe(codEndrDestino);

                // A failed AptoUso check is a hard stop: its message is shown and there is no
                // option to go on.
                if (!endereco.AptoUso(out string mensagem))
                {
                    Util.ExibeMensagem("Endereço", mensagem);
                    return;
                }

                // The client restriction is only a warning, so the operator may confirm and
                // continue. The same mensagem variable now holds this check's text.
                if (!endereco.PermitirUtilizacaoCliente(_fracionamento.CodCliente, out mensagem))
                {
                    if (!await Util.ObterDecisaoUsuario(titulo: "Endereço", mensagem: mensagem + Environment.NewLine + ". Deseja continuar?", sim: "Continuar", nao: "Cancelar"))
                    {
                        return;
                    }
                }

                // Storing back into the fracionamento's own address is allowed, but only after an
                // explicit confirmation.
                if (endereco.Codigo == _fracionamento.CodEnderecamento)
                {
                    if (!await Util.ObterDecisaoUsuario(titulo: "Endereço", mensagem: "O Endereço informado para armazenamento é o mesmo endereço do fracionamento. Deseja continuar?", sim: "Continuar", nao: "Cancelar"))
                    {
                        return;
                    }
                }

                string retorno = await Ws.FracionamentoWs.SalvarArmazenamentos(_fracionamento, (int)endereco.Codigo, _listaAvancar);
                // Only an exactly empty string counts as success; any other returned text is shown
                // as the service's reply, and the page stays open for another try.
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
                // Catching here turns a web-service or parsing exception into a message, so it
                // does not escape the async void method.
                Util.ExibeMensagem(titulo: "Erro", mensagem: "Falha ao concluir! " + ex.Message);
            }
        }
    }
}
