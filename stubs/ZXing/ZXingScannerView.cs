// Stand-in for ZXing.Net.Mobile.Forms' scanner view: no camera here, so the host's camera
// stand-in hands it codes that were already decoded, and it reports them as the real view does
// while the camera is on and analysing.
using System.Collections.Generic;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerView : View
    {
        public static readonly BindableProperty IsScanningProperty = BindableProperty.Create("IsScanning", typeof(bool), typeof(ZXingScannerView), false);
        public static readonly BindableProperty IsAnalyzingProperty = BindableProperty.Create("IsAnalyzing", typeof(bool), typeof(ZXingScannerView), true);
        public static readonly BindableProperty IsTorchOnProperty = BindableProperty.Create("IsTorchOn", typeof(bool), typeof(ZXingScannerView), false);

        public event ScanResultDelegate OnScanResult;

        public bool IsScanning
        {
            get { return (bool)GetValue(IsScanningProperty); }
            set { SetValue(IsScanningProperty, value); }
        }

        public bool IsAnalyzing
        {
            get { return (bool)GetValue(IsAnalyzingProperty); }
            set { SetValue(IsAnalyzingProperty, value); }
        }

        public bool IsTorchOn
        {
            get { return (bool)GetValue(IsTorchOnProperty); }
            set { SetValue(IsTorchOnProperty, value); }
        }

        public MobileBarcodeScanningOptions Options { get; set; } = new MobileBarcodeScanningOptions();

        public void ToggleTorch()
        {
            IsTorchOn = !IsTorchOn;
        }

        /// <summary>
        /// The camera's stand-in: a code in one of the wanted formats, seen while the camera is on
        /// and analysing, is reported. Returns whether it was.
        /// </summary>
        public bool Decoded(string text, BarcodeFormat format)
        {
            if (!IsScanning || !IsAnalyzing || !Options.PossibleFormats.Contains(format))
                return false;
            OnScanResult?.Invoke(new Result(text, null, null, format));
            return true;
        }
    }
}

namespace ZXing.Mobile
{
    public class CameraResolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public delegate CameraResolution CameraResolutionSelectorDelegate(List<CameraResolution> availableResolutions);

    public class MobileBarcodeScanningOptions
    {
        public bool UseNativeScanning { get; set; }
        public CameraResolutionSelectorDelegate CameraResolutionSelector { get; set; }
        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
        public bool? UseCode39ExtendedMode { get; set; }
        public bool? AutoRotate { get; set; }
    }
}
