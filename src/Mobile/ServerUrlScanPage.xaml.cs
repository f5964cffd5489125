/*
 * Wraps a ScanView to read a server URL: a scan pops the page and passes the text to OnUrl, while
 * hardware input turns camera use off and pops it.
 */
using System;
using Xamarin.Forms;

namespace Prirenix.Mobile
{
    public partial class ServerUrlScanPage : ContentPage
    {
        public TextEventHandler OnUrl;
        public ServerUrlScanPage()
        {
            InitializeComponent();
            scanView.HardwareInput += OnHardwareInput;
        }

        protected void OnScanned(string text)
        {
            Navigation.PopAsync();
            // OnUrl is invoked without a null check, so it must be set.
            OnUrl(text); 
        }

        protected void OnHardwareInput(object sender, EventArgs e)
        {
            IsEnabled = false;
            App.UseCamera = false;
            Navigation.PopAsync();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            IsEnabled = true;
        }
    }
}
