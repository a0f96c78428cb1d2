// Stand-in for ZXing.Net.Mobile and ZXing.Net.Mobile.Forms (the camera barcode scanner), which no
// registry serves for this target. A scanner is a device: this page only shows the overlay the app
// hands in and reports the code that the host delivers (the `scan CODE` command) through
// OnScanResult, off the UI thread as a camera would. Called members only.
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        public ZXingScannerPage(ZXing.Mobile.MobileBarcodeScanningOptions options = null, View customOverlay = null)
        {
            Title = "Scanner";
            Content = customOverlay;
        }

        public bool IsScanning { get; set; }

        public bool IsTorchOn { get; private set; }

        public void ToggleTorch() => IsTorchOn = !IsTorchOn;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsScanning = true;
        }

        protected override void OnDisappearing()
        {
            IsScanning = false;
            base.OnDisappearing();
        }

        /// <summary>The host's camera: reports a read code, as the camera thread would.</summary>
        public Task Deliver(string code)
        {
            if (!IsScanning)
                return Task.CompletedTask;
            var result = new Result(code, null, null, BarcodeFormat.CODE_128);
            return Task.Run(() => OnScanResult?.Invoke(result));
        }
    }
}
