/*
 * Adds volumes to one shipment by barcode. A code can be typed and confirmed, entered with the
 * Adicionar button, or read by the camera scanner, and every path ends in AdicionarVolume.
 * AdicionarVolume checks the code, sends it to the server, then calls Listar, which reloads the
 * shipment and rebinds the list. Tapping a row removes that volume after a confirmation. The
 * Voltar, Excluir and Avançar actions replace Application.Current.MainPage instead of pushing a
 * page, and the hardware back button is blocked, so the toolbar and buttons are the only exits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using FenreNix.Ws;
using AppWms.Classes.Galrivan;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace FenreNix.Paginas.Embarque
{
	public class EmbarqueVolumePage : ContentPage
	{
		/// <summary>
		/// Listar replaces this collection and binds a filtered sequence, so ItemsSource is not
		/// this instance after the first reload; to refresh the view, call Listar.
		/// </summary>
		private ObservableCollection<EmbarqueVolume> _lista;
		private ListView _listView;
		private Entry _txtEan;
		
		/// <summary>
		/// Starts as the caller's object and is overwritten by each Listar with the server's latest
		/// detail; every server call reads its ids.
		/// </summary>
		private EmbarqueGalrivan _embarqueGalrivan;

		/// <summary>
		/// When true, Listar shows only volumes whose IdEmbarque is 0.
		/// </summary>
		private bool _exibirSomentePendente;

		public EmbarqueVolumePage(EmbarqueGalrivan embarqueGalrivan, bool exibirSomentePendente)
		{
			Title = "Adic. Volumes - Emb. " + embarqueGalrivan.IdEmbarque;

			_embarqueGalrivan = embarqueGalrivan;
			
			_exibirSomentePendente = exibirSomentePendente;

			_lista = new ObservableCollection<EmbarqueVolume>();

			ToolbarItem toolBarMenuVoltar = new ToolbarItem { Text = "Voltar", Order = ToolbarItemOrder.Primary };
			// Fetches the pending shipments before swapping the root page, so a failing call
			// leaves this page in place.
			toolBarMenuVoltar.Clicked += async (sender, e) =>
			{
				var listaEmbarque = await EmbarqueWs.ListaPendente();
				Application.Current.MainPage = new NavigationPage(new ListaEmbarquePage(listaEmbarque));
			};
			ToolbarItems.Add(toolBarMenuVoltar);

			ToolbarItem toolBarMenuExibirTodos = new ToolbarItem { Text = "Exibir Todos", Order = ToolbarItemOrder.Secondary };
			toolBarMenuExibirTodos.Clicked += async (sender, e) =>
			{
				_exibirSomentePendente = !_exibirSomentePendente;

				toolBarMenuExibirTodos.Text = _exibirSomentePendente ? "Exibir Todos" : "Exibir Somente Pendentes";

				Listar();
			};
			ToolbarItems.Add(toolBarMenuExibirTodos);

			ToolbarItem toolBarMenuExcluir = new ToolbarItem { Text = "Excluir Embarque", Order = ToolbarItemOrder.Secondary };
			toolBarMenuExcluir.Clicked += async (sender, e) =>
			{
				if (await DisplayAlert("Excluir", "Tem certeza que deseja excluir essa embarque?", "Sim", "Não"))
				{
					// The page is left only when the server returns true; a false result shows no
					// message here.
					if (await EmbarqueWs.Excluir(_embarqueGalrivan.IdEmbarque))
					{
						Util.ExibeMensagem("Excluir", "Embarque excluído com sucesso");
						var listaEmbarque = await EmbarqueWs.ListaPendente();
						Application.Current.MainPage = new NavigationPage(new ListaEmbarquePage(listaEmbarque));
					}
				}
			};
			ToolbarItems.Add(toolBarMenuExcluir);

			_txtEan = new Entry
			{
				FontSize = 16,
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Placeholder = "Código Barras",
				PlaceholderColor = Color.FromHex("#D3D3D3"),
				HorizontalTextAlignment = TextAlignment.Center
			};

			var btnCamera = new Button
			{
				ImageSource = "camera.png",
				WidthRequest = 80,
				HorizontalOptions = LayoutOptions.End
			};


			btnCamera.Clicked += async (c, e) =>
			{
				try
				{
					var layout = new StackLayout
					{
						HorizontalOptions = LayoutOptions.FillAndExpand,
						VerticalOptions = LayoutOptions.FillAndExpand
					};

					Button btnLigarLanterna = new Button
					{
						Text = "Ligar Lanterna"
					};

					// Any of these formats is accepted by the scanner, but AdicionarVolume still
					// rejects text that is not a positive integer, such as most QR contents.
					var options = new MobileBarcodeScanningOptions()
					{
						PossibleFormats = new List<ZXing.BarcodeFormat>()
						{
							ZXing.BarcodeFormat.EAN_13,
							ZXing.BarcodeFormat.CODE_128,
							ZXing.BarcodeFormat.QR_CODE,
							ZXing.BarcodeFormat.CODE_39,

						}
					};

					layout.Children.Add(btnLigarLanterna);

					var scanPage = new ZXingScannerPage(options, layout);

					btnLigarLanterna.Clicked += (r, s) =>
					{
						scanPage.ToggleTorch();
					};

					// Scanning stops before the UI work is queued to the main thread; the pop is
					// not awaited, so the code is filled in and added right away.
					scanPage.OnScanResult += (result) =>
					{
						// Stop scanning
						scanPage.IsScanning = false;

						// Pop the page and show the result
						Device.BeginInvokeOnMainThread(() =>
						{
							this.Navigation.PopAsync();
							_txtEan.Text = result.Text;
							if (!String.IsNullOrEmpty(_txtEan.Text))
							{
								AdicionarVolume();
							}
						});

					};

					await Navigation.PushAsync(scanPage);
				}
				catch (Exception ex)
				{

					await DisplayAlert("Erro", ex.Message, "Ok");
				}

			};

			var stackHorCodBarras = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children = { _txtEan, btnCamera }
			};

			_txtEan.Completed += (sender, e) =>
			{
				AdicionarVolume();
			};

			var btnAdicionar = new Button
			{
				Text = "Adicionar",
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			btnAdicionar.Clicked += async (sender, e) =>
			{
				AdicionarVolume();
			};

			var btnAvancar = new Button
			{
				Text = "Avançar",
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			btnAvancar.Clicked += async (sender, e) =>
			{
				// An empty warning lets the flow continue without a prompt; otherwise the user
				// must confirm, and "Não" keeps them on this page.
				var aviso = await EmbarqueWs.RetornaVolumeNaoAdicionados(_embarqueGalrivan.IdExpedicao);
				if(!String.IsNullOrEmpty(aviso))
				{
					if (!await DisplayAlert("Avançar", aviso + Environment.NewLine + "Deseja continuar?", "Sim", "Não"))
						return;
				}
				
				// The shipment detail is fetched again here, so the next page receives the
				// server's state rather than this page's copy.
				var embarque = await EmbarqueWs.Detalhe(_embarqueGalrivan.IdEmbarque);
				var lstTransportadora = await EmbarqueWs.ListaTransportadora();
				Application.Current.MainPage = new NavigationPage(new ListaEmbarqueTransportadoraPage(embarque, lstTransportadora));
			};

			var grdEan = new StackLayout
			{
				VerticalOptions = LayoutOptions.Fill,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Horizontal,
				Children = { btnAdicionar, btnAvancar }
			};

			_listView = new ListView
			{
				HasUnevenRows = true,
				ItemsSource = _lista,
				HeightRequest = 40,
				ItemTemplate = new DataTemplate(() =>
				{
					Label lblVolume = new Label
					{
						FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
					};
					lblVolume.SetBinding(Label.TextProperty, "VolumeApres");

					Label lblPedido = new Label
					{
						FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
					};
					lblPedido.SetBinding(Label.TextProperty, "NfePedidoApres");

					Label lblSituacao = new Label
					{
						FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
						FontAttributes = FontAttributes.Bold
					};
					lblSituacao.SetBinding(Label.TextProperty, "SituacaoApres");
					lblSituacao.SetBinding(Label.TextColorProperty, "CorApres");

					var viewCell = new ViewCell();
					viewCell.View = new StackLayout
					{
						Padding = new Thickness(0, 10, 0, 0),
						Orientation = StackOrientation.Vertical,
						Children = {
							lblVolume,
							lblPedido,
							lblSituacao
						}
					};
					return viewCell;
				})
			};

			// Any tapped row is offered for removal, pending or not, and is identified by
			// IdPreSaidaEmbarqueVolume.
			_listView.ItemTapped += async (sender, e) =>
			{
				if (await DisplayAlert("Remover", "Tem certeza que deseja remover este volume da embarque?", "Sim", "Não"))
				{
					var itemSelecionado = ((EmbarqueVolume)e.Item);
					var retorno = await EmbarqueWs.RemoveVolumeEmbarque(_embarqueGalrivan.IdEmbarque, itemSelecionado.IdPreSaidaEmbarqueVolume);
					if (!retorno)
						Util.ExibeMensagem("Remover Vol.", "Não foi possível remover o volume selecionado!");
					else
					{
						Util.ExibeMensagem("Remover Vol.", "Volume removido com sucesso!");
						_txtEan.Text = "";
						Listar();
						// The entry is cleared and refocused after a 600 ms pause; the same pause
						// comes before each refocus on this page.
						await Task.Delay(600);
						_txtEan.Focus();
					}
				}
			};
			
			var scrollView = new ScrollView() { VerticalOptions = LayoutOptions.FillAndExpand, Content = _listView };

			var layout2 = new StackLayout
			{
				Padding = 10,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children = { stackHorCodBarras, grdEan, scrollView }
			};

			// Listar is async void, so the constructor does not wait for it; the list fills in
			// when the detail arrives, and errors only show a message.
			Listar();

			Content = layout2;
		}

		private async void Listar()
		{
			try
			{
				_embarqueGalrivan = await EmbarqueWs.Detalhe(_embarqueGalrivan.IdEmbarque);
				
				_lista = new ObservableCollection<EmbarqueVolume>(_embarqueGalrivan.ListaEmbarqueVolume);

				var lista = _lista.AsEnumerable();
				if (_exibirSomentePendente)
				{
					// For volumes with IdEmbarque 0, 15 and 0, this keeps two entries.
					lista = lista.Where(m => m.IdEmbarque == 0).AsEnumerable();
				}
				
				_listView.ItemsSource = lista;
			}
			catch (Exception ex)
			{
				Util.ExibeMensagem("Erro", ex.Message);
			}
		}

		/// <summary>
		/// Returning true swallows the hardware back press.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			return true;
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();
			// Runs again when the scanner page is popped. If the scan has already filled the
			// entry, focus is not forced.
			await Task.Delay(600);
			if (String.IsNullOrEmpty(_txtEan.Text))
				_txtEan.Focus();
		}

		private async void AdicionarVolume()
		{
			if (!String.IsNullOrWhiteSpace(_txtEan.Text))
			{
				// Trim drops outer whitespace, and Replace removes inner line feeds, so " 12\n34 "
				// becomes "1234".
				var barcode = _txtEan.Text.Trim().Replace("\n", "");

				if (!String.IsNullOrWhiteSpace(barcode))
				{
					try
					{
						// Only positive integer text within the int range gets past this check. It
						// runs before the server call, so a rejected code never hits the server.
						if (!Util.IsNumericInteiroPositivo(barcode) || !int.TryParse(barcode, out int codVolume))
						{
							Util.ExibeMensagem("Código de Barras", "Código de barras " + barcode + " inválido");
							_txtEan.Text = "";
							await Task.Delay(600);
							_txtEan.Focus();
							return;
						}


						// An empty reply means success. Any other text is shown as a message, and
						// the entry is cleared without reloading the list.
						var retorno = await EmbarqueWs.InsereVolumeEmbarque(_embarqueGalrivan.IdEmbarque, _embarqueGalrivan.IdCliente, _embarqueGalrivan.IdExpedicao, codVolume);
						if (!String.IsNullOrEmpty(retorno))
						{
							Util.ExibeMensagem("Código de Barras", retorno);
							_txtEan.Text = "";
							await Task.Delay(600);
							_txtEan.Focus();
							return;
						}

						_txtEan.Text = "";
						Listar();
						
						await Task.Delay(600);
						_txtEan.Focus();
					}
					catch (Exception ex)
					{
						// Messages with this text are shown under the title "Análise", others
						// under "Erro". In both cases the entry keeps its text and is not
						// refocused.
						if (ex.Message.Contains("Analise: Inconsistência de EAN"))
						{
							Util.ExibeMensagem("Análise", ex.Message);
							return;
						}

						Util.ExibeMensagem("Erro", ex.Message);
					}
				}
			}
		}
	}
}
