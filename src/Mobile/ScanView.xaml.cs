/*
 * Hosts a ZXing camera scanner inside the camera container and decodes one barcode per scan-button
 * press, raising events before the scan, on a result and on hardware input. The view finds its
 * enclosing Page and hooks its Appearing and Disappearing events, which reattach the scanner after
 * a short delay or detach it. StartScanning turns analysis on and starts a two-second watchdog on
 * a pool thread. The first decoded result turns analysis off under a static lock, raises OnScanned
 * with the text and signals the AutoResetEvent, which wakes the watchdog. IsBusy drives a spinner
 * and disables the view while a scan is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;

namespace Prirenix.Mobile
{
    public partial class ScanView : ContentView
    {
        /// <summary>
        /// Raised from StartScanning before analysis is switched on.
        /// </summary>
        public event EventHandler OnBeforeScan;
        /// <summary>
        /// Raised on the main thread with the decoded text, for the first result after each
        /// StartScanning only.
        /// </summary>
        public event TextEventHandler OnScanned;
        public event EventHandler HardwareInput;

        /// <summary>
        /// Static, so results from every ScanView instance are serialised through this one lock.
        /// </summary>
        protected static object ScanLock = new object();

        /// <summary>
        /// Set it through the IsBusy property so that the spinner and IsEnabled follow; setting it
        /// directly with SetValue skips that.
        /// </summary>
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create("IsBusy", typeof(bool), typeof(ScanView), false, BindingMode.OneWay);

        /// <summary>
        /// Reset at each scan start and signalled by a result or by the page disappearing, so the
        /// watchdog in StartScanning stops waiting early.
        /// </summary>
        protected AutoResetEvent Scanned = new AutoResetEvent(false);
        public ScanView()
        {
            InitializeComponent();

            // The torch image follows zxing.IsTorchOn through the converter, switching between the
            // plain and the yellow icon.
            torch.SetBinding(Image.SourceProperty, new Binding("IsTorchOn", BindingMode.Default, new TorchColorConverter(), source: zxing));

            zxing.Options.UseNativeScanning = true;
            zxing.Options.CameraResolutionSelector = GetCameraResolution;
            // The defaults are cleared so only the six formats below are decoded.
            zxing.Options.PossibleFormats.Clear();
            zxing.Options.PossibleFormats.Add(BarcodeFormat.EAN_13);
            zxing.Options.PossibleFormats.Add(BarcodeFormat.QR_CODE);
            zxing.Options.PossibleFormats.Add(BarcodeFormat.ITF);
            zxing.Options.PossibleFormats.Add(BarcodeFormat.PDF_417);
            zxing.Options.PossibleFormats.Add(BarcodeFormat.CODE_39);
            zxing.Options.PossibleFormats.Add(BarcodeFormat.CODE_128);
            zxing.Options.UseCode39ExtendedMode = false;
            zxing.Options.AutoRotate = true;
            MessagingCenter.Subscribe<App>(this, "Sleep", OnSleep);
        }

        /// <summary>
        /// Returns 1920x1080 if offered, otherwise the widest one, lowest height first among equal
        /// widths: {1280x720, 1920x1440, 1920x1200} gives 1920x1200. An empty list makes First
        /// throw.
        /// </summary>
        protected CameraResolution GetCameraResolution(List<CameraResolution> availableResolutions)
        {
            foreach (CameraResolution resolution in availableResolutions)
            {
                if (resolution.Width == 1920 && resolution.Height == 1080)
                {
                    return resolution;
                }
            }

            return availableResolutions.OrderByDescending(r => r.Width).ThenBy(r => r.Height).First();
        }

        /// <summary>
        /// Walks up the Parent chain to the nearest Page and does nothing if there is none;
        /// removing before adding keeps exactly one handler per event, since LayoutChildren calls
        /// this on every layout.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();

            Element element = Parent;
            while (element != null && !(element is Page))
            {
                element = element.Parent;
            }

            Page page = element as Page;
            if (page != null)
            {
                page.Appearing -= OnAppearing;
                page.Appearing += OnAppearing;
                page.Disappearing -= OnDisappearing;
                page.Disappearing += OnDisappearing;
            }
        }

        /// <summary>
        /// Analysis stays off here, so the preview runs but nothing is decoded until StartScanning.
        /// The scanner is removed, then put back on the main thread after 300 ms on a pool thread.
        /// </summary>
        protected void OnAppearing(Object sender, EventArgs e)
        {
            zxing.IsTorchOn = false;
            zxing.IsAnalyzing = false;

            camera.Content = null;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(300);
                Device.BeginInvokeOnMainThread(() =>
                {
                    camera.Content = zxing;
                    zxing.IsScanning = true;
                });
            });
        }

        protected void OnSleep(App app)
        {
            zxing.IsTorchOn = false;
        }
        
        /// <summary>
        /// Signalling Scanned wakes a pending watchdog at once; if analysis is still on, it then
        /// clears the busy state.
        /// </summary>
        protected void OnDisappearing(Object sender, EventArgs e)
        {
            zxing.IsTorchOn = false;
            camera.Content = null;

            ScanResult.DisposePlayers();
            Scanned.Set();
            zxing.IsScanning = false;
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            zxing.WidthRequest = width;
            zxing.HeightRequest = height;
            base.LayoutChildren(x, y, width, height);

            OnParentSet(); // On Android the zxing.Result event is being fired multiple times after the first scan, force reparenting of Page events to prevent this issue
        }

        /// <summary>
        /// Can fire for several frames in a row; the lock together with the IsAnalyzing check lets
        /// only the first through after each StartScanning.
        /// </summary>
        protected void OnScanResult(ZXing.Result result)
        {
            lock (ScanLock)
            {
                if (zxing.IsAnalyzing)
                {
                    // Switched off here, so the same code on the next frames isn't taken again.
                    zxing.IsAnalyzing = false;
                    // Stopping, the OnScanned handlers and the signal all run on the main thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        StopScanning();
                        OnScanned?.Invoke(result.Text);
                        Scanned.Set();
                    });
                }
            }
        }

        protected void StartScanning()
        {
            // Reset comes before analysis is turned on, so a signal left from an earlier scan or
            // disappearance cannot end this wait at once.
            Scanned.Reset();
            IsBusy = true;
            OnBeforeScan?.Invoke(this, new EventArgs());
            zxing.IsScanning = true;
            zxing.IsAnalyzing = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Waits at most 2000 ms; if analysis is still on after that, the scan is
                // abandoned, so one attempt lasts about two seconds.
                Scanned.WaitOne(2000, false);
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (zxing.IsAnalyzing)
                    {
                        StopScanning();
                    }
                });
            });
        }

        /// <summary>
        /// Leaves IsScanning on, so the preview keeps running; only decoding and the busy state
        /// stop.
        /// </summary>
        protected void StopScanning()
        {
            zxing.IsAnalyzing = false;
            IsBusy = false;
        }

        public bool IsBusy
        {
            get { return (bool)this.GetValue(IsBusyProperty); }
            set
            {
                this.SetValue(IsBusyProperty, value);
                activity.IsRunning = value;
                // Disables the whole view, so the scan button cannot start a second scan until
                // StopScanning.
                this.IsEnabled = !value;
            }
        }

        private void OnScanClicked(object sender, EventArgs e)
        {
            StartScanning();
        }

        private void OnTorchClicked(object sender, EventArgs e)
        {
            zxing.ToggleTorch();
        }

        private void OnHardwareClicked(object sender, EventArgs e)
        {
            HardwareInput?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// The three block properties place caller-supplied views into the named slots around the
        /// scanner.
        /// </summary>
        public View LeftBlock
        {
            get         { return leftBlock.Content;             }
            set         { leftBlock.Content = value;            }
        }

        public View RightBlock
        {
            get         { return rightBlock.Content;            }
            set         { rightBlock.Content = value;           }
        }

        public View BottomBlock
        {
            get         { return bottomBlock.Content;           }
            set         { bottomBlock.Content = value;          }
        }
    }
}
