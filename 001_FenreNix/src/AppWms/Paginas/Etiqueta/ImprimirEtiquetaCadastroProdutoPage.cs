/*
 * Shows a modal list of label printers and, when one is tapped, asks the label web service to
 * print a product-registration label for the product data passed to the constructor. The
 * constructor builds the list view and fills it through Listar before it attaches the tap handler
 * and the layout, so the printer list is fetched while the page is being built. The tapped
 * printer's IdImpressora and the given quantity go into the print call. An empty string back means
 * success, and any other text is shown as an error after the modal has closed.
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
    public class ImprimirEtiquetaCadastroProdutoPage : ContentPage
    {

        /// <summary>
        /// Holds the printers shown in the list; Listar replaces it with a new collection built
        /// from the web service result.
        /// </summary>
        ObservableCollection<ImpressoraEtiqueta> _lista;
        ListView _listView;

        public ImprimirEtiquetaCadastroProdutoPage(string codProduto, string descricao, string cliente, string codigoBarras, uint qtdImpressao)
        {
            Title = "Impressão Etiq. Cad. Prod";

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
                    // Binds to the Nome property of each ImpressoraEtiqueta, so each row shows
                    // only the printer name.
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

            // Runs before ItemTapped is attached and blocks until the printer list arrives; an
            // exception from it leaves the constructor, so the page is never created.
            Listar();


            _listView.ItemTapped += async (sender, e) =>
            {
                try
                {


                    ImpressoraEtiqueta impressora = (ImpressoraEtiqueta)e.Item;

                    String imprime = await ImpressoraEtiquetaWs.ImprimirEtiquetaProdutoCadastroGalrivan(codProduto, descricao, cliente, codigoBarras, impressora.IdImpressora, qtdImpressao);

                    await Navigation.PopModalAsync();
                    // The modal has already been popped at this point, so returned error text is
                    // shown over the page underneath.
                    if (imprime != "")
                    {
                        Util.ExibeMensagem("Erro", imprime);
                        return;
                    }

                    
                           
                
                }
                catch (Exception err)
                {
                    // Exceptions are caught here and shown to the user, and the modal stays open.
                    Util.ExibeMensagem("Erro", err.Message);
                }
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
    
                
                // The service call runs on a separate task and the calling thread waits on it, so
                // the constructor does not return until the list is loaded; a failure comes out of
                // Wait as an AggregateException.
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
