/*
 * Lets the user type or scan the barcode of an origin storage address, looks that address up
 * through the web service, and then opens the movement page for it. The ZXing scanner page is
 * pushed on top of this page and writes its result back into the entry. Pressing Enter in the
 * entry and tapping OK both call BuscaEnderecamento. That method rejects blank input, runs the
 * lookup on a background task and reports a blocked or unknown address. Otherwise it pushes
 * MovimentacaoGalrivanPage with the address parts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FenreNix;
using FenreNix.Ws;
using AppWms.Classes;
using Xamarin.Forms;
using ZXing.Mobile;

namespace AppWms.Paginas.Movimentacao
{
	public class MovimentacaoEnderecoOrigemGalrivanPage : ContentPage
	{
		private Entry _txtCodigoBarras;
		public MovimentacaoEnderecoOrigemGalrivanPage()
		{
			Title = "Mov. End. Origem";

			ToolbarItem itemMenu = new ToolbarItem
			{
				Text = "Menu",
				Order = ToolbarItemOrder.Secondary
			};
			// Replaces the whole navigation stack with a new main page instead of popping, so this
			// page and everything under it are discarded.
			itemMenu.Clicked += async (sender, e) =>
			{
				Application.Current.MainPage = new NavigationPage(new MainPage());
			};
			ToolbarItems.Add(itemMenu);

			_txtCodigoBarras = new Entry
			{
				FontSize = 16,
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.Center,
				Placeholder = "Código de Barras Endereço Origem",
				PlaceholderColor = Color.FromHex("#D3D3D3"),
				Keyboard = Keyboard.Numeric,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			var btnQrCode = new Button
			{
				ImageSource = "camera.png",
				WidthRequest = 80,
				HorizontalOptions = LayoutOptions.End
			};
			btnQrCode.Clicked += async (c, e) =>
			{
				try
				{
					var layout = new StackLayout
					{
						HorizontalOptions = LayoutOptions.FillAndExpand,
						VerticalOptions = LayoutOptions.FillAndExpand
					};
					// Create the Button:
					var buttonTorch = new Button
					{
						Text = "Ligar Lanterna"
					};
					// Only these four symbologies are decoded; barcodes in any other format are
					// not reported.
					MobileBarcodeScanningOptions options = new MobileBarcodeScanningOptions
					{
						PossibleFormats = new List<ZXing.BarcodeFormat>
						{
							ZXing.BarcodeFormat.EAN_13,
							ZXing.BarcodeFormat.CODE_128,
							ZXing.BarcodeFormat.QR_CODE,
							ZXing.BarcodeFormat.CODE_39
						}
					};

					// Wire up event handlers:
					layout.Children.Add(buttonTorch);
					// The layout holding the torch button is passed as the scanner's overlay, so
					// the button appears over the camera view.
					var scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage(options, layout);
					buttonTorch.Clicked += (r, s) =>
					{
						scanPage.ToggleTorch();
					};

					scanPage.OnScanResult += (result) =>
					{
						// Scanning is switched off before leaving, and the pop and the text update
						// go through BeginInvokeOnMainThread because both touch the UI.
						scanPage.IsScanning = false;
						Device.BeginInvokeOnMainThread(() =>
						{
							Navigation.PopAsync();
							_txtCodigoBarras.Text = result.Text;
						});
					};

					await Navigation.PushAsync(scanPage);

				}
				catch (Exception ex)
				{
					await DisplayAlert("Erro", ex.Message, "Ok");
				}
			};

			_txtCodigoBarras.Completed += (sender, e) =>
			{
				BuscaEnderecamento();
			};

			var btnOk = new Button
			{
				Text = "OK",
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			btnOk.Clicked += async (sender, e) =>
			{
				BuscaEnderecamento();
			};

			StackLayout stkLayout = new StackLayout
			{
				Padding = 5,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children = { _txtCodigoBarras, btnQrCode, btnOk }
			};

			ScrollView scrollView = new ScrollView { Content = stkLayout };
			Content = scrollView;
		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();
			// The short wait lets the page finish appearing before focus is requested on the
			// entry.
			await Task.Delay(600);
			_txtCodigoBarras.Focus();
		}

		public async void BuscaEnderecamento()
		{
			if (string.IsNullOrWhiteSpace(_txtCodigoBarras.Text))
			{
				Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de origem");
				_txtCodigoBarras.Focus();
				return;
			}

			// Trim strips surrounding whitespace and Replace drops embedded newlines, e.g. "
			// 12\n34 " becomes "1234".
			string codigoBarras = _txtCodigoBarras.Text.Trim().Replace("\n", "");

			if (string.IsNullOrWhiteSpace(codigoBarras))
			{
				Util.ExibeMensagem("Consistência", "Informe o código de barras do endereço de origem");
				_txtCodigoBarras.Focus();
				return;
			}
			Enderecamento endereco = new Enderecamento();

			var tTEnd = new Task(() =>
			{
				// .Result blocks only this background thread until the service answers, then the
				// address is stored in the captured local read below.
				endereco = EnderecamentoWs.DetalhePorCodigoBarras(codigoBarras).Result;
			});

			tTEnd.Start();
			// The lookup runs off the UI thread and is awaited, so the screen keeps
			// responding until the web service answers.
			await tTEnd;

			// A Codigo of zero or less is treated as no address found for that barcode.
			if (endereco.Codigo > 0)
			{
				if (endereco.Bloqueado)
				{
					Util.ExibeMensagem("Bloqueado", "Endereço Bloqueado. Motivo: " + endereco.MotivoBloqueio);
					return;
				}
				// Only an existing, unblocked address gets here; its code and its galpão, rua,
				// fileira, bloco and nível go to the movement page.
				await Navigation.PushAsync(new MovimentacaoGalrivanPage(int.Parse(endereco.Codigo.ToString()), endereco.Galpao, endereco.Rua, endereco.Fileira, endereco.Bloco, endereco.Nivel));
			}
			else
			{
				Util.ExibeMensagem("Consistência", "Não foi localizado nenhum endereço com o código de barras informado");
			}
		}
	}
}
