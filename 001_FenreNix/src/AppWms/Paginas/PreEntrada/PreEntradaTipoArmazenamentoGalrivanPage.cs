/*
 * Lets the user choose how an inbound pre-entry is stored: the whole remaining balance of a
 * pallet, or product by product. Each choice pushes a page that receives the same entry code,
 * pallet identifier and client id. The pallet option is hidden when the identifier is an empty
 * string. A Menu toolbar item replaces the whole navigation with a new stack rooted at the main
 * page.
 */
using FenreNix;
using System;
using Xamarin.Forms;

namespace AppWms.Paginas.PreEntrada
{
    public class PreEntradaTipoArmazenamentoGalrivanPage : ContentPage
    {
        public PreEntradaTipoArmazenamentoGalrivanPage(int codPreEntrada, string identificadorPallet, int idCliente)
        {
            Title = "Tipo de Armazenamento";

            ToolbarItem menu = new ToolbarItem
            {
                Text = "Menu",
                Order = ToolbarItemOrder.Primary
            };
            // Assigning MainPage instead of pushing discards the current navigation stack, so Back
            // cannot return to this flow.
            menu.Clicked += async (sender, e) => {
                Application.Current.MainPage = new NavigationPage(new MainPage());
            };
            this.ToolbarItems.Add(menu);

            // Visibility compares only against "", so a null identifier leaves this button
            // visible.
            Button buttonTodoSaldoPallet = new Button
            {
                Text = "Todo Saldo do Pallet",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = identificadorPallet != ""
            };

            buttonTodoSaldoPallet.Clicked += async (sender, e) => {
                await Navigation.PushAsync(new PreEntradaProdutoArmazenamentoPorPalletGalrivanPage(codPreEntrada, identificadorPallet, idCliente));
            };

            Button buttonPorProduto = new Button
            {
                Text = "Por Produto",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            buttonPorProduto.Clicked += async (sender, e) => {
                // Always shown, and it receives the pallet identifier even when that identifier is
                // empty.
                await Navigation.PushAsync(new ListaPreEntradaProdutoArmazenamentoGalrivanPage(codPreEntrada, identificadorPallet, idCliente));
            };

            StackLayout stackLayout = new StackLayout
            {
                Padding = 10.0d,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {                
                    buttonTodoSaldoPallet,
                    buttonPorProduto
                }
            };

            Content = stackLayout;
        }
    }
}
