/*
 * Page with one retry button that disables the page and raises TryAgain so its owner can react.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Prirenix.Mobile {
    public partial class SecurityPage : ContentPage {
        public event EventHandler TryAgain;

        public SecurityPage () => InitializeComponent ();

        protected void OnTryClicked (object sender, EventArgs e) {
            // Disabling the page blocks repeated taps until some other code re-enables it.
            IsEnabled = false;
            TryAgain.Invoke (this, new EventArgs ());
        }
    }
}
