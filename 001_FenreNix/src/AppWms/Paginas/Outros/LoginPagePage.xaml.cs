/*
 * Builds a login screen in code, with login and password entries, an enter button, a title and a
 * version label stacked in a relative layout inside a scroll view. The enter handler checks both
 * fields, then the server address and the app version through static state on App, and then calls
 * the user web service with the credentials upper-cased. On success it stores the user and the
 * company on App and makes the root either the countback page for a pending countback or the main
 * menu. When the menu becomes the root, it then checks for pending picking resupply work.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FenreNix;
using FenreNix.Paginas.RessuprimentoPicking;
using FenreNix.Paginas.ContagemCountback;
using FenreNix.Ws;
using AppWms.Paginas;
using BeanWms.ClassesBean;

namespace AppWms.Paginas.Outros
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class LoginPagePage : ContentPage
    {
        /// <summary>
        /// Kept as a field, unlike the other controls, because OnAppearing needs to focus it.
        /// </summary>
        private Entry edtLogin;

        public LoginPagePage()
        {
            BackgroundImageSource = "fundo.png";

            edtLogin = new Entry
            {
                ReturnType = Xamarin.Forms.ReturnType.Next,
                Placeholder = "Login",
                TextColor = Color.White,
                VerticalOptions = LayoutOptions.Center
            };

            var btnMenu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };
            // Replaces the whole navigation stack with a new NavigationPage over MainPage. The
            // lambda is async but awaits nothing.
            btnMenu.Clicked += async (sender, e) =>
            {
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };
            ToolbarItems.Add(btnMenu);

            var edtSenha = new Entry
            {
                Placeholder = "Senha",
                IsPassword = true,
                TextColor = Color.White,
                VerticalOptions = LayoutOptions.Center
            };

            var btnEntrarLogin = new Button
            {
                Text = "Entrar",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            };

            btnEntrarLogin.Clicked += async (sender, args) =>
            {
                // A null or empty login shows a sheet with only an Ok button. The sheet is
                // discarded rather than awaited, so focus moves back to the entry at once and the
                // handler stops.
                if (edtLogin.Text == null || edtLogin.Text.Equals(""))
                {
                    _ = DisplayActionSheet("Informe o usuário", "Ok", null);
                    edtLogin.Focus();
                    return;
                }

                if (edtSenha.Text == null || edtSenha.Text.Equals(""))
                {
                    _ = DisplayActionSheet("Informe a senha", "Ok", null);
                    edtSenha.Focus();
                    return;
                }

                // Runs before the null check on App.UrlPrincipal. If the URL is still null after
                // this call, the user is sent to the server settings page as the new root.
                Util.VerificaEnderecoServidor();

                if (App.UrlPrincipal == null)
                {
                    Util.ExibeMensagem("Dados de Conexão", "Informe o endereço do servidor!");
                    Application.Current.MainPage = new NavigationPage(new DadosServidorWsPage());
                    return;
                }

                // Stops the login when App.VersaoAppValidada is false, after the user has closed
                // the message.
                if (!App.VersaoAppValidada)
                {
                    await Util.ExibeMensagemAsync("Versão", "Não é possível utilizar o app pois a Versão de Homologação está divergente.");
                    return;
                }

                // Both values are upper-cased before sending, so typing "abc" sends "ABC". Letter
                // case typed by the user does not change the request.
                Usuario u = await UsuarioWs.Detalhe(edtLogin.Text.ToUpper(), edtSenha.Text.ToUpper());

                // A login is accepted only when CodUsuario is positive and Nome is not empty. Both
                // failure paths show the same message.
                if (u.CodUsuario > 0)
                {
                    if (u.Nome.Equals(""))
                    {
                        await DisplayActionSheet("Login ou senha incorretos!", "Ok", null);
                    }
                    else
                    {
                        // App.Logado and App.Empresa are set before any new page is built, so the
                        // pages created next can read them.
                        App.Logado = u;
                        App.Empresa = await EmpresaWs.Detalhe();

                        var countbackPendente = await CountbackWs.BuscaCountbackPendente();
                        // A pending countback, meaning Codigo above zero, takes priority. Its page
                        // becomes the root instead of the menu, and the picking check is skipped.
                        if (countbackPendente.Codigo > 0)
                        {
                            Application.Current.MainPage = new NavigationPage(new CountbackBiparEnderecoPage(countbackPendente));
                        }
                        else
                        {
                            Application.Current.MainPage = new NavigationPage(new MainPage());
                            // Runs only after the menu is already the root, so any page it adds
                            // comes after the menu.
                            await VerificarOperacaoPendente();
                        }
                    }
                }
                else
                {
                    await DisplayActionSheet("Login ou senha incorretos!", "Ok", null);
                    return;
                }
            };

            Label labUsuario = new Label
            {
                Text = "WELDAVIK WMS - ENTRAR",
                FontSize = 32,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };

            Label versao = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.White,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Text = Util.ObterValidacaoVersaoAplicacao(),
            };

            // The large HeightRequest and the padding give the stack room to scroll on small
            // screens.
            var layoutPrincipal = new StackLayout
            {
                Children =
                {
                    labUsuario,
                    edtLogin,
                    edtSenha,
                    btnEntrarLogin,
                    versao
                },
                Padding = 60,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 1500
            };

            // Pins the stack at the origin and sizes it to the parent's current width and height
            // through the two RelativeToParent constraints.
            var scroll = new RelativeLayout
            {
                Children = {
                    {layoutPrincipal, Constraint.Constant(0), Constraint.Constant(0), Constraint.RelativeToParent((parent) => {
                        return parent.Width;
                    }), Constraint.RelativeToParent((parent) => {
                        return parent.Height;
                    })}
                }
            };

            Content = new ScrollView
            {
                Content = scroll
            };
        }

        /// <summary>
        /// Any exception from the resupply lookup or from adding the page is caught and shown as a
        /// message. The login that has already completed is not undone.
        /// </summary>
        private async Task VerificarOperacaoPendente()
        {
            try
            {
                var idSuprimentoPendente = await SuprimentoPickingWs.ObterIdSuprimentoPendenteUsuario(Util.GetUserId());

                // Only a positive id counts as pending. In that case the origin address scan page
                // for finishing picking is added, with false passed to the helper.
                if (idSuprimentoPendente > 0)
                {
                    await Util.AdicionarPaginaNavegacao(new BiparEnderecoOrigemConclusaoPickingPage(), false);
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao verificar pendências: " + ex.Message);
            }
        }

        /// <summary>
        /// Puts the cursor in the login entry every time the page appears, not only the first time.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            edtLogin.Focus();
        }
    }
}
