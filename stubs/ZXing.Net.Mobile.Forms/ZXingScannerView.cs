// Stand-in for the ZXing.Net.Mobile(.Forms) package: the scanner view has no camera; while it is scanning, the
// person at the device program types the code's text (Scan), and the view reports it as a QR code result
// (ZXing.Result from the served ZXing.Net package).
using System.Text;
using Xamarin.Forms;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public int DelayBetweenAnalyzingFrames { get; set; } = 150;
        public int DelayBetweenContinuousScans { get; set; } = 1000;
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        public ZXing.Mobile.MobileBarcodeScanningOptions Options { get; set; } = new ZXing.Mobile.MobileBarcodeScanningOptions();

        public bool IsScanning { get; set; }

        /// <summary>Device program hook: the camera reads a QR code holding text. False when not scanning.</summary>
        public bool Scan(string text)
        {
            if (!IsScanning)
            {
                return false;
            }
            OnScanResult?.Invoke(new Result(text, Encoding.UTF8.GetBytes(text), null, BarcodeFormat.QR_CODE));
            return true;
        }
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        /// <summary>The package registers its Android renderer here; this view needs none.</summary>
        public static void Init()
        {
        }
    }
}
