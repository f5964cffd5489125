/*
 * Scan page for input from a hardware scanner that types into the "code" entry. IsCodeFocused
 * records whether the entry should hold focus. RestoreFocus sets the flag and refocuses on the
 * main thread after an optional 400 ms wait, and ClearFocus drops it. Completing the entry trims
 * the text, hands it to the base ScanCode and empties the field. The camera button raises
 * CameraInput so the owner can switch to camera scanning.
 */
using System;
using System.Threading;
using Xamarin.Forms;

using Prirenix.Core;

namespace Prirenix.Mobile
{
    public partial class HardwareScanPage : ScanPageBase, IFocusable
    {
        /// <summary>
        /// Raised by OnCameraClicked after the page disables itself and sets App.UseCamera.
        /// </summary>
        public event EventHandler CameraInput;
        protected override Frame Flash => flash;
        /// <summary>
        /// Desired focus state, not the actual one. OnCodeUnfocused uses it to pull focus back
        /// while it is true.
        /// </summary>
        private Boolean IsCodeFocused { get; set; }

        public HardwareScanPage(Operation operation, Session session, Entrance entrance, bool ignoreTimeSlots)
            : base(operation, session, entrance, ignoreTimeSlots)
        {
            InitializeComponent();
            IsCodeFocused = false;
        }

        public void RestoreFocus(Boolean nowait = false)
        {
            IsCodeFocused = true;

            // The wait runs on a pool thread so it does not block the UI, and the Focus call is
            // posted back to the main thread.
            ThreadPool.QueueUserWorkItem(state =>
            {
                if (!nowait)
                {
                    Thread.Sleep(400);
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    // Focus is taken only when no modal page is open and the flag is still set,
                    // since ClearFocus may run during the wait.
                    if (!(Navigation.ModalStack.Count > 0))
                    {
                        if (IsCodeFocused)
                        {
                            code.Focus();
                        }
                    }
                });
            });
        }

        public void ClearFocus()
        {
            IsCodeFocused = false;
            code.Unfocus();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The entry is not focused while the master menu is shown.
            if (!MainPage.IsMasterPresented)
            {
                RestoreFocus(false);
            }
        }

        protected override void OnDisappearing()
        {
            ClearFocus();
            base.OnDisappearing();
        }

        protected void OnCodeUnfocused(Object sender, EventArgs e)
        {
            if (IsCodeFocused)
            {
                // When focus is lost while still wanted, it is restored at once with no delay.
                RestoreFocus(true);
            }
        }

        protected void OnCodeCompleted(object sender, EventArgs e)
        {
            string code = this.code.Text?.Trim() ?? string.Empty;

            if (code == String.Empty)
            {
                return;
            }

            // Focus is dropped during the scan. OnScanResult restores it once a result arrives.
            ClearFocus();
            Result = null;

            ScanCode(code);

            // The entry is emptied so the next scanned code starts from a blank field.
            this.code.Text = String.Empty;
        }

        void OnCameraClicked(object sender, EventArgs e)
        {
            IsEnabled = false;

            ClearFocus();
            App.UseCamera = true;

            CameraInput?.Invoke(this, new EventArgs());
        }

        protected void OnDetailsClicked(Object sender, EventArgs e)
        {
            IsEnabled = false;
            ShowDetailsPage();
        }

        protected override void OnScanResult(ScanResult result)
        {
            // A delayed RestoreFocus is queued before the base class handles the result.
            RestoreFocus(false);
            base.OnScanResult(result);
        }
    }
}
