/*
 * Builds, in code, a screen that edits the one saved server connection record (id 1), with an IP
 * entry and a port entry filled from the local store when that row exists. The dadosServidor field
 * carries the row read in the constructor over to the Salvar handler, and its state picks the
 * branch: null or Id 0 inserts a new record with Id 1, anything else updates that same instance.
 * On either path the IP is required, a blank port becomes an empty string, the values are copied
 * into FenreNix.App.UrlPrincipal and UrlPorta, the logged-in user is cleared and the app's main
 * page is replaced by a login page.
 */
using System;
using AppWms.Classes;
using AppWms.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AppWms.Paginas
{
	public class DadosServidorWsPage : ContentPage
	{
        Entry txtIpServidor;
        Entry txtPortaServidor;

        /// <summary>
        /// Row read at construction. It stays null or has Id 0 when nothing was stored or the read
        /// failed, and that sends the save down the insert path.
        /// </summary>
        DadosServidor dadosServidor;
        /// <summary>
        /// A new DadosServidorDb is created for each read or write and disposed right after that
        /// single call.
        /// </summary>
        DadosServidorDb dadosServidorDb;

		public DadosServidorWsPage ()
		{
            Title = "Dados de Conexão";
            BackgroundImageSource = "fundo.png";
            
            txtIpServidor = new Entry { FontSize = 14, FontAttributes = FontAttributes.Bold };
            // The numeric keyboard only changes the on-screen keyboard. The port is kept and saved
            // as a string and is never parsed here.
            txtPortaServidor = new Entry { FontSize = 14, FontAttributes = FontAttributes.Bold, Keyboard = Keyboard.Numeric };

            Label lblIpServidor = new Label { Text = "IP do Servidor", TextColor = Color.White };
            Label lblPortaServidor = new Label { Text = "Porta", TextColor = Color.White };

            dadosServidorDb = new DadosServidorDb();
            try
            {
                // Id 1 is the only id read or written on this page, so at most one server
                // configuration is kept.
                dadosServidor = dadosServidorDb.ObterPorId(1);
                dadosServidorDb.Dispose();
                // When nothing is stored, for example on first run, both entries start empty.
                if (dadosServidor != null && dadosServidor.Id > 0)
                {
                    txtIpServidor.Text = dadosServidor.IpServidor;
                    txtPortaServidor.Text = dadosServidor.Porta;
                }
            }
            catch (Exception)
            {
                // A new DadosServidor has Id 0, so after a failed read the first save inserts
                // instead of updating.
                dadosServidor = new DadosServidor();
            }

            Button btnGravarDados = new Button { Text = "Salvar", FontSize = 22, FontAttributes = FontAttributes.Bold };

            btnGravarDados.Clicked += async (sender, e) =>
            {
                // Only null or an empty string is rejected; an IP of spaces passes and is saved.
                if (txtIpServidor.Text == null || txtIpServidor.Text.Equals(""))
                {
                    DisplayActionSheet("Informe o IP do servidor", "Ok", null);
                    txtIpServidor.Focus();
                    return;
                }

                // Turns a null port into "" so the stored record and App.UrlPorta hold an empty
                // string rather than null.
                if (txtPortaServidor.Text == null || txtPortaServidor.Text.Equals("")) { txtPortaServidor.Text = ""; }

                if (dadosServidor == null || dadosServidor.Id == 0)
                {
                    try
                    {
                        // The Id is fixed at 1 so that ObterPorId(1) finds this record the next
                        // time the page opens.
                        dadosServidor = new DadosServidor { Id = 1, IpServidor = txtIpServidor.Text, Porta = txtPortaServidor.Text };
                        dadosServidorDb = new DadosServidorDb();
                        dadosServidorDb.Insert(dadosServidor);
                        dadosServidorDb.Dispose();

                        // Copying into the App statics makes the new address apply to later calls
                        // without a restart.
                        FenreNix.App.UrlPrincipal = dadosServidor.IpServidor;
                        FenreNix.App.UrlPorta = dadosServidor.Porta;

                        await DisplayAlert("Dados Servidor", "Dados gravados com sucesso", "Ok");

                        // Clearing Logado and replacing MainPage makes the user log in again
                        // against the newly saved server.
                        FenreNix.App.Logado = null;

                        Application.Current.MainPage = new NavigationPage(new Outros.LoginPagePage());
                    }
                    catch (Exception exeption)
                    {
                        dadosServidorDb.Dispose();
                        await DisplayAlert("Dados Servidor - Insert", String.Format("Houve um procedimento não previsto ao tentar realizar a gravação dos dados {0}", exeption.Message), "Ok");
                    }
                }
                else
                {
                    try
                    {
                        // The loaded instance is changed in memory before Update. Its Id stays
                        // nonzero, so a later save takes the update branch again even if this one
                        // throws.
                        dadosServidor.IpServidor = txtIpServidor.Text;
                        dadosServidor.Porta = txtPortaServidor.Text;

                        dadosServidorDb = new DadosServidorDb();
                        dadosServidorDb.Update(dadosServidor);
                        dadosServidorDb.Dispose();

                        FenreNix.App.UrlPrincipal = dadosServidor.IpServidor;
                        FenreNix.App.UrlPorta = dadosServidor.Porta;

                        await DisplayAlert("Dados Servidor", "Dados gravados com sucesso", "Ok");

                        Application.Current.MainPage = new NavigationPage(new FenreNix.MainPage());

                        FenreNix.App.Logado = null;

                        Application.Current.MainPage = new NavigationPage(new Outros.LoginPagePage());
                    }
                    catch (Exception exeption)
                    {
                        dadosServidorDb.Dispose();
                        await DisplayAlert("Dados Servidor - Update", String.Format("Houve um procedimento não previsto ao tentar realizar a atualização dos dados {0}", exeption.Message), "Ok");
                    }
                }
            };

            StackLayout stackDados = new StackLayout
            {
                Children = { lblIpServidor, txtIpServidor, lblPortaServidor, txtPortaServidor, btnGravarDados },
                Padding = 30
            };
            
            ScrollView scrollView = new ScrollView { Content = stackDados };

            Content = scrollView;
		}

        /// <summary>
        /// Repeats the validation and insert-or-update steps of the Clicked lambda in the
        /// constructor. A change to one has to be copied to the other to keep them alike.
        /// </summary>
        private async void btnGravarDados_ClickedAsync(object sender, System.EventArgs e)
        {
            if (txtIpServidor.Text == null || txtIpServidor.Text.Equals(""))
            {
                DisplayActionSheet("Informe o IP do servidor", "Ok", null);
                txtIpServidor.Focus();
                return;
            }

            if (txtPortaServidor.Text == null || txtPortaServidor.Text.Equals("")) { txtPortaServidor.Text = ""; }

            if (dadosServidor == null || dadosServidor.Id == 0)
            {
                try
                {
                    dadosServidor = new DadosServidor { Id = 1, IpServidor = txtIpServidor.Text, Porta = txtPortaServidor.Text };
                    dadosServidorDb = new DadosServidorDb();
                    dadosServidorDb.Insert(dadosServidor);
                    dadosServidorDb.Dispose();

                    FenreNix.App.UrlPrincipal = dadosServidor.IpServidor;
                    FenreNix.App.UrlPorta = dadosServidor.Porta;

                    await DisplayAlert("Dados Servidor", "Dados gravados com sucesso", "Ok");
                    
                    FenreNix.App.Logado = null;

                    Application.Current.MainPage = new NavigationPage(new Outros.LoginPagePage());
                }
                catch (Exception exeption)
                {
                    dadosServidorDb.Dispose();
                    await DisplayAlert("Dados Servidor - Insert", String.Format("Houve um procedimento não previsto ao tentar realizar a gravação dos dados {0}", exeption.Message), "Ok");
                }
            }
            else
            {
                try
                {
                    dadosServidor.IpServidor = txtIpServidor.Text;
                    dadosServidor.Porta = txtPortaServidor.Text;

                    dadosServidorDb = new DadosServidorDb();
                    dadosServidorDb.Update(dadosServidor);
                    dadosServidorDb.Dispose();

                    FenreNix.App.UrlPrincipal = dadosServidor.IpServidor;
                    FenreNix.App.UrlPorta = dadosServidor.Porta;

                    await DisplayAlert("Dados Servidor", "Dados gravados com sucesso", "Ok");

                    Application.Current.MainPage = new NavigationPage(new FenreNix.MainPage());

                    FenreNix.App.Logado = null;
                    
                    Application.Current.MainPage = new NavigationPage(new Outros.LoginPagePage());
                }
                catch (Exception exeption)
                {
                    dadosServidorDb.Dispose();
                    await DisplayAlert("Dados Servidor - Update", String.Format("Houve um procedimento não previsto ao tentar realizar a atualização dos dados {0}", exeption.Message), "Ok");
                }
            }
        }
    }
}
