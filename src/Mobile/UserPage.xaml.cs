using System;
using Xamarin.Forms;

namespace Prirenix.Mobile
{
    /// <summary>
    /// Asks for the user name and password; the page that opened it checks them and sets
    /// DisplayError when they are refused.
    /// </summary>
    public partial class UserPage : ContentPage
    {
        public event UserHandler OnUser;

        public UserPage(string username)
        {
            InitializeComponent();
            this.username.Text = username;
        }

        public bool DisplayError
        {
            set
            {
                message.IsVisible = value;
                IsEnabled = true;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsEnabled = true;
        }

        protected void OnLoginClicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(username.Text) || string.IsNullOrEmpty(password.Text))
            {
                DisplayError = true;
                return;
            }
            // Disabled until the result is known, so a second tap can't log in twice.
            IsEnabled = false;
            message.IsVisible = false;
            OnUser?.Invoke(this, new UserArgs(username.Text.Trim(), password.Text));
        }
    }
}
