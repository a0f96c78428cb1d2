/*
 * Modal page that lists label printers from the web service. When one is tapped, it asks
 * ImpressoraEtiquetaWs to print the expedition labels for the pre-exit number given to the
 * constructor. The list is loaded synchronously while the page is built, and the page closes
 * before any error returned by the service is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using SignaturePad.Forms;
using FenreNix.Ws;
using Xamarin.Forms;
using FenreNix;
using AppWms.Classes;
using AppWms.Models;
using AppWms.Servicos;

namespace AppWms.Paginas.Etiqueta
{
	public class ImprimirEtiquetaVolumePage : ContentPage
	{
		private ObservableCollection<ImpressoraEtiqueta> _lista;
		private ListView _listView;

		public ImprimirEtiquetaVolumePage(int codPreSaida)
		{
			Title = "Impressão Etiq. Pallet";
			_lista = new ObservableCollection<ImpressoraEtiqueta>();

			var lblInfo = new Label()
			{
				Text = "Escolha a Impressora",
				FontSize = 12,
				FontAttributes = FontAttributes.Italic,
				HorizontalOptions = LayoutOptions.Center
			};

			_listView = new ListView()
			{
				HasUnevenRows = true,
				HeightRequest = 40,
				ItemTemplate = new DataTemplate(() =>
				{
					var lblDescricao = new Label()
					{
						FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label))
					};
					lblDescricao.SetBinding(Label.TextProperty, "Nome");

					var viewCel = new ViewCell();
					viewCel.View = new StackLayout()
					{
						Padding = new Thickness(0, 10),
						Orientation = StackOrientation.Vertical,
						Children =
						{
							lblDescricao
						}
					};
					return viewCel;
				})
			};

			// Called after _listView exists, since Listar assigns its ItemsSource.
			Listar();

			_listView.ItemTapped += async (sender, e) =>
			{
				try
				{
					ImpressoraEtiqueta impressora = (ImpressoraEtiqueta)e.Item;
					// An empty string means the print was accepted; any other text is the error
					// message.
					string impresso = await ImpressoraEtiquetaWs.ImprimirEtiquetasExpedicaoGalrivan(codPreSaida, (ushort)impressora.IdImpressora);
					// Closes the page before checking the result, so an error message appears
					// after the page is gone.
					await Navigation.PopModalAsync();
					if (impresso != "")
						Util.ExibeMensagem("Erro", impresso);
				}
				catch (Exception ex)
				{
					// Exceptions are caught here and their message is shown to the user.
					Util.ExibeMensagem("Erro", ex.Message);
				}

			};

			// Only the printer list scrolls; the hint label stays above it.
			var scroll = new ScrollView
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = _listView
			};

			var layout = new StackLayout
			{
				Padding = 10,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children =
				{
					lblInfo,
					scroll
				}
			};

			Content = layout;
		}

		/// <summary>
		/// Blocks on the service call inside a task. A failure comes out of Wait as an
		/// AggregateException, which is rethrown from the constructor.
		/// </summary>
		private void Listar()
		{
			try
			{
				List<ImpressoraEtiqueta> listaProduto = new List<ImpressoraEtiqueta>();
				var taskProd = new Task(() =>
				{
					listaProduto = ImpressoraEtiquetaWs.ListaImpressoraEtiqueta().Result;
				});

				taskProd.Start();
				taskProd.Wait();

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
