// Stand-in for ZXing.Net.Mobile.Forms: the camera's scanner view and its overlay. The camera is the device's:
// the device host decodes an image with the served ZXing.Net and hands the view its Result.
using System;
using Xamarin.Forms;
using ZXing;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        public bool IsScanning { get; set; }

        public bool IsTorchOn { get; private set; }

        public void ToggleTorch()
        {
            IsTorchOn = !IsTorchOn;
            DeviceScreen.Show("Torch " + (IsTorchOn ? "on" : "off"));
        }

        // Platform: the camera decoded a barcode.
        public void RaiseScanResult(Result result)
        {
            if (IsScanning)
                OnScanResult?.Invoke(result);
        }
    }

    public class ZXingDefaultOverlay : Grid
    {
        public delegate void FlashButtonClickedDelegate(Button sender, EventArgs e);

        public event FlashButtonClickedDelegate FlashButtonClicked;

        public string TopText { get; set; }
        public string BottomText { get; set; }
        public bool ShowFlashButton { get; set; }

        public ZXingDefaultOverlay()
        {
            var flash = new Button { Text = "Flash", StyleId = "flash" };
            flash.Clicked += (sender, e) => FlashButtonClicked?.Invoke(flash, e);
            Children.Add(flash);
        }
    }
}
