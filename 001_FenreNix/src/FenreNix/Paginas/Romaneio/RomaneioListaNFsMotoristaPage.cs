/*
 * Shows the invoices of a romaneio supplied by the caller and asks the driver to confirm them with
 * a checkbox before signing. The list view is bound directly to the given RomaneioItem list, and
 * the page makes no request of its own. Ticking the box pushes RomaneioAssinaturaMotoristaPage
 * with the romaneio and shipping address ids. Each time the page reappears, the box is reset from
 * _checkBoxState.
 */
using System.Collections.Generic;
using FenreNix.Classes;
using Xamarin.Forms;

namespace FenreNix.Paginas.Romaneio
{
    public class RomaneioListaNFsMotoristaPage : ContentPage
    {
        int _idRomaneio;
        int _idEnderecoExpedicao;

        List<RomaneioItem> _listaBean;

        ListView _listView;
        CheckBox _checkBox;
        Label _checkBoxLabel;
        bool _checkBoxState;

        /// <summary>
        /// listaBean is bound as given. idRomaneio appears in the title and, together with
        /// idEnderecoExpedicao, is passed on to the signature page.
        /// </summary>
        public RomaneioListaNFsMotoristaPage(int idRomaneio, List<RomaneioItem> listaBean, int idEnderecoExpedicao)
		{
            this._idRomaneio = idRomaneio;
            this._listaBean = listaBean;
            this._idEnderecoExpedicao = idEnderecoExpedicao;

			this.Title = "Lista de NFs do Romaneio: " + idRomaneio;
			this.BackgroundImageSource = "fundo.png";

            _listView = new ListView
            {
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(() =>
                {
                    // Each cell stacks four white labels bound to NfeApres, ChaveAcessoApres,
                    // QtdVolumesTotalApres and QtdVolumesLidosApres. The negative Spacing below
                    // draws these labels closer together than the default spacing.
                    Label nfeApresentacao = new Label();
                    nfeApresentacao.SetBinding(Label.TextProperty, "NfeApres");
                    nfeApresentacao.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    nfeApresentacao.FontAttributes = FontAttributes.Bold;
                    nfeApresentacao.TextColor = Color.White;

                    Label chaveAcessoApresentacao = new Label();
                    chaveAcessoApresentacao.SetBinding(Label.TextProperty, "ChaveAcessoApres");
                    chaveAcessoApresentacao.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    chaveAcessoApresentacao.TextColor = Color.White;

                    Label qtdVolumesTotalancesentacao = new Label();
                    qtdVolumesTotalancesentacao.SetBinding(Label.TextProperty, "QtdVolumesTotalApres");
                    qtdVolumesTotalancesentacao.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    qtdVolumesTotalancesentacao.TextColor = Color.White;

                    Label qtdVolumesLidosApresentacao = new Label();
                    qtdVolumesLidosApresentacao.SetBinding(Label.TextProperty, "QtdVolumesLidosApres");
                    qtdVolumesLidosApresentacao.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    qtdVolumesLidosApresentacao.TextColor = Color.White;

                    // Return an assembled ViewCell.
                    StackLayout dadosNfe = new StackLayout
                    {
                        Spacing=-3,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children = { nfeApresentacao, chaveAcessoApresentacao, qtdVolumesTotalancesentacao, qtdVolumesLidosApresentacao } 
                    };

                    StackLayout volumesData = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Padding = 5,
                        Children = { dadosNfe }
                    };

                    return new ViewCell { View = volumesData };
                })
            };

            _listView.ItemsSource = _listaBean;

            _checkBox = new CheckBox
            {
                IsChecked = false,
                Color = Color.White
            };

            _checkBoxLabel = new Label
            {
                Text = "Li e estou de acordo com as informações acima",
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                VerticalTextAlignment = TextAlignment.Center
            };

            // Only a change to checked navigates. Unchecking, including the reset done in
            // Appearing, fires this handler but does nothing. The signature page is pushed, so
            // this page stays on the stack and appears again when the user returns.
            _checkBox.CheckedChanged += (sender, e) =>
            {
                if (_checkBox.IsChecked)
                {
                    Navigation.PushAsync(new RomaneioAssinaturaMotoristaPage(_idRomaneio, _idEnderecoExpedicao));
                }
            };

            // Runs on first display and on every return. Because _checkBoxState defaults to false,
            // the box is cleared, and the driver must tick it again to reach the signature page.
            Appearing += (sender, e) =>
            {
                _checkBox.IsChecked = _checkBoxState;
            };

            StackLayout stackCheckBox = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                Children = { _checkBox, _checkBoxLabel }
            };

            StackLayout stackPrincipal = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(10, 10, 10, 20),
                Children = { _listView , stackCheckBox }
            };

			Content = stackPrincipal;
		}
    }
}
