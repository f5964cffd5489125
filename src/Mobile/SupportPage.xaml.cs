/*
 * Support page whose button handlers each hand a fixed URI to the platform, which picks the app to
 * open it. That app is a phone dialer, a mail composer or a browser for documents and forms.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Prirenix.Mobile {
    public partial class SupportPage : ContentPage {
        public SupportPage () => InitializeComponent ();

        protected void OnCallPhoneClicked (object sender, EventArgs e) {
            // The tel: scheme asks the device to offer a call to the embedded number.
            Device.OpenUri (new Uri ("tel:0123456789"));
        }

        protected void OnSendEmailClicked (object sender, EventArgs e) {
            // The mailto: scheme opens a mail composer with the recipient filled in.
            Device.OpenUri (new Uri ("mailto:support@vendor.example"));
        }

        protected void OnTermsClicked (object sender, EventArgs e) {
            Device.OpenUri (new Uri ("https://go.vendor.example/privacy-policy-en.pdf"));
        }

        protected void OnPrivacyClicked (object sender, EventArgs e) {
            Device.OpenUri (new Uri ("https://www.vendor.example/en/privacy-policy"));
        }

        protected void OnSubmitRequestClicked (object sender, EventArgs e) {
            // Opens the help-center form for a new request in the browser.
            Device.OpenUri (new Uri ("https://helpcenter.vendor.example/hc/en-us/requests/new"));
        }
    }
}
