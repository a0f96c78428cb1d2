/*
 * Shows the checks already recorded for an outbound pre-shipment as a scrollable list of bordered
 * cards, one per item, and reacts to taps on each card. The constructor stores the shipment code,
 * the client id and the list, then builds a CollectionView whose template binds each label to a
 * property of the item. A single tap opens a label-printing page, filled from the item and from
 * client and inbound-entry details fetched from web services. A double tap asks for confirmation,
 * deletes the check through a web service and navigates back one step. Both handlers find the item
 * through the BindingContext of the tapped frame.
 */
using FenreNix;
using FenreNix.Ws;
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using AppWms.Ws;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AppWms.Paginas.PreEntrada
{
    public class ListaPreSaidaConferenciasFeitasPage : ContentPage
    {
        /// <summary>
        /// Passed unchanged to the label-printing page as the shipment code.
        /// </summary>
        private int _codPreSaida;
        /// <summary>
        /// Client id used to fetch client details (name and default label type) when printing.
        /// </summary>
        private int _idCliente;
        /// <summary>
        /// Used directly as ItemsSource, and a List&lt;T&gt; raises no change notifications, so
        /// items added or removed after construction do not appear in the view.
        /// </summary>
        private List<ConferenciaProdutoPreSaida> _listaConferencias;

        public ListaPreSaidaConferenciasFeitasPage(int codPreSaida, int idCliente, List<ConferenciaProdutoPreSaida> lista)
        {
            _codPreSaida = codPreSaida;
            _idCliente = idCliente;
            _listaConferencias = lista;

            Title = "Conferências feitas";

            CollectionView collectionView = new CollectionView
            {
                ItemsSource = _listaConferencias,
                SelectionMode = SelectionMode.None,
                ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label lblDesProduto = new Label
                    {
                        Style = Util.GetStyle("labelItemLista")
                    };

                    lblDesProduto.SetBinding(Label.TextProperty, "ProdutoApres");

                    Label lblLote = new Label
                    {
                        Style = Util.GetStyle("labelItemLista")
                    };

                    // The text gets a "Lote: " prefix, and visibility comes from a separate flag
                    // on the item, so a card with no relevant lot simply drops the line.
                    lblLote.SetBinding(Label.TextProperty, "Lote", BindingMode.Default, null, "Lote: {0}");
                    lblLote.SetBinding(Label.IsVisibleProperty, "LoteVisibleApress");

                    Label lblValidade = new Label
                    {
                        Style = Util.GetStyle("labelItemLista")
                    };

                    // The date is formatted day/month/year with zero padding, so day 5 of month 3
                    // shows as "05/03/" followed by the four-digit year.
                    lblValidade.SetBinding(Label.TextProperty, "Validade", BindingMode.Default, null, "Validade: {0:dd/MM/yyyy}");
                    lblValidade.SetBinding(Label.IsVisibleProperty, "ValidadeVisibleApress");

                    Label lblEAN = new Label
                    {
                        Style = Util.GetStyle("labelItemLista")
                    };

                    lblEAN.SetBinding(Label.TextProperty, "EanApres");
                    lblEAN.SetBinding(Label.IsVisibleProperty, "EanVisivelApres");

                    Label lblQtde = new Label
                    {
                        Style = Util.GetStyle("labelItemLista")
                    };

                    lblQtde.SetBinding(Label.TextProperty, "QuantidadeConferida", BindingMode.Default, null, "QTD: {0}");

                    Label lblDataConferencia = new Label
                    {
                        Style = Util.GetStyle("labelItemLista")
                    };

                    lblDataConferencia.SetBinding(Label.TextProperty, "DataHoraConferencia", BindingMode.Default, null,
                        "Data/Hora: {0:dd/MM/yyyy HH:mm:ss}");

                    Label lblUsuarioConferencia = new Label
                    {
                        Style = Util.GetStyle("labelItemLista")
                    };

                    lblUsuarioConferencia.SetBinding(Label.TextProperty, "UsuarioConferencia", BindingMode.Default, null, "Usuário: {0}");

                    Label lblPalletConferencia = new Label
                    {
                        Style = Util.GetStyle("labelItemLista")
                    };

                    lblPalletConferencia.SetBinding(Label.TextProperty, "PalletConferencia", BindingMode.Default, null, "Pallet: {0}");
                    lblPalletConferencia.SetBinding(Label.IsVisibleProperty, "PalletVisivelApres");

                    // Lot and validity are grouped in one vertical column, and quantity and EAN in
                    // another, with space spread around the children.
                    FlexLayout flLoteValidade = new FlexLayout { Direction = FlexDirection.Column, JustifyContent = FlexJustify.SpaceAround };
                    flLoteValidade.Children.Add(lblLote);
                    flLoteValidade.Children.Add(lblValidade);

                    FlexLayout flQtdEan = new FlexLayout { Direction = FlexDirection.Column, JustifyContent = FlexJustify.SpaceAround };
                    flQtdEan.Children.Add(lblQtde);
                    flQtdEan.Children.Add(lblEAN);

                    StackLayout stackLayout = new StackLayout
                    {
                        Children =
                    {
                        lblDesProduto,
                        flLoteValidade,
                        flQtdEan,
                        lblPalletConferencia,
                        lblDataConferencia,
                        lblUsuarioConferencia
                    }
                    };

                    Frame frame = new Frame
                    {
                        BackgroundColor = Color.Transparent,
                        BorderColor = Color.Black,
                        Padding = new Thickness(5, 5, 5, 5),
                        Margin = new Thickness(5, 5, 5, 5),
                        Content = stackLayout
                    };

                    // The tap handlers read the item back from this frame's BindingContext, so the
                    // frame must carry the whole item, which the "." path provides.
                    frame.SetBinding(Frame.BindingContextProperty, ".");

                    // With both single and double tap recognizers on one frame, Android fires the
                    // single-tap print only once no second tap follows, so a double tap only deletes.
                    TapGestureRecognizer tapGesture = new TapGestureRecognizer
                    {
                        NumberOfTapsRequired = 1
                    };
                    // The parameter is the frame rather than the item, so the handler reads
                    // whatever item the frame is bound to at the moment of the tap.
                    tapGesture.CommandParameter = frame;
                    tapGesture.Command = new Command(ImprimirEtiqueta);
                    frame.GestureRecognizers.Add(tapGesture);

                    TapGestureRecognizer tapGestureExcluir = new TapGestureRecognizer
                    {
                        NumberOfTapsRequired = 2
                    };
                    tapGestureExcluir.CommandParameter = frame;
                    tapGestureExcluir.Command = new Command(ExcluirConferencia);
                    frame.GestureRecognizers.Add(tapGestureExcluir);

                    return new ContentView
                    {
                        Content = frame
                    };
                })
            };

            Content = collectionView;
        }

        /// <summary>
        /// Returns as soon as the work is scheduled on the main thread. A null parameter or one
        /// that is not a Frame is ignored without any message. The outer catch only covers the cast
        /// and the scheduling.
        /// </summary>
        private void ImprimirEtiqueta(object obj)
        {
            try
            {
                if(obj != null)
                {
                    Frame frame = obj as Frame;
                    if(frame != null)
                    {
                        // A direct cast throws if the context has another type, and the outer
                        // catch reports that. A null context yields null, and the first member
                        // access then fails inside the lambda.
                        ConferenciaProdutoPreSaida conferencia = (ConferenciaProdutoPreSaida)frame.BindingContext;

                        // Exceptions inside this async lambda run after the handler has returned,
                        // so they are caught inside the lambda itself.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            // The remote calls run strictly in sequence: client details, then the
                            // inbound entry id linked to this shipment item, then that entry's
                            // details, which give the invoice number and the entry date. A failure
                            // at any step skips the page. A Validade whose year is 1, the default
                            // DateTime, is sent as an empty string.
                            try
                            {
                            //dados do cliente
                            Cliente detCliente = await ClienteWs.Detalhe(_idCliente);

                            //obtendo NF da entrada
                            PreEntradaGalrivan detEntrada = await PreEntradaWs.DetalheAsync(await PreEntradaWs.ObterIdEntradaVinculadaItemSaidaAsync(conferencia.IdPreSaidaItem));

                            //validade
                            string validade = conferencia.Validade.Year > 1 ? conferencia.Validade.ToString("dd/MM/yyyy") : "";

                            // The check's own label type wins. When it is null or empty, the
                            // client's default is used instead, so an empty value on the check and
                            // type X on the client prints type X.
                            string tipoEtiqueta = conferencia.TipoEtiquetaPadrao;
                            if (string.IsNullOrEmpty(tipoEtiqueta))
                            {
                                tipoEtiqueta = detCliente.TipoEtiquetaPadrao;
                            }

                            Paginas.Etiqueta.ImprimirEtiquetaProdutoQrCodePage page =
                                new Paginas.Etiqueta.ImprimirEtiquetaProdutoQrCodePage(
                                _codPreSaida, conferencia.IdProduto, conferencia.CodProduto,
                                conferencia.DescricaoProduto, detCliente.Nome, conferencia.Ean,
                                detEntrada.Nf, conferencia.Lote, validade, detEntrada.DataEntrada,
                                tipoEtiqueta, conferencia.Fornecedor, conferencia.Embalagem);
                            await Util.AdicionarPaginaNavegacao(page, true);
                            }
                            catch (Exception ex)
                            {
                                Util.ExibeMensagem("Erro", "Falha ao imprimir etiqueta: " + ex.Message);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao imprimir etiqueta: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on a double tap and follows the same pattern as printing: validate the frame, cast
        /// its context, then do the interactive work on the main thread.
        /// </summary>
        private void ExcluirConferencia(object obj)
        {
            try
            {
                if (obj != null)
                {
                    Frame frame = obj as Frame;
                    if (frame != null)
                    {
                        ConferenciaProdutoPreSaida conf = (ConferenciaProdutoPreSaida)frame.BindingContext;

                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            try
                            {
                            // Cancelling returns before any remote call, so neither the server nor
                            // the list changes.
                            if (!await Util.ObterDecisaoUsuario("Confirmação",
                                "Tem certeza que deseja excluir esta conferência?", "Sim", "Cancelar"))
                                return;

                            // The server's reply text is shown as-is. The code does not remove the
                            // item from _listaConferencias and only navigates back one step
                            // afterwards.
                            string resultado = await PreSaidaConferenciaCegaWs.ExcluirConferenciaAsync(conf.IdConferencia);
                            Util.ExibeMensagem("Resultado", resultado);
                            await Util.VoltarPaginasNavegacao(1);
                            }
                            catch (Exception ex)
                            {
                                Util.ExibeMensagem("Erro", "Falha ao excluir conferência: " + ex.Message);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ExibeMensagem("Erro", "Falha ao excluir conferência: " + ex.Message);
            }
        }
    }
}
