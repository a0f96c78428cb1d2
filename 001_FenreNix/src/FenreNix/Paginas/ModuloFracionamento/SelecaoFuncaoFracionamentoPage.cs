/*
 * Hub page for one fractioning job: it fetches the job's pending movement and storage items and
 * enables only the buttons that fit the current stage. VerificarPendencias runs each time the page
 * appears. It fills the two pending lists that the Movimentar and Armazenar buttons hand on, and
 * decides which of the four actions are offered. Movement comes first, and storage actions appear
 * only once movement has no pending items and its finalization is not on offer. The finalize
 * handlers ask for confirmation and call FracionamentoWs with the job's Codigo. When the service
 * returns an empty string, they go back one navigation step.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

using FenreNix.Classes.Galrivan;
using FenreNix.Ws;

namespace FenreNix.Paginas.ModuloFracionamento
{
    public class SelecaoFuncaoFracionamentoPage : ContentPage
    {
        Label Lbl_PendentesMovimentacao;
        Label Lbl_PendentesArmazenamento;
        Button Btn_Movimentar;
        Button Btn_Armazenar;
        Button Btn_FinalizarMovimentacao;
        Button Btn_FinalizarLiberacao;
        ActivityIndicator AcI_CarregandoDados;
        /// <summary>
        /// This container holds both labels and all four buttons. It is disabled in the constructor
        /// and enabled only at the end of a successful VerificarPendencias, so no action can be
        /// used before a load completes.
        /// </summary>
        StackLayout StL_InteracaoPagina;

        int _idCliente;
        Fracionamento _fracionamento;
        /// <summary>
        /// Both lists are filled by VerificarPendencias and read when a Movimentar or Armazenar
        /// button is pressed, so the next page gets whatever the latest load produced. They are
        /// null until the first load finishes, and the disabled container prevents that value from
        /// being passed.
        /// </summary>
        List<FracionamentoProdutoMovimentacao> _pendenciasMovimentacao;
        List<FracionamentoProdutoArmazenamento> _pendenciasArmazenamento;

        public SelecaoFuncaoFracionamentoPage(Fracionamento frac)
        {
            _fracionamento = frac;  

            //Configurando título e menus na toolbar da página
            Title = "Funções Fracionamento";

            var btnVoltarMenu = new ToolbarItem { Text = "Menu", Order = ToolbarItemOrder.Secondary };
            // This goes back two navigation steps through Util.VoltarPaginasNavegacao, while the
            // finalize handlers go back one.
            btnVoltarMenu.Clicked += async (sender, e) => {await Util.VoltarPaginasNavegacao(2); };

            ToolbarItems.Add(btnVoltarMenu);

            var btnAtualizarPendencias = new ToolbarItem { Text = "Atualizar Pendências", Order = ToolbarItemOrder.Secondary };
            // VerificarPendencias is async void, so this handler starts the reload and returns at
            // once.
            btnAtualizarPendencias.Clicked += (sender, e) => {VerificarPendencias(); };

            ToolbarItems.Add(btnAtualizarPendencias);


            /* ------------------CONFIGURAÇÕES DE LAYOUT DA PÁGINA------------------- */
            //Instanciando indicador de carregamento
            AcI_CarregandoDados = new ActivityIndicator
            {
                Color = Color.LightSteelBlue,
                IsRunning = true,
            };

            //Instanciando label para pendências
            Lbl_PendentesMovimentacao = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Title, typeof(Label)),
                HorizontalOptions = LayoutOptions.Center
            };

            //Instanciando label para pendências
            Lbl_PendentesArmazenamento = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Title, typeof(Label)),
                HorizontalOptions = LayoutOptions.Center
            };

            //Instanciando botão Movimentar
            Btn_Movimentar = new Button
            {
                Text = "Movimentar para endereço de Fracionamento",
                Style = Util.GetStyle("btnAcaoAzul"),
                Command = new Command(async () => await Util.AdicionarPaginaNavegacao(new Paginas.ModuloFracionamento.OrigemMovimentacaoFracionamentoPage(_fracionamento, _pendenciasMovimentacao), false))
            };

            //Instanciando botão Finalizar Movimentação
            Btn_FinalizarMovimentacao = new Button
            {
                Text = "Concluir Etapa Movimentação",
                IsEnabled = false,
                Command = new Command(FinalizarMovimentacao)
            };

            //Instanciando botão Finalizar Liberação
            Btn_FinalizarLiberacao = new Button
            {
                Text = "Concluir Etapa Liberação",
                IsEnabled = false,
                Command = new Command(FinalizarLiberacao)
            };

            //Instanciando botão Armazenar
            Btn_Armazenar = new Button
            {
                Text = "Armazenar para Liberação de Fracionados",
                Style = Util.GetStyle("btnAcaoAzul"),
                Command = new Command(async () => await Util.AdicionarPaginaNavegacao(new Paginas.ModuloFracionamento.OrigemArmazenamentoFracionamentoPage(_fracionamento, _pendenciasArmazenamento), false))
            };
            

            //Instanciando rodapé com botões
            StL_InteracaoPagina = new StackLayout
            {
                IsEnabled = false,
                Margin = new Thickness(10),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                //Aqui vão os botões verticalmente
                Children = {
                    Lbl_PendentesMovimentacao,
                    Btn_Movimentar,
                    Btn_FinalizarMovimentacao,
                    Lbl_PendentesArmazenamento,
                    Btn_Armazenar,
                    Btn_FinalizarLiberacao
                }
            };


            // The indicator is created running and the action area disabled, so the page opens in
            // a loading state until OnAppearing's first check completes.
            StackLayout stackLayout = new StackLayout
            {
                Children = {
                    AcI_CarregandoDados,
                    StL_InteracaoPagina
                }
            };

            // Build the page.
            this.Content = stackLayout;
        }



        async void FinalizarLiberacao(object obj)
        {
            try
            {
                if (await Util.ObterDecisaoUsuario("Finalização", "Tem certeza que deseja finalizar a liberação?", "Sim", "Não"))
                {
                    // An empty string from the service means success. Any other text is the
                    // service's message, shown as an alert while the page stays open.
                    string retorno = await FracionamentoWs.FinalizarLiberacao(_fracionamento.Codigo);

                    if (retorno != "")
                    {
                        Util.ExibeMensagem("Alerta", "Retorno obtido ao tentar finalizar Liberação:" + Environment.NewLine + retorno);
                    }
                    else
                    {
                        Util.ExibeMensagem("Sucesso", "Liberação finalizada!");
                        await Util.VoltarPaginasNavegacao(1);
                    }
                }
            }
            catch (Exception ex)
            {
               Util.ExibeMensagem("Erro", "Falha ao Finalizar Liberação: " + ex.Message);
            }
        }

        async void FinalizarMovimentacao(object obj)
        {
            try
            {
                if (await Util.ObterDecisaoUsuario("Finalização", "Tem certeza que deseja finalizar a movimentação?", "Sim", "Não"))
                {
                    // This follows the same contract as FinalizarLiberacao: an empty return is
                    // success, and anything else is displayed while the page stays.
                    string retorno = await FracionamentoWs.FinalizarMovimentacao(_fracionamento.Codigo);

                    if (retorno != "")
                    {
                        Util.ExibeMensagem("Alerta", "Retorno obtido ao tentar finalizar Movimentação:" + Environment.NewLine + retorno);
                    }
                    else
                    {
                        Util.ExibeMensagem("Sucesso", "Movimentação finalizada!");
                        await Util.VoltarPaginasNavegacao(1);
                    }
                }
            }
            catch (Exception ex)
            {
               Util.ExibeMensagem("Erro", "Falha ao Finalizar movimentação: " + ex.Message);
            }
        }

        async void VerificarPendencias()
        {
            try
            {
                // This restores the loading state for reloads triggered from the toolbar or by the
                // page reappearing.
                AcI_CarregandoDados.IsRunning = true;

                StL_InteracaoPagina.IsEnabled = false;

                // The two lists are fetched one after the other, and if either call fails, control
                // jumps to the catch.
                _pendenciasMovimentacao = await FracionamentoWs.ListarPendenciasMovimentacao(_fracionamento.Codigo);
                _pendenciasArmazenamento = await FracionamentoWs.ListarPendenciasArmazenamento(_fracionamento.Codigo);

                // Every label and button is reset first, so each run decides the state from
                // scratch instead of building on the previous one.
                Lbl_PendentesMovimentacao.Text = "Sem pendências de movimentação.";
                Lbl_PendentesArmazenamento.Text = "Sem pendências de armazenamento.";

                Btn_Movimentar.IsEnabled = false;
                Btn_FinalizarMovimentacao.IsEnabled = false;
                Btn_Armazenar.IsEnabled = false;
                Btn_FinalizarLiberacao.IsEnabled = false;

                if (_pendenciasMovimentacao.Count > 0)
                {
                    Lbl_PendentesMovimentacao.Text = "Pendências de movimentação: " + _pendenciasMovimentacao.Count.ToString("###.###,##");
                    Btn_Movimentar.IsEnabled = true;
                }
                else
                {
                    // With no pending movement, finalizing is offered only while
                    // CodUsuarioMovimentacao is 0.
                    Btn_FinalizarMovimentacao.IsEnabled = _fracionamento.CodUsuarioMovimentacao == 0; //Sem pendências finaliza movimentação
                }

                // Storage is considered only when movement has no pending items and its finalize
                // button stayed off, which means CodUsuarioMovimentacao is nonzero. Example: with
                // 0 movement items and CodUsuarioMovimentacao 5, 3 storage items enable Armazenar.
                // With 0 storage items, liberation finalizing is offered if CodUsuarioLiberacao is
                // 0. With CodUsuarioMovimentacao 0, this block is skipped and storage keeps its
                // default text and disabled buttons.
                if(_pendenciasMovimentacao.Count == 0 && !Btn_FinalizarMovimentacao.IsEnabled)
                {
                    if (_pendenciasArmazenamento.Count > 0)
                    {
                        Lbl_PendentesArmazenamento.Text = "Pendências de armazenamento: " + _pendenciasArmazenamento.Count.ToString("###.###,##");
                        Btn_Armazenar.IsEnabled = true;
                    }
                    else
                    {
                        Btn_FinalizarLiberacao.IsEnabled = _fracionamento.CodUsuarioLiberacao == 0; //Sem pendências finaliza liberação
                    }
                }

                // This point is reached only when both fetches succeed. After an exception, the
                // indicator keeps running and the action area stays disabled until a later reload
                // succeeds.
                AcI_CarregandoDados.IsRunning = false;
                StL_InteracaoPagina.IsEnabled = true;
            }
            catch(Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao carregar pendências: " + ex.Message);
            }
        }

        protected override async void OnAppearing()
        {
            // The page waits 600 ms before loading. VerificarPendencias is not awaited, so
            // base.OnAppearing runs while the fetches may still be in progress. This happens on
            // every appearance, so returning from the movement or storage pages refreshes the
            // counts.
            await Task.Delay(600);
            VerificarPendencias();

            base.OnAppearing();
        }
    }
}
