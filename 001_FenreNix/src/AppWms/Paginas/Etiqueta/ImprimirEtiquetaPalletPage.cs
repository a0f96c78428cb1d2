/*
 * Shows a modal where the operator enters how many pallet labels to print, picks a label size and
 * then taps a printer to send the print request. Listar loads the printer list synchronously in
 * the constructor, and the quantity entry gets focus each time the page appears. A tap first
 * checks the quantity, then passes the pre-entry data given to the constructor, the printer id,
 * the quantity and the chosen size text to the web service. An empty string back means success,
 * and any other text is shown as an error once the modal has closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using FenreNix;
using FenreNix.Ws;
using AppWms.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AppWms.Paginas.Etiqueta
{
    public class ImprimirEtiquetaPalletPage : ContentPage
    {

        ObservableCollection<ImpressoraEtiqueta> _lista;
        ListView _listView;
        Entry _txtQuantidadeEtiquetas;
        Picker _tamanhoImpressao;
        public ImprimirEtiquetaPalletPage(int codPreEntrada, string nomeFornecedor, string nomeCliente, string nf, string dataEntrada, string nfFornecedor, string identificador = "")
        {

            Title = "Impressão Etiq. Pallet";

            _lista = new ObservableCollection<ImpressoraEtiqueta>();

            #region Controles de Tela
            var lblTituloTela = new Label { Text = "Escolha a Impressora", FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };

            // MaxLength 2 keeps typed input to at most two characters, so a value such as 99 still
            // reaches the range check below.
            _txtQuantidadeEtiquetas = new Entry { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)), Keyboard = Keyboard.Numeric, Placeholder = "Qtd. Etiquetas", MaxLength = 2, HorizontalOptions = LayoutOptions.FillAndExpand };

            var lblTamanhoEtiqueta = new Label { Text = "Tamanho Etiqueta", FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };

            _tamanhoImpressao = new Picker { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Entry)), HorizontalOptions = LayoutOptions.FillAndExpand};
            _tamanhoImpressao.Items.Add("10x5");
            _tamanhoImpressao.Items.Add("5x5");
            // Preselecting index 0 makes SelectedItem "10x5" unless the operator changes it, so
            // SelectedItem.ToString() in the tap handler has a value to send.
            _tamanhoImpressao.SelectedIndex = 0;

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

                    // Text that Util.IsNumericInteiroPositivo rejects is cleared and the entry
                    // refocused, and ushort.Parse is never reached for it.
                    if(!Util.IsNumericInteiroPositivo(_txtQuantidadeEtiquetas.Text))
                    {
                        Util.ExibeMensagem("Etiquetas", "Informe a quantidade de etiquetas!");
                        _txtQuantidadeEtiquetas.Text = "";
                        _txtQuantidadeEtiquetas.Focus();
                        return;
                    }

                    ushort qtdEtiquetas = ushort.Parse(_txtQuantidadeEtiquetas.Text);

                    // Example: "15" passes the numeric check and parses to 15, which fails this 1
                    // to 10 range, so the field is cleared and refocused and no printer request is
                    // sent.
                    if (qtdEtiquetas < 1 || qtdEtiquetas > 10)
                    {
                        Util.ExibeMensagem("Etiquetas", "Informe uma quantidade entre 1 e 10");
                        _txtQuantidadeEtiquetas.Text = "";
                        _txtQuantidadeEtiquetas.Focus();
                        return;
                    }

                    
                    ImpressoraEtiqueta impEt = (ImpressoraEtiqueta)e.Item;   

                    // Arguments are positional: identificador goes before the printer id and
                    // nfFornecedor goes last, which differs from the constructor's order, so both
                    // signatures must be kept in step. The size is sent as the picker's text, such
                    // as "5x5".
                    string impresso = await ImpressoraEtiquetaWs.ImprimirEtiquetaPalletGalrivan(codPreEntrada, nomeFornecedor, nomeCliente, nf, dataEntrada, identificador, impEt.IdImpressora, qtdEtiquetas, _tamanhoImpressao.SelectedItem.ToString(),nfFornecedor);

                    // The modal closes before the result is checked, so error text returned by the
                    // service is shown over the previous page.
                    await Navigation.PopModalAsync();
                    
                    if (impresso != "")
                    {
                        Util.ExibeMensagem("Erro", impresso);                      
                    }

                }
                catch (Exception err)
                {
                    // Exceptions are shown to the user and the modal stays open.
                    Util.ExibeMensagem("Erro", err.Message);
                }
            };

            #endregion Controles de Tela

            #region Montando Layout
            // All controls sit in one StackLayout inside a single ScrollView, so the quantity
            // field, the size picker and the printer list scroll together.
            var sclProdutoEndereco = new StackLayout()
            {
                Padding = new Thickness(10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {                  
                    lblTituloTela, _txtQuantidadeEtiquetas, lblTamanhoEtiqueta, _tamanhoImpressao, _listView                
                }
            };
         

            var sclListaMasterConteudo = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = sclProdutoEndereco };

            this.Content = sclListaMasterConteudo;
   
            #endregion Montando Layout
        }


        void Listar()
        {

            try
            {
                List<ImpressoraEtiqueta> listaProduto = new List<ImpressoraEtiqueta>();
    
                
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


        protected override void OnAppearing()
        {
            base.OnAppearing();            
            // Puts the cursor in the quantity entry each time the page appears, so the operator
            // can type the count straight away.
            this._txtQuantidadeEtiquetas.Focus();
        }

    }
}
