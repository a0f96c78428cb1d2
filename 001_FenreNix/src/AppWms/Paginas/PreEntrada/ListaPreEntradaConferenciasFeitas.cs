/*
 * Shows the conferences already recorded for one pre-entry as a scrolling list of bordered cards,
 * one for each ConferenciaProdutoEntradaGalrivan in the list passed to the constructor. Each
 * card's frame is bound to its item and carries two tap recognizers that pass the frame itself to
 * the handlers. A single tap reads the item back from the frame, fetches the client and pre-entry
 * details and opens the label listing page for that conference. A double tap asks for
 * confirmation, deletes the conference on the server by its IdConferencia, shows the server's
 * reply and goes back one page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using AppWms.Ws;
using FenreNix;
using FenreNix.Ws;
using FenreNix.Paginas.Etiqueta;


namespace AppWms.Paginas.PreEntrada
{
    public class ListaPreEntradaConferenciasFeitas : ContentPage
    {
        /// <summary>
        /// Pre-entry code that ImprimirEtiqueta passes to PreEntradaWs.DetalheAsync, so the label
        /// page gets the pre-entry this list belongs to.
        /// </summary>
        private int _codPreEntrada;
        /// <summary>
        /// Client id that ImprimirEtiqueta passes to ClienteWs.Detalhe.
        /// </summary>
        private int _idCliente;
        /// <summary>
        /// Bound directly as the items source. A plain List raises no change notifications, so the
        /// cards show its contents as they were when bound.
        /// </summary>
        private List<ConferenciaProdutoEntradaGalrivan> _listaConferencias;

        public ListaPreEntradaConferenciasFeitas(int codPreEntrada, int idCliente, List<ConferenciaProdutoEntradaGalrivan> lista)
        {
            _codPreEntrada = codPreEntrada;
            _idCliente = idCliente;
            _listaConferencias = lista;

            this.Title = "Conferências feitas";

            // MeasureAllItems lets each card take its own height, since the lot, validity, EAN and
            // pallet labels can be hidden per item. Selection is off because all interaction goes
            // through the tap gestures on each card.
            CollectionView collection = new CollectionView
            {
                ItemsSource = _listaConferencias,
                SelectionMode = SelectionMode.None,
                ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label lbProduto = new Label() { Style = Util.GetStyle("labelItemLista") };
                    // Every binding path in this template resolves against the
                    // ConferenciaProdutoEntradaGalrivan item the card is showing.
                    lbProduto.SetBinding(Label.TextProperty, "ProdutoApres");

                    Label lbLote = new Label() { Style = Util.GetStyle("labelItemLista") }; ;
                    lbLote.SetBinding(Label.TextProperty, "Lote", stringFormat: "Lote: {0}");
                    // The *VisivelApres flags on the item decide whether each optional line takes
                    // space in the card.
                    lbLote.SetBinding(Label.IsVisibleProperty, "LoteVisivelApres");

                    Label lbValidade = new Label() { Style = Util.GetStyle("labelItemLista") }; ;
                    lbValidade.SetBinding(Label.TextProperty, "Validade", stringFormat: "Validade: {0:dd/MM/yyyy}");
                    lbValidade.SetBinding(Label.IsVisibleProperty, "ValidadeVisivelApres");

                    Label lbEan = new Label() { Style = Util.GetStyle("labelItemLista") }; ;
                    lbEan.SetBinding(Label.TextProperty, "EanApres");
                    lbEan.SetBinding(Label.IsVisibleProperty, "EanVisivelApres");

                    Label lbQuantidade = new Label() { Style = Util.GetStyle("labelItemLista") }; ;
                    // The format only adds a prefix, so a QuantidadeConferida of 12 shows as "QTD:
                    // 12".
                    lbQuantidade.SetBinding(Label.TextProperty, "QuantidadeConferida", stringFormat: "QTD: {0}");

                    Label lbData = new Label() { Style = Util.GetStyle("labelItemLista") }; ;
                    lbData.SetBinding(Label.TextProperty, "DataHoraConferencia", stringFormat: "Data/Hora: {0:dd/MM/yyyy HH:mm:ss}");

                    Label lbUsuario = new Label() { Style = Util.GetStyle("labelItemLista") }; ;
                    lbUsuario.SetBinding(Label.TextProperty, "UsuarioConferencia", stringFormat: "Usuário: {0}");

                    Label lbPallet = new Label() { Style = Util.GetStyle("labelItemLista") }; ;
                    lbPallet.SetBinding(Label.TextProperty, "PalletConferencia", stringFormat: "Pallet: {0}");
                    lbPallet.SetBinding(Label.IsVisibleProperty, "PalletVisivelApres");

                    // Each FlexLayout stacks one pair of related labels in a column.
                    FlexLayout flexLoteValid = new FlexLayout
                    {
                        Direction = FlexDirection.Column,
                        JustifyContent = FlexJustify.SpaceBetween,
                        Children =
                    {
                        lbLote,
                        lbValidade
                    }
                    };

                    FlexLayout flexQuantEan = new FlexLayout
                    {
                        Direction = FlexDirection.Column,
                        JustifyContent = FlexJustify.SpaceBetween,
                        Children =
                    {
                        lbQuantidade,
                        lbEan
                    }
                    };

                    FlexLayout flexDataUsuario = new FlexLayout
                    {
                        Direction = FlexDirection.Column,
                        JustifyContent = FlexJustify.SpaceBetween,
                        Children =
                    {
                        lbData,
                       lbPallet,
                    }
                    };

                    // Card order, top to bottom: product, lot and validity, quantity and EAN, date
                    // and pallet, then user.
                    StackLayout stLayout = new StackLayout
                    {
                        Children =
                    {
                        lbProduto,
                        flexLoteValid,
                        flexQuantEan,
                        flexDataUsuario,
                        lbUsuario
                    }
                    };

                    Frame frame = new Frame
                    {
                        BackgroundColor = Color.Transparent,
                        BorderColor = Color.Black,
                        Padding = 5,
                        Margin = 5,
                        Content = stLayout
                    };

                    // Binding the frame's context to the item itself is what lets both handlers
                    // read the conference back from the frame passed as the command parameter.
                    frame.SetBinding(Frame.BindingContextProperty, ".");
                    // A single tap starts label printing for this card's conference.
                    TapGestureRecognizer tapPrint = new TapGestureRecognizer();
                    tapPrint.NumberOfTapsRequired = 1;
                    tapPrint.CommandParameter = frame;
                    tapPrint.Command = new Command(ImprimirEtiqueta);


                    // A double tap starts deletion. It is on the same frame as the single-tap
                    // recognizer.
                    TapGestureRecognizer tapExcluir = new TapGestureRecognizer();
                    tapExcluir.NumberOfTapsRequired = 2;
                    tapExcluir.CommandParameter = frame;
                    tapExcluir.Command = new Command(ExcluirConferencia);

                    frame.GestureRecognizers.Add(tapPrint);
                    frame.GestureRecognizers.Add(tapExcluir);

                    // The frame is wrapped in a ContentView, which becomes the template's root
                    // element.
                    ContentView content = new ContentView
                    {
                        Content = frame
                    };
                    return content;
                })
            };

            this.Content = collection;
        }

        /// <summary>
        /// Receives the tapped card's frame. It ignores anything that is null or not a Frame.
        /// </summary>
        private void ImprimirEtiqueta(object obj)
        {
            try
            {
                if (obj != null)
                {
                    if (obj is Frame frame)
                    {
                        // The cast throws if the frame's binding context is not a
                        // ConferenciaProdutoEntradaGalrivan. The catch below handles that, because the
                        // cast runs before any work is scheduled.
                        var conf = (ConferenciaProdutoEntradaGalrivan)frame.BindingContext;
                        // The web calls and navigation run later on the main thread. Exceptions
                        // thrown inside this lambda are not caught by the surrounding try.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            var cliente = await ClienteWs.Detalhe(_idCliente);
                            var preEnt = await PreEntradaWs.DetalheAsync(_codPreEntrada);
                            // Opens the label page with the fetched pre-entry and the tapped
                            // conference.
                            await Util.AdicionarPaginaNavegacao(new ListarEtiquetaPorProduto(preEnt, conf), true);

                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Shows the exception text to the user instead of letting it propagate.
                Util.ExibeMensagem("Erro", $"Falha ao imprimir etiqueta: {ex.Message}");
            }
        }

        /// <summary>
        /// Receives the frame from a double tap. Nothing is deleted unless the user confirms.
        /// </summary>
        private void ExcluirConferencia(object obj)
        {
            try
            {
                if (obj != null)
                {
                    if (obj is Frame frame)
                    {
                        // The same cast rule as in ImprimirEtiqueta applies: a binding context of
                        // another type throws here, before any work is scheduled.
                        var conf = (ConferenciaProdutoEntradaGalrivan)frame.BindingContext;
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            // If the user cancels, no server call is made and the page stays open.
                            bool confirm = await Util.ObterDecisaoUsuario("Confirmação", "Tem certeza que deseja excluir esta conferência?", "Sim", "Cancelar");
                            if (confirm)
                            {
                                // The server's reply string is shown to the user unchanged as the
                                // result.
                                string mensagem = await PreEntradaWs.ExcluirConferencia(conf.IdConferencia);
                                Util.ExibeMensagem("Resultado", mensagem);
                                // Goes back one page after the deletion instead of removing the
                                // card from this list.
                                await Util.VoltarPaginasNavegacao(1);
                            }
                            
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers only failures before scheduling, such as a failed cast. Errors from the
                // confirmation dialog or the web call happen inside the lambda.
                Util.ExibeMensagem("Erro", $"Falha ao excluir conferência: {ex.Message}");
            }
        }

    }
}
