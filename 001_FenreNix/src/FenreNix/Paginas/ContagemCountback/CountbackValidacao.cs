/*
 * Page shown when a countback count ends with a divergence, offering two ways out. Recontar pushes
 * a new CountbackProdutoPage for the same countback object. Finalizar asks CountbackWs to finalize
 * it, reports the outcome, and then replaces the whole navigation stack with a fresh MainPage.
 */
using System;
using Xamarin.Forms;
using FenreNix.Models;
using FenreNix.Ws;

namespace FenreNix.Paginas.ContagemCountback
{
    public class CountbackValidacao : ContentPage
    {
        /// <summary>
        /// This same instance is passed to the recount page, so a recount works on this object
        /// rather than on a copy.
        /// </summary>
        private readonly Countback _countback;

        public CountbackValidacao(Countback countback)
        {
            _countback = countback;
            Title = "Countback";
            BackgroundImageSource = "fundo.png";

            Label lblfinalizacao = new Label
            {
                Margin = new Thickness(0, 40, 0, 0),
                Text = $"Contagem Finalizada!",
                TextColor = Color.White,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Title, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };

            // Fixed text: the page itself does not check whether the counts differ.
            Label lbldivergencia = new Label
            {
                Margin = new Thickness(0, 20, 0, 20),
                Text = $"Atenção!\n Houve uma divergência na contagem, deseja:",
                TextColor = Color.White,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };

            Button btnRecontar = new Button()
            {
                Margin = new Thickness(0, 20, 0, 0),
                Text = "Recontar",
                BackgroundColor = Color.LightCoral,
                TextColor = Color.White,
                CornerRadius = 6,
                HeightRequest = 60,
                WidthRequest = 250,
                HorizontalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button))
            };
            // Pushes on top of this page, so going back returns here.
            btnRecontar.Clicked += async (sender, e) =>
            {
                await Navigation.PushAsync(new CountbackProdutoPage(_countback));
            };

            Button btnFinalizar = new Button()
            {
                Margin = new Thickness(0, 20, 0, 0),
                Text = "Finalizar",
                BackgroundColor = Color.LimeGreen,
                TextColor = Color.White,
                CornerRadius = 6,
                HeightRequest = 60,
                WidthRequest = 250,
                HorizontalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button))
            };
            btnFinalizar.Clicked += async (sender, e) =>
            {
                // The second argument is always true; a false result changes only the message
                // shown.
                if (await CountbackWs.Finalizar(_countback.Codigo, true))
                    Util.ExibeMensagem("Sucesso", "Countback finalizado com sucesso!");
                else
                    Util.ExibeMensagem("Aviso", "Ocorreu um erro finalizar o countback!");
               
                // Runs whether or not finalization succeeded and drops every page on the stack,
                // this one included, in favour of a new MainPage root.
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };

            StackLayout stkLayout = new StackLayout
            {
                Children =
                {
                    lblfinalizacao,
                    lbldivergencia,
                    btnRecontar,
                    btnFinalizar
                }
            };

            Content = stkLayout;
        }

        /// <summary>
        /// Same steps as the recount button's lambda.
        /// </summary>
        private async void btnRecontar_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new CountbackProdutoPage(_countback));
        }

        /// <summary>
        /// Same steps as the finalize button's lambda: finalize, show a message, then reset the
        /// root page.
        /// </summary>
        private async void btnFinalizar_Clicked(object sender, EventArgs e)
        {
            if (await CountbackWs.Finalizar(_countback.Codigo, true))
                Util.ExibeMensagem("Sucesso", "Countback finalizado com sucesso!");
            else
                Util.ExibeMensagem("Aviso", "Ocorreu um erro finalizar o countback!");

            Application.Current.MainPage = new NavigationPage(new MainPage());
        }
    }
}
