/*
 * Leaves the scanning to ScanPageBase: OnScanned clears Result and hands each text to ScanCode.
 * Choosing the hardware scanner stores UseCamera = false for later runs and raises HardwareInput
 * for whoever opened the page.
 */
using System;
using Xamarin.Forms;

using Prirenix.Core;

namespace Prirenix.Mobile
{
    /// <summary>
    /// The camera twin of HardwareScanPage: codes come from the ScanView's camera.
    /// </summary>
    public partial class ScanPage : ScanPageBase
    {
        public event EventHandler HardwareInput;
        protected override Frame Flash => flash;

        public ScanPage(Operation operation, Session session, Entrance entrance, bool ignoreTimeSlots)
            : base(operation, session, entrance, ignoreTimeSlots)
        {
            InitializeComponent();
            scanView.HardwareInput += OnHardwareInput;
        }

        protected void OnScanned(string text)
        {
            Result = null;
            ScanCode(text);
        }

        protected void OnHardwareInput(object sender, EventArgs e)
        {
            // Disabled first, so the page takes no more taps or scans while the switch to the
            // hardware scanner is handled.
            IsEnabled = false;
            App.UseCamera = false;
            HardwareInput?.Invoke(this, new EventArgs());
        }

        protected void OnDetailsClicked(object sender, EventArgs e)
        {
            IsEnabled = false;
            ShowDetailsPage();
        }
    }
}
