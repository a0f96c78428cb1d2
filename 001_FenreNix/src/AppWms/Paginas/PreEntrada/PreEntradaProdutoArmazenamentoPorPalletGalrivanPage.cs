/*
 * Moves one identified pallet of a pre-entry into a destination location, whose code is typed or
 * scanned. Pressing OK checks the code's format and then looks the location up. It then checks the
 * client, the block flag, and open inventories for the location and for each product on the
 * pallet. Next comes an optional category check driven by client settings, and then the put-away
 * is recorded. Each rejection shows a message or dialog and stops. Success and Back both lead to
 * the pallet identification page of the same pre-entry.
 */
using FenreNix;
using static FenreNix.App;
using FenreNix.Ws;
using AppWms.Classes;
using AppWms.Classes.Galrivan;
using AppWms.Ws;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace AppWms.Paginas.PreEntrada
{
	/// <summary>
	/// The whole layout and every handler are built in the constructor; the only override is
	/// OnAppearing.
	/// </summary>
	public class PreEntradaProdutoArmazenamentoPorPalletGalrivanPage : ContentPage
	{
		/// <summary>
		/// Replaced with the pallet's product list on each OK press that passes the location
		/// checks; it is read only by the per-product inventory loop.
		/// </summary>
		private ObservableCollection<PreEntradaProdutoGalrivan> _lista;
		private Entry _txtCodigoEndereco;
		private int _codPreEntrada;
		private string _identificadorPallet;

		/// <summary>
		/// idCliente drives the ownership and inventory checks, while the category check reads the
		/// client given by ClienteOperacao.IdCliente.
		/// </summary>
		public PreEntradaProdutoArmazenamentoPorPalletGalrivanPage(int codPreEntrada, string identificacaoPallet, int idCliente)
		{
			_identificadorPallet = identificacaoPallet;
			Title = "Armazenamento Por Pallet";
			_codPreEntrada = codPreEntrada;
			_lista = new ObservableCollection<PreEntradaProdutoGalrivan>();

			ToolbarItem toolbarVoltar = new ToolbarItem
			{
				Text = "Voltar",
				Order = ToolbarItemOrder.Secondary
			};
			// Back reloads the pending put-away list so the pallet selection page opens with
			// current data for this pre-entry. If the pre-entry is no longer pending, an empty
			// PreEntradaGalrivan is passed instead.
			toolbarVoltar.Clicked += async (object sender, EventArgs e) => {
				// The first pending entry whose EntradaCodigo equals codPreEntrada is chosen; if
				// none matches, the new empty object is kept.
				var listaAux = await AppWms.Ws.PreEntradaWs.ListaPreEntradaArmazenamentoPendenteAsync();
				PreEntradaGalrivan preEntradaGalrivan = new PreEntradaGalrivan();
				if (listaAux.Count > 0)
				{
					for (int i = 0; i < listaAux.Count; i++)
					{
						if (listaAux[i].EntradaCodigo == codPreEntrada)
						{
							preEntradaGalrivan = listaAux[i];
							break;
						}
					}
				}
				// The page is pushed on top of this one, so this page stays on the navigation
				// stack beneath it.
				await Navigation.PushAsync(new PreEntradaIdentificacaoPalletArmazenamentoGalrivanPage(codPreEntrada, idCliente, preEntradaGalrivan));
			};
			ToolbarItems.Add(toolbarVoltar);

			// The numeric keyboard only shapes device input; OK still validates the text as a
			// positive integer before parsing it.
			_txtCodigoEndereco = new Entry
			{
				FontSize = 16,
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Placeholder = "Cód. Barras End. Destino",
				PlaceholderColor = Color.FromHex("#D3D3D3"),
				Keyboard = Keyboard.Numeric
			};

			Button btnScanearCodigoEndereco = new Button
			{
				ImageSource = "camera.png",
				WidthRequest = 80,
				HorizontalOptions = LayoutOptions.End
			};
			btnScanearCodigoEndereco.Clicked += async (object c, EventArgs e) =>
			{
				try
				{
					var stackLayout = new StackLayout
					{
						HorizontalOptions = LayoutOptions.FillAndExpand,
						VerticalOptions = LayoutOptions.FillAndExpand
					};

					var buttonFlash = new Button
					{
						Text = "Ligar Lanterna"
					};

					// Only EAN-13, Code 128, QR and Code 39 are decoded; stackLayout is the
					// overlay that carries the torch button.
					var scanPage = new ZXingScannerPage(new MobileBarcodeScanningOptions
					{
						PossibleFormats = new List<BarcodeFormat> {
						BarcodeFormat.EAN_13, BarcodeFormat.CODE_128, BarcodeFormat.QR_CODE, BarcodeFormat.CODE_39
					}
					}, stackLayout);

					stackLayout.Children.Add(buttonFlash);

					buttonFlash.Clicked += (r, s) =>
					{
						scanPage.ToggleTorch();
					};

					scanPage.OnScanResult += (result) => {
						// Scanning is stopped first so later reads do not fire the handler again;
						// the page is then popped and the entry filled on the main thread.
						scanPage.IsScanning = false;

						Device.BeginInvokeOnMainThread(() =>
						{
							Navigation.PopAsync();
							_txtCodigoEndereco.Text = result.Text;
						});
					};

					await Navigation.PushAsync(scanPage);
				}
				catch (Exception ex)
				{
					await DisplayAlert("Erro", ex.Message, "Ok");
				}
			};

			Button btnOK = new Button
			{
				Text = "OK",
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			btnOK.Clicked += async (object sender, EventArgs e) =>
			{
				try
				{
					// Both format checks run before any server call, so the later Int32.Parse
					// calls only see text that passed them.
					if (string.IsNullOrWhiteSpace(_txtCodigoEndereco.Text))
					{
						Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço");
						_txtCodigoEndereco.Focus();
						return;
					}

					if (!Util.IsNumericInteiroPositivo(_txtCodigoEndereco.Text))
					{
						Util.ExibeMensagem("Consistência", "Informe um código de barras de endereço válido");
						_txtCodigoEndereco.Focus();
						return;
					}

					Enderecamento endereco = new Enderecamento();
					// The lookup runs in a started Task and the handler blocks on Wait, so
					// endereco is assigned before it is read; a failure surfaces from Wait as an
					// AggregateException caught by the outer catch.
					Task task = new Task(() =>
					{
						endereco = EnderecamentoWs.Detalhe(Int32.Parse(_txtCodigoEndereco.Text)).Result;
					});
					task.Start();
					task.Wait();

					// A Codigo above zero is how a found location is told apart from the default
					// object created above.
					if (endereco.Codigo > 0)
					{
						// A location of no client, of this client or shared with it is accepted;
						// another client's location is rejected.
						if (!endereco.PermitirUtilizacaoCliente(idCliente, out _))
						{
							Util.ExibeMensagem("Restrição", "Este endereço pertence a outro cliente");
							return;
						}

						if (endereco.Bloqueado)
						{
							Util.ExibeMensagem("Bloqueado", "Endereço Bloqueado. Motivo: " + endereco.MotivoBloqueio);
							return;
						}

						bool emInventario = false;
						Task taskEnderecoInventario = new Task(() =>
						{
							// Verifica se existe inventário em aberto para o endereço informado
							emInventario = new InventarioWs().VerificaInventarioAbertoCliente(idCliente, 0, Int32.Parse(endereco.Codigo.ToString())).Result;
						});
						taskEnderecoInventario.Start();
						taskEnderecoInventario.Wait();

						if (emInventario)
						{
							Util.ExibeMensagem("Inventário", "Existe invetário aberto para a posição selecionada");
							return;
						}

						// The pallet's products, each checked for an open inventory at the location below.
						_lista = new ObservableCollection<PreEntradaProdutoGalrivan>(await AppWms.Ws.PreEntradaWs.ListaPreEntradaProdutoArmazenamentoAsync(codPreEntrada, identificacaoPallet));
						for (int i = 0; i < _lista.Count; i++)
						{
							// The lambda captures i, but each task is waited before i advances, so
							// it checks the current product; the first product with an open
							// inventory stops the save.
							Task taskAux = new Task(() =>
							{
								// Verifica se existe inventário em aberto para o produto no endereço informado
								emInventario = new InventarioWs().VerificaInventarioAbertoCliente(idCliente, _lista[i].IdProduto, Int32.Parse(endereco.Codigo.ToString())).Result;
							});
							taskAux.Start();
							taskAux.Wait();

							if (emInventario)
							{
								Util.ExibeMensagem("Inventário", "Existe invetário aberto para o produto " + _lista[i].CodProduto + " - " + _lista[i].DescricaoProduto);
								return;
							}
						}
					}
					else
					{
						Util.ExibeMensagem("Consistência", "Endereço não localizado");
						return;
					}

					// Verifica categorias de armazenamento dos produtos do pallet com as categorias do endereço
					Int32 idEnderecamento = Int32.Parse(_txtCodigoEndereco.Text.Trim());
					Cliente detCliente = await ClienteWs.Detalhe(ClienteOperacao.IdCliente);
					// A non-empty string from the validation describes the divergence; the client
					// setting then either blocks the save or lets the user choose to go on.
					if (detCliente.UtilizacaoCategorizacaoEnderecoClienteAtivado)
					{
						string validarDivergenciaCategoriaEnderecoPreEntrada = await EnderecamentoWs.ValidarCategoriasArmazenamentoPreEntrada(codPreEntrada, idEnderecamento, identificacaoPallet);

						if (!String.IsNullOrEmpty(validarDivergenciaCategoriaEnderecoPreEntrada))
						{
							if (detCliente.BloquearArmazenamentoDivergenciaCategoriaProdutoPosicao)
							{
								Util.ExibeMensagem("Categorização", "Este cliente não permite armazenamento com divergência entre Categorias de Armazenamento. Divergência encontrada:" + Environment.NewLine + validarDivergenciaCategoriaEnderecoPreEntrada);
								return;
							}
							else
							{
								bool decisao = await Util.ObterDecisaoUsuario("Validação", "A categoria do produto está incompatível com a categoria do endereço:" + Environment.NewLine + validarDivergenciaCategoriaEnderecoPreEntrada + Environment.NewLine + "Deseja continuar mesmo assim?", "Sim", "Não");

								if (!decisao)
									return;
							}
						}
					}

					// An empty return means success; any other text is the server's reason and is
					// shown to the user.
					string retorno = await AppWms.Ws.PreEntradaWs.GravaArmazenamentoProdutoEntradaPorPallet(
						codPreEntrada,
						identificacaoPallet,
						Int32.Parse(_txtCodigoEndereco.Text.Trim())
					);

					if (String.IsNullOrEmpty(retorno))
					{
						Util.ExibeMensagem("Sucesso", "Armazenamento realizado com sucesso");
						var listaAux = await AppWms.Ws.PreEntradaWs.ListaPreEntradaArmazenamentoPendenteAsync();
						PreEntradaGalrivan preEntradaGalrivan = new PreEntradaGalrivan();
						if (listaAux.Count > 0)
						{
							for (int i = 0; i < listaAux.Count; i++)
							{
								if (listaAux[i].EntradaCodigo == codPreEntrada)
								{
									preEntradaGalrivan = listaAux[i];
									break;
								}
							}
						}
						// MainPage is replaced with a new NavigationPage, which drops the current
						// stack, this page included, so Back cannot return to a finished pallet.
						Application.Current.MainPage = new NavigationPage(new PreEntradaIdentificacaoPalletArmazenamentoGalrivanPage(codPreEntrada, idCliente, preEntradaGalrivan));
					}
					else
						Util.ExibeMensagem("Resultado", "Não foi possível realizar o armazenamento!" + Environment.NewLine + retorno);
				}
				catch (Exception ex)
				{
					// This catch also receives parse errors and the exceptions rethrown by the
					// blocking Wait calls above.
					Util.ExibeMensagem("Erro", "Não foi possível concluir realizar o armazenamento!" + Environment.NewLine + ex.Message);
				}
			};

			StackLayout stackLayout = new StackLayout
			{
				Padding = 10,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children = {
					_txtCodigoEndereco, btnScanearCodigoEndereco, btnOK
				}
			};

			Content = stackLayout;
		}

		/// <summary>
		/// async void is needed by the override; after a 600 ms wait the entry takes focus, and
		/// this runs again whenever the page reappears, such as after the scanner page is popped.
		/// </summary>
		protected async override void OnAppearing()
		{
			base.OnAppearing();

			await Task.Delay(600);
			_txtCodigoEndereco.Focus();
		}
	}
}
