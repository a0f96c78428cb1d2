/*
 * Shows a modal list of label printers and, when one is tapped, asks the web service to print
 * pallet labels for the pre-exit whose code was given. The optional identificador is passed
 * through unchanged. Listar fetches the printer list synchronously in the constructor before the
 * tap handler is attached. The modal is closed after the try/catch, so it closes whether printing
 * succeeds, returns error text or throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using FenreNix;
using FenreNix.Ws;
using AppWms.Models;
using Xamarin.Forms;

namespace AppWms.Paginas.Etiqueta
{
    public class ImprimirEtiquetaPalletSeparacaoPage : ContentPage
    {

        ObservableCollection<ImpressoraEtiqueta> _lista;
        ListView _listView;

        /// <summary>
        /// identificador defaults to an empty string when the caller leaves it out, and that value
        /// is what reaches the print call.
        /// </summary>
        public ImprimirEtiquetaPalletSeparacaoPage(int codPreSaida, string identificador = "")
        {

            Title = "Impressão Etiq. Pallet";

            _lista = new ObservableCollection<ImpressoraEtiqueta>();

            #region Controles de Tela
            var lblTituloTela = new Label { Text = "Escolha a Impressora", FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };

           
            _listView = new ListView
            {
                HasUnevenRows = true,
                HeightRequest = 40,
                ItemTemplate = new DataTemplate(() =>
                {

                    Label descricaoLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)) };
                    descricaoLabel.SetBinding(Label.TextProperty, "Nome");

                    var esquerda = new ViewCell();
                    esquerda.View = new StackLayout
                    {
                        Padding = new Thickness(0, 10),
                        Orientation = StackOrientation.Vertical,
                        Children = {
                            descricaoLabel
                        }
                    };

                    return esquerda;
                })
            };

            Listar();


            _listView.ItemTapped += async (sender, e) =>
            {
                try
                {

                    
                    ImpressoraEtiqueta impEt = (ImpressoraEtiqueta)e.Item;

                    // Sends only the pre-exit code, the tapped printer's IdImpressora and
                    // identificador; an empty string back means the print succeeded.
                    string resultadoImprimir = await ImpressoraEtiquetaWs.ImprimirEtiquetaPalletPreSaidaConferenciaCegaGalrivan(codPreSaida, impEt.IdImpressora, identificador);


                    if (resultadoImprimir != "")
                    {
                        Util.ExibeMensagem("Erro", resultadoImprimir);

                    }

                }
                catch (Exception err)
                {
                    // Exception text is prefixed with "Falha ao imprimir! ", which sets a thrown
                    // failure apart from error text returned by the service.
                    Util.ExibeMensagem("Erro", "Falha ao imprimir! " + err.Message);
                }

                // Runs on every path through the handler, including after a caught exception, so
                // the operator returns to the previous page in all cases.
                await Navigation.PopModalAsync();
            };

            #endregion Controles de Tela

            #region Montando Layout
            var sclProdutoEndereco = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = _listView };

            this.Content = new StackLayout
            {
                Padding = new Thickness(10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {                  
                    lblTituloTela,
                    sclProdutoEndereco,                  
                }
            };
            #endregion Montando Layout
        }


        void Listar()
        {

            try
            {
                List<ImpressoraEtiqueta> listaProduto = new List<ImpressoraEtiqueta>();
    
                
                // The worker task plus Wait blocks the constructor until the printers are loaded;
                // if the service call fails, the catch below rethrows the AggregateException and
                // page construction fails.
                var task = new System.Threading.Tasks.Task(() =>
                {
                    listaProduto = ImpressoraEtiquetaWs.ListaImpressoraEtiqueta().Result;           

                });
                task.Start();
                task.Wait();

                _lista = new ObservableCollection<ImpressoraEtiqueta>(listaProduto);

              
                IEnumerable<ImpressoraEtiqueta> lista = _lista;

                _listView.ItemsSource = lista;

               

            }
            catch (Exception)
            {
                throw;
            }
        }

    }
}
