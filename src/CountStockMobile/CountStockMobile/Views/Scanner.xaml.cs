using CountStockMobile.Models;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

namespace CountStockMobile.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Scanner : ContentPage
	{
		ZXingScannerView zxScanner;
		ZXingDefaultOverlay zxScannerOverlay;

		public Scanner()
		{
			InitializeComponent();

			//Inicializar
			RemoveScanner();

			//Añadir propiedades al scanner
			zxScanner = new ZXingScannerView();
			zxScannerOverlay = new ZXingDefaultOverlay();

			//Editar overlay
			zxScannerOverlay.TopText = "Place the barcode in center";
			zxScannerOverlay.BottomText = "Scanning will happen automatically";
			zxScannerOverlay.ShowFlashButton = true;

			// Both views sit in cell 0,0; the overlay is added second so it draws over the camera
			// view.
			ScannerGrid.Children.Add(zxScanner, 0, 0);
			ScannerGrid.Children.Add(zxScannerOverlay, 0, 0);

			//Start scanning
			zxScanner.IsScanning = true;

			//Ponemos la llamada a la funcion para cuando se ha scaneado el codigo
			zxScanner.OnScanResult += ZxScanner_OnScanResult;

			//Evento del boton de luz
			zxScannerOverlay.FlashButtonClicked += ZxScannerOverlay_FlashButtonClicked;
		}

		private void ZxScannerOverlay_FlashButtonClicked(Button sender, EventArgs e)
		{
			zxScanner.ToggleTorch();
		}


		/// <summary>
		/// Funcion que se activa cuando se detecta un codigo
		/// </summary>
		/// <param name="result"></param>
		private void ZxScanner_OnScanResult(ZXing.Result result)
		{
			//Llega en un hilo de fondo, a veces varias veces por codigo: paramos el scanner
			zxScanner.IsScanning = false;

			//Guardamos el texto del codigo scaneado en la variable general para su uso mas adelante
			clsSettings.strCode = result.Text;

			//Mostrar en consola
			Console.WriteLine(result.Text);

			//Cerramos el modal, en el hilo principal
			Device.BeginInvokeOnMainThread(async () => await this.Navigation.PopModalAsync());

		}

		private void RemoveScanner()
		{
			if (zxScanner != null)
			{
				ScannerGrid.Children.Remove(zxScannerOverlay);
				ScannerGrid.Children.Remove(zxScanner);
				zxScanner = null;
				zxScannerOverlay = null;
			}
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			if (zxScanner != null)
			{
				//Start scanning
				zxScanner.IsScanning = true;

				//Check is landscape or portrait
				if (Application.Current.MainPage.Width < Application.Current.MainPage.Height)
				{
					zxScanner.WidthRequest = Application.Current.MainPage.Width;
					zxScanner.HeightRequest = Application.Current.MainPage.Width;
				}
				else
				{
					zxScanner.WidthRequest = Application.Current.MainPage.Height;
					zxScanner.HeightRequest = Application.Current.MainPage.Height;
				}
			}
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// Stopping here keeps the camera from decoding while the page is hidden.
			if (zxScanner != null)
			{
				//Stop scanning
				zxScanner.IsScanning = false;
			}
		}
	}
}
