/*
 * Builds the app's home screen in code: a title, a scrolling column of operation buttons, and a
 * secondary toolbar menu. Nearly every handler runs the same guard chain before it navigates.
 * First VerificaDadosServidor must find and apply the saved server settings, then App.Logado must
 * be set, and some features also need App.ClienteOperacao; the first failed step sends the user to
 * the server-settings, login or client-list page. Visibility is decided once, at construction, by
 * HabilitaBotoes, so a login, logout or client change shows up only when a new MainPage is built.
 * VerificarCountbackPendente can replace the whole page when the server reports a pending
 * countback.
 */
using Xamarin.Forms;
using System;
using System.Linq;

namespace FenreNix
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Buttons are kept as fields, unlike the title and version labels and the toolbar items,
        /// because HabilitaBotoes sets their IsVisible after they are all created. HabilitaBotoes
        /// must therefore run only after every one of these fields has been assigned.
        /// </summary>
        Button btnListaPreEntrada;
        Button btnListaPreEntradaArmazenamento;
        Button btnRessuprimentoPicking;
        Button btnMovimentacao;
        Button btnListaDerrubada;
        Button btnListaPreSaida;
        Button btnListaPreSaidaConferenciaCega;
        Button btnListaExpedicao;
        Button btnListaEmbarque;
        Button btnListaInventario;
        Button btnRomaneio;
        Button btnDadosConexao;
        Button btnLogin;
        Button btnFracionamento;
        /// <summary>
        /// Its text is read from App.ClienteOperacao once, in the constructor. Choosing another
        /// client changes it only when a new MainPage is built.
        /// </summary>
        Label lblClienteLogado;

        public MainPage()
        {
            Title = "";
            BackgroundImageSource = "fundo.png";

            var labelTitulo = new Label()
            {
                Text = "WELDAVIK WMS",
                FontSize = 22,
                FontAttributes = FontAttributes.Bold
            };
            // White bold text is set here, while the other labels also set their styling after the
            // initializer.
            labelTitulo.TextColor = Color.White;
            labelTitulo.VerticalOptions = LayoutOptions.Start;
            labelTitulo.HorizontalTextAlignment = TextAlignment.Center;
            labelTitulo.VerticalTextAlignment = TextAlignment.Center;

            var ToolbarLogin = new ToolbarItem
            {
                Text = "Login",
                Order = ToolbarItemOrder.Secondary
            };
            // Once the settings check passes, this clears App.Logado and installs a new navigation
            // root on the login page, which drops the current navigation stack.
            ToolbarLogin.Clicked += async (sender, e) =>
            {
                // The check runs on every tap and is never cached, so settings edited on the
                // server-settings page are applied to App.UrlPrincipal and App.UrlPorta before the
                // next step.
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else
                {
                    App.Logado = null;
                    Application.Current.MainPage = new NavigationPage(new AppWms.Paginas.Outros.LoginPagePage());
                }

            };
            ToolbarItems.Add(ToolbarLogin);

            var ToolbarEscolherCliente = new ToolbarItem
            {
                Text = "Escolher Cliente",
                Order = ToolbarItemOrder.Secondary
            };

            ToolbarEscolherCliente.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else
                {
                    // Choosing a client needs valid server settings but no login check here.
                    await Navigation.PushAsync(new AppWms.Paginas.Galrivan.ListaClientePage());
                }
            };
            ToolbarItems.Add(ToolbarEscolherCliente);

            var ToolbarIdentProductGalrivan = new ToolbarItem
            {
                Text = "Identificação de Produto",
                Order = ToolbarItemOrder.Secondary
            };

            // Requires, in order: server settings, a login and a chosen client.
            ToolbarIdentProductGalrivan.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else if (App.Logado == null)
                {
                    await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
                }
                else if (App.ClienteOperacao == null)
                {
                    // A missing client shows this alert first and then opens the client list so
                    // one can be picked.
                    await DisplayAlert("Cliente", "Para utilizar esse recurso é obrigatório informar o cliente da operação", "Ok");
                    await Navigation.PushAsync(new AppWms.Paginas.Galrivan.ListaClientePage());
                }
                else
                {
                    await Navigation.PushAsync(new AppWms.Paginas.IdentificacaoPorEanPage());
                }
            };
            ToolbarItems.Add(ToolbarIdentProductGalrivan);

            var ToolbarListaProduto = new ToolbarItem
            {
                Text = "Lista de Produto",
                Order = ToolbarItemOrder.Secondary
            };

            ToolbarListaProduto.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else if (App.Logado == null)
                {
                    await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
                }
                else if (App.ClienteOperacao == null)
                {
                    await DisplayAlert("Cliente", "Para utilizar esse recurso é obrigatório informar o cliente da operação", "Ok");
                    await Navigation.PushAsync(new AppWms.Paginas.Galrivan.ListaClientePage());
                }
                else if (await DisplayAlert("Produto", "Tem certeza que deseja exibir a lista de produtos do cliente " + App.ClienteOperacao.Nome + "?", "Sim", "Não"))
                {
                    // Reached only when the confirmation dialog returns true (Sim); answering Não
                    // leaves the user on this page.
                    await Navigation.PushAsync(new FenreNix.Paginas.Produto.ListaProdutoPage());
                }
            };
            ToolbarItems.Add(ToolbarListaProduto);

            var ToolbarIdentPalletGalrivan = new ToolbarItem
            {
                Text = "Identificação Posição Pallet",
                Order = ToolbarItemOrder.Secondary
            };

            // Pallet-position lookup needs a login but, unlike product identification, no chosen
            // client.
            ToolbarIdentPalletGalrivan.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else if (App.Logado == null)
                {
                    await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
                }
                else
                {
                    await Navigation.PushAsync(new AppWms.Paginas.IdentificacaoPosicaoPalletPage());
                }
            };
            ToolbarItems.Add(ToolbarIdentPalletGalrivan);

            var ToolbarSair = new ToolbarItem
            {
                Text = "Sair",
                Order = ToolbarItemOrder.Secondary
            };

            // Clears the login and rebuilds this page as the new root. HabilitaBotoes in the fresh
            // instance then sees App.Logado as null and shows only the Login and Dados de Conexão
            // buttons.
            ToolbarSair.Clicked += async (sender, e) =>
            {
                App.Logado = null;
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };
            ToolbarItems.Add(ToolbarSair);

            var ToolbarDadosConexao = new ToolbarItem
            {
                Text = "Dados da Conexão",
                Order = ToolbarItemOrder.Secondary
            };

            ToolbarDadosConexao.Clicked += async (sender, e) =>
            {
                // Opened without the settings check, because this is the page where missing
                // settings are entered.
                await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
            };
            ToolbarItems.Add(ToolbarDadosConexao);

            var ToolbarPoliticaPrivacidade = new ToolbarItem
            {
                Text = "Política de Privacidade",
                Order = ToolbarItemOrder.Secondary
            };

            ToolbarPoliticaPrivacidade.Clicked += async (sender, e) =>
            {
                await Xamarin.Essentials.Browser.OpenAsync("https://politica-privacidade.example/inicio");
            };
            ToolbarItems.Add(ToolbarPoliticaPrivacidade);

            var ToolbarEnviarLogRequisicao = new ToolbarItem
            {
                Text = "Enviar Log Req. WELDAVIK",
                Order = ToolbarItemOrder.Secondary
            };

            ToolbarEnviarLogRequisicao.Clicked += async (sender, e) =>
            {
                // The alert below is shown once this call returns; nothing from the call is
                // checked here.
                Util.EnviarEmailLogRequisicaoWeldavik();

                await DisplayAlert("Envio dados para Suporte", "Os dados foram enviado para o suporte com sucesso.", "Ok");
            };
            ToolbarItems.Add(ToolbarEnviarLogRequisicao);

            // This is async void and is not awaited, so the rest of the page is built while the
            // countback query runs. If a countback is pending, the page is replaced afterwards.
            VerificarCountbackPendente();

            // The text stays empty, which gives a blank menu entry, when nobody is logged in or
            // the name is empty.
            string nomeUsuario = "";

            if (App.Logado != null && App.Logado.Nome != "")
            {
                nomeUsuario = "Usuário: " + App.Logado.Nome;
            }

            var ToolbarUsuario = new ToolbarItem
            {
                Text = nomeUsuario,
                Order = ToolbarItemOrder.Secondary
            };

            // Added last, so at this point the toolbar holds ten items. HabilitaBotoes counts from
            // that total when it inserts Pré-Carga.
            ToolbarItems.Add(ToolbarUsuario);

            //Button
            btnListaPreEntrada = new Button
            {
                Text = "Conf. Cega - Entrada",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnListaPreEntrada.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else if (App.Logado == null)
                {
                    await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
                }
                else
                {
                    // The pending blind-check entries are fetched only after both checks pass, and
                    // the list page receives the result.
                    var dto = await AppWms.Ws.PreEntradaWs.ListaPreEntradaConferenciaCegaPendenteAsync();
                    await Navigation.PushAsync(new AppWms.Paginas.PreEntrada.ListaPreEntradaGalrivanPage(dto));
                }
            };

            btnListaPreEntradaArmazenamento = new Button
            {
                Text = "Armazenamento - Entrada",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnListaPreEntradaArmazenamento.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else if (App.Logado == null)
                {
                    await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
                }
                else
                {
                    // Same pattern as the entry blind check: the fetch happens only after both
                    // guards, and the list page receives the result.
                    var dto = await AppWms.Ws.PreEntradaWs.ListaPreEntradaArmazenamentoPendenteAsync();
                    await Navigation.PushAsync(new AppWms.Paginas.PreEntrada.ListaPreEntradaArmazenamentoGalrivanPage(dto));
                }
            };

            btnMovimentacao = new Button
            {
                Text = "Movimentação",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnMovimentacao.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else if (App.Logado == null)
                {
                    await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
                }
                else if (App.ClienteOperacao == null)
                {
                    await DisplayAlert("Cliente", "Para utilizar esse recurso é obrigatório informar o cliente da operação", "Ok");
                    // Opens the client list after the alert so the user can choose the operation
                    // client and tap again.
                    await Navigation.PushAsync(new AppWms.Paginas.Galrivan.ListaClientePage());
                }
                else
                {
                    var inventarioWs = new FenreNix.Ws.InventarioWs();

                    // Movements are blocked while the chosen client has an open inventory; the
                    // message is shown and no page opens.
                    if (await inventarioWs.VerificaInventarioAbertoCliente(App.ClienteOperacao.IdCliente, 0, 0))
                    {
                        Util.ExibeMensagem("Inventário Aberto", "Não é possível realizar movimentações para este cliente, pois ele possui um inventário aberto");
                    }
                    else
                    {
                        await Navigation.PushAsync(new AppWms.Paginas.Movimentacao.MovimentacaoEnderecoOrigemGalrivanPage());
                    }
                }
            };

            btnListaDerrubada = new Button
            {
                Text = "Lista de Derrubadas",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnListaDerrubada.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else if (App.Logado == null)
                {
                    await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
                }
                else
                {
                    // The list page is opened with whatever the query returns, even an empty list.
                    var dto = await FenreNix.Ws.DerrubadaWs.ListaDerrubadaPendenteAsync();
                    await Navigation.PushAsync(new FenreNix.Paginas.Derrubada.ListaDerrubadaPendentePage(dto));
                }
            };

            btnListaPreSaida = new Button
            {
                Text = "Separação - Saída",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnListaPreSaida.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else if (App.Logado == null)
                {
                    await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
                }
                else
                {
                    // The two zero arguments are passed as they stand; the separation list page
                    // receives the result, empty or not.
                    var dto = await FenreNix.Ws.PreSaidaSeparacaoWs.ListaPreSaidaPendenteSepacaoAsync(0, 0);
                    await Navigation.PushAsync(new AppWms.Paginas.PreSaida.Separacao.ListaPreSaidaSeparacaoGalrivanPage(dto));
                }
            };

            btnListaPreSaidaConferenciaCega = new Button
            {
                Text = "Conf. Cega - Saída",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnListaPreSaidaConferenciaCega.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else if (App.Logado == null)
                {
                    await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
                }
                else
                {
                    var dto = await FenreNix.Ws.PreSaidaConferenciaCegaWs.ListaPreSaidaPendenteConferenciaCegaAsync();
                    // As with the other list buttons, an empty result still opens the list page.
                    await Navigation.PushAsync(new AppWms.Paginas.PreSaida.ConferenciaCega.ListaPreSaidaConferenciaCegaPage(dto));
                }
            };

            btnRessuprimentoPicking = new Button
            {
                Text = "Ressuprimento Picking",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnRessuprimentoPicking.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else if (App.Logado == null)
                {
                    await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
                }
                else
                {
                    var dtoLista = await FenreNix.Ws.SuprimentoPickingWs.Lista();

                    // An empty resupply list shows a message instead of opening the page.
                    // Expedição and Embarque, by contrast, open their pages even when their lists
                    // are empty.
                    if (dtoLista.Count == 0)
                    {
                        Util.ExibeMensagem("Sem Suprimento", "Não foi localizado suprimento para ser realizado");
                    }
                    else
                    {
                        await Navigation.PushAsync(new FenreNix.Paginas.RessuprimentoPicking.ListaRessuprimentoPickingPage(dtoLista));
                    }
                }
            };

            btnListaExpedicao = new Button
            {
                Text = "Expedição",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnListaExpedicao.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else if (App.Logado == null)
                {
                    await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
                }
                else
                {
                    // No emptiness test here; the page always opens after the two checks.
                    var dtoLista = await FenreNix.Ws.ExpedicaoWs.ListaPendente();

                    await Navigation.PushAsync(new FenreNix.Paginas.Expedicao.ListaExpedicaoPage(dtoLista));
                }
            };

            btnListaEmbarque = new Button
            {
                Text = "Embarque",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnListaEmbarque.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else if (App.Logado == null)
                {
                    await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
                }
                else
                {
                    var dtoLista = await FenreNix.Ws.EmbarqueWs.ListaPendente();
                    // The pending list is passed to the page unchecked.
                    await Navigation.PushAsync(new FenreNix.Paginas.Embarque.ListaEmbarquePage(dtoLista));
                }
            };

            btnListaInventario = new Button
            {
                Text = "Inventário",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnListaInventario.Clicked += async (sender, e) =>
            {
                if (!VerificaDadosServidor())
                {
                    await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
                }
                else if (App.Logado == null)
                {
                    await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
                }
                else
                {
                    // Starts as an empty list, so the count test always has a list to read.
                    var listaInventario = new System.Collections.Generic.List<AppWms.Models.InventarioGalrivan>();

                    // The service call runs on a pool thread and blocks there on .Result. A
                    // failure is stored in the task and rethrown by the await below.
                    var task = new System.Threading.Tasks.Task(() => { 
                        listaInventario = new FenreNix.Ws.InventarioWs().Lista().Result;
                    });

                    task.Start();
                    // The handler awaits the task here, so the count test below sees the filled
                    // list.
                    try
                    {
                        await task;
                    }
                    catch (Exception ex)
                    {
                        // GetBaseException unwraps the AggregateException that .Result wraps
                        // around a failure, so the user sees the inner error message. The handler
                        // then returns without navigating.
                        Util.ExibeMensagem("Erro", ex.GetBaseException().Message);
                        return;
                    }

                    if (listaInventario.Count == 0)
                    {
                        await DisplayAlert("Inventário", "Não foi localizado nenhum inventário aberto", "Ok");
                    }
                    else
                    {
                        // The fetched list is used only for the emptiness test;
                        // ListaInventarioAbertoPage is created with no arguments.
                        await Navigation.PushAsync(new AppWms.Paginas.Inventario.ListaInventarioAbertoPage());
                    }
                }
            };

            btnDadosConexao = new Button
            {
                Text = "Dados de Conexão",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnDadosConexao.Clicked += async (sender, e) =>
            {
                // Opened with no checks, so server settings can be entered before any login.
                await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
            };

            btnLogin = new Button
            {
                Text = "Login",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnLogin.Clicked += async (sender, e) =>
            {
                // Opened without the settings check; the button is shown only while logged out.
                await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
            };

            // Blank when no client is chosen; the label is visible only while logged in.
            lblClienteLogado = new Label()
            {
                Text = (App.ClienteOperacao != null ? "Cliente da Operação: " + App.ClienteOperacao.Nome : ""),
                FontSize = 12
            };

            lblClienteLogado.TextColor = Color.White;
            lblClienteLogado.FontAttributes = FontAttributes.Bold;

            btnRomaneio = new Button
            {
                Text = "Romaneio",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnRomaneio.Clicked += (sender, e) =>
            {
                // Navigates directly, with no server or login check. The button is visible only
                // for a logged-in e-commerce account.
                Navigation.PushAsync(new FenreNix.Paginas.Romaneio.RomaneioListaPage());
            };

            btnFracionamento = new Button
            {
                Text = "Fracionamento",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold
            };

            btnFracionamento.Clicked += async (sender, e) =>
            {
                // Opened without checks; the button becomes visible only for the second list of
                // database names in HabilitaBotoes.
                await Navigation.PushAsync(new FenreNix.Paginas.ModuloFracionamento.ListaFracionamentoPage());
            };

            // Se não estiver logado, exibe os botões da página inicial
            // caso contrário, exibe os botões dos módulos de operações
            HabilitaBotoes();

            // Label para exibir a versão do app
            var labelVersao = new Label
            {
                FontSize = 16
            };
            labelVersao.TextColor = Color.White;
            labelVersao.FontAttributes = FontAttributes.Bold;
            labelVersao.HorizontalOptions = LayoutOptions.Center;
            labelVersao.HorizontalTextAlignment = TextAlignment.Center;
            // The version string comes from the platform implementation of IConfig registered with
            // DependencyService.
            labelVersao.Text = "Versão: " + DependencyService.Get<AppWms.Servicos.IConfig>().VersionNumber;

            // The result is discarded. The call is made for its effects: it sets App.UrlPrincipal
            // and App.UrlPorta, or it shows the alert when the settings are missing.
            VerificaDadosServidor();

            var labelAndroidID = new Label
            {
                FontSize = 16
            };
            labelAndroidID.TextColor = Color.White;
            labelAndroidID.FontAttributes = FontAttributes.Bold;
            labelAndroidID.HorizontalOptions = LayoutOptions.Center;
            labelAndroidID.HorizontalTextAlignment = TextAlignment.Center;
            // The device ID is read from the same IConfig platform service as the version.
            labelAndroidID.Text = "ID Android: " + DependencyService.Get<AppWms.Servicos.IConfig>().AndroidID;

            // Children appear in this order, and buttons hidden by HabilitaBotoes take no space,
            // so the visible ones close up.
            var content = new StackLayout
            {
                Padding = 50,
                VerticalOptions = LayoutOptions.Center,
                Children = {                    
                    labelTitulo,
                    btnLogin,
                    btnDadosConexao,
                    btnListaPreEntrada,
                    btnListaPreEntradaArmazenamento,
                    btnMovimentacao,
                    btnListaDerrubada,
                    btnListaPreSaida,
                    btnListaPreSaidaConferenciaCega,
                    btnListaExpedicao,
                    btnListaEmbarque,
                    btnRessuprimentoPicking,
                    btnListaInventario,
                    btnRomaneio,
                    btnFracionamento,
                    lblClienteLogado,
                    labelVersao,
                    labelAndroidID
                }
            };

            // Wrapping the column in a scroll view keeps every visible button reachable when they
            // exceed the screen height.
            var scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = content
            };

            Content = scrollView;
        }

        /// <summary>
        /// Reads server-settings record 1 from the local DadosServidorDb and, on success, writes
        /// the base URL and port into static App fields. It returns false after an alert when the
        /// record is null, has Id 0, or reading throws. It returns false with no alert here when
        /// Util.VerificaSistemaOperacional rejects the host and port.
        /// </summary>
        bool VerificaDadosServidor()
        {
            try
            {
                var bancoServidorDb = new AppWms.Models.DadosServidorDb();
                var dtoServidor = bancoServidorDb.ObterPorId(1);
                bancoServidorDb.Dispose();

                if (dtoServidor == null
                    || dtoServidor.Id == 0)
                {
                    DisplayAlert("Dados Servidor", "Não foi possível localizar os dados referentes ao servidor. Por favor faça a inclusão/alteração dos dados e tente novamente.", "Ok");
                    return false;
                }
                else
                {
                    // A null port becomes an empty string before it reaches
                    // Util.VerificaSistemaOperacional.
                    if(dtoServidor.Porta == null)
                    {
                        dtoServidor.Porta = "";
                    }
                    // When this check fails, App.UrlPrincipal and App.UrlPorta keep their earlier
                    // values.
                    if (!Util.VerificaSistemaOperacional(dtoServidor.IpServidor, dtoServidor.Porta)) return false;
                    App.UrlPrincipal = "http://" + dtoServidor.IpServidor.Replace("http://", "");
                    // An empty port leaves App.UrlPorta at the value it held before; it is not
                    // cleared.
                    if (dtoServidor.Porta != null && dtoServidor.Porta != "")
                    {
                        App.UrlPorta = dtoServidor.Porta;
                    }
                }

                return true;

            }
            catch (Exception e)
            {
                // DisplayAlert is not awaited, so the method returns false at once while the alert
                // is still showing.
                DisplayAlert("Dados Servidor", "Não foi possível acessar os dados de acesso ao servidor: " + e.Message, "Ok");
                return false;
            }
        }

        /// <summary>
        /// Sets visibility first from the login state and then from the logged-in account's
        /// e-commerce flag and database name. Later rules overwrite earlier ones for the same
        /// button.
        /// </summary>
        void HabilitaBotoes()
        {
            // Fracionamento and Derrubadas start hidden for every login; only the database-name
            // lists below turn them back on.
            btnFracionamento.IsVisible = false;
            btnListaDerrubada.IsVisible = false;
            bool estaLogado = !(App.Logado == null);

            // Escolha Usuário
            btnDadosConexao.IsVisible = !estaLogado;
            btnLogin.IsVisible = !estaLogado;

            // Módulos WMS
            btnListaPreEntrada.IsVisible = estaLogado;
            btnListaPreEntradaArmazenamento.IsVisible = estaLogado;
            btnMovimentacao.IsVisible = estaLogado;
            btnListaPreSaida.IsVisible = estaLogado;
            btnListaPreSaidaConferenciaCega.IsVisible = estaLogado;
            btnListaExpedicao.IsVisible = estaLogado;
            btnListaEmbarque.IsVisible = estaLogado;
            btnRessuprimentoPicking.IsVisible = estaLogado;
            btnListaInventario.IsVisible = estaLogado;
            btnRomaneio.IsVisible = estaLogado;

            // Seta as informações do cliente da operação
            lblClienteLogado.IsVisible = estaLogado;

            if (!estaLogado) // Caso não esteja logado no sistema
            {
                // When logged out, only Login and Dados de Conexão remain visible, and the rules
                // below, which read App.Logado, are skipped.
                return;
            }

            // Runs before the database-specific rules below, so those rules override the
            // e-commerce visibility. A listed database gets its sale buttons back even when
            // Ecommerce is true, and EVDERIA loses Expedição/Embarque even when it is not
            // e-commerce.
            VerificaClienteEcommerce();

            // Names are compared after ToUpper, so the match ignores the case of
            // NomeBancoDadosApres.
            if (App.Logado.NomeBancoDadosApres.ToUpper() == "BD_DDSWMS_EVDERIA")
            {
                btnListaExpedicao.IsVisible = false;
                btnListaEmbarque.IsVisible = false;
            }
            // This is the only place where Derrubadas is made visible.
            if (new string[] { "BD_DDSWMS_BRIBEZA", "BD_DDSWMS_TALNEVIA", "BD_DDSWMS_CLI", "BD_DDSWMS_NORSARO", "BD_DDSWMS_JALSARO" }.Contains(App.Logado.NomeBancoDadosApres.ToUpper()))
            {
                btnListaPreSaida.IsVisible = true;
                btnListaPreSaidaConferenciaCega.IsVisible = true;
                btnListaDerrubada.IsVisible = true;
            }
            if (new string[] { "BD_DDSWMS_TAGSP2", "BD_DDSWMS_TAGPE", "BD_DDSWMS_TLSPI", "BD_DDSWMS_TLSMG", "BD_DDSWMS_TLSREDEDOR" }.Contains(App.Logado.NomeBancoDadosApres.ToUpper()))
            {
                // The Pré-Carga menu entry exists only for logins whose database is in this list,
                // and it is added to this page instance only.
                var ToolbarPreCarga = new ToolbarItem
                {
                    Text = "Pré-Carga",
                    Order = ToolbarItemOrder.Secondary
                };

                ToolbarPreCarga.Clicked += async (sender, e) =>
                {
                    try
                    {
                        var cargaWs = new FenreNix.Ws.PreCargaWs();
                        var lista = await cargaWs.ListarPendentes();

                        // The page is built with the fetched list before AbrirPaginaModulo repeats
                        // the server and login checks.
                        AbrirPaginaModulo(new FenreNix.Paginas.ModuloPreCarga.ListagemPreCargaPage(lista));
                    }
                    catch(Exception ex)
                    {
                        Util.ExibeMensagem("Erro", ex.Message);
                    }
                };

                // With ten items present, Count - 3 is 7. That places Pré-Carga after Dados da
                // Conexão and before Política de Privacidade, Enviar Log and the user entry.
                ToolbarItems.Insert(ToolbarItems.Count - 3, ToolbarPreCarga);
                // Fracionamento is shown for the same database list that receives Pré-Carga.
                btnFracionamento.IsVisible = true;
            }
        }

        /// <summary>
        /// Switches the sale-side buttons on the e-commerce flag. True shows Romaneio and hides
        /// Separação, Conf. Cega - Saída, Expedição and Embarque; false does the reverse.
        /// </summary>
        void VerificaClienteEcommerce()
        {
            try
            {
                btnListaPreSaida.IsVisible = !App.Logado.Ecommerce;
                btnListaPreSaidaConferenciaCega.IsVisible = !App.Logado.Ecommerce;
                btnListaExpedicao.IsVisible = !App.Logado.Ecommerce;
                btnListaEmbarque.IsVisible = !App.Logado.Ecommerce;

                btnRomaneio.IsVisible = App.Logado.Ecommerce;
            }
            catch (Exception ex)
            {
                // If an exception occurs, the assignments already made stay, and the remaining
                // buttons keep the visibility HabilitaBotoes gave them.
                Util.ExibeMensagem("Home", "Houve um erro ao verificar se o cliente é um e-commerce. " + ex.Message);
            }
        }

        /// <summary>
        /// Repeats the server-settings and login checks for a page the caller has already built.
        /// Because it is async void, callers continue without waiting for the navigation.
        /// </summary>
        private async void AbrirPaginaModulo(ContentPage pagina)
        {
            if (!VerificaDadosServidor())
            {
                await Navigation.PushAsync(new AppWms.Paginas.DadosServidorWsPage());
            }
            else if (App.Logado == null)
            {
                await Navigation.PushAsync(new AppWms.Paginas.Outros.LoginPagePage());
            }
            else
            {
                await Navigation.PushAsync(pagina);
            }
        }

        /// <summary>
        /// Asks the server for a pending countback only when someone is logged in.
        /// </summary>
        private async void VerificarCountbackPendente()
        {
            if (App.Logado == null) 
                return;

            var repCountBack = await FenreNix.Ws.CountbackWs.BuscaCountbackPendente();

            // A Codigo above 0 marks a pending countback. The whole main page is then replaced by
            // the countback page as a new navigation root, so the user starts there instead of at
            // the menu.
            if (repCountBack.Codigo > 0)
            {
                Application.Current.MainPage = new NavigationPage(new FenreNix.Paginas.ContagemCountback.CountbackBiparEnderecoPage(repCountBack));
            }
        }
    }
}
