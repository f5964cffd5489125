/*
 * A Xamarin.Forms page that takes a server URL, typed into the uri entry or scanned by camera, and
 * parses it into a Server. If the manager already holds that server's operation, it raises
 * ExistingOperationInfo; otherwise it pushes a UserPage to collect credentials. Those credentials
 * open a modal ImportOperationPage. A successful import pops that page and raises OnOperation,
 * while a login error pops it and shows the error on the remembered UserPage. IsEnabled works as a
 * gate: it is cleared while navigating away, restored on appearing or on a parse failure, and
 * checked before the entry is refocused.
 */
namespace Prirenix.Mobile
{
    using System;
    using System.Threading;
    using Core;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    public partial class ServerPage : ContentPage, IFocusable
    {
        #region Fields

        /// <summary>
        /// Set by the last ShowUserPage call that pushed a page, so OnLoginError can flag its
        /// error; it stays null if only the existing-operation path has run.
        /// </summary>
        UserPage userPage;

        #endregion
        public event OperationHandler OnOperation;
        public event OperationInfoHandler ExistingOperationInfo;

        #region Properties

        protected Server Server { get; set; }

        protected OperationManager Manager { get; set; }
        #endregion
        #region Constructors

        public ServerPage()
        {
            InitializeComponent();
        }

        public ServerPage(OperationManager manager) : this()
        {
            Manager = manager;
        }

        #endregion


        protected override void OnAppearing()
        {
            base.OnAppearing();

            IsEnabled = true;

            RestoreFocus();
        }

        protected override void OnDisappearing()
        {
            IsEnabled = false;

            ClearFocus();

            base.OnDisappearing();
        }

        public void ClearFocus()
        {
            uri.Unfocus();
        }

        /// <summary>
        /// Waits 600 ms on a pool thread unless nowait is true, then focuses on the main thread.
        /// The IsEnabled check skips focusing if the page disappeared during the wait.
        /// </summary>
        public void RestoreFocus(bool nowait = false)
        {
            ThreadPool.QueueUserWorkItem(state =>
           {
                //give time for previous page to unfocus
                if (!nowait)
                   {
                    Thread.Sleep(600);
                   }

                Device.BeginInvokeOnMainThread(() =>
               {
                   if (IsEnabled && !uri.IsFocused)
                   {
                       uri.Focus();
                   }
               });
           });
        }

        public ServerUrlScanPage CreateScanUrlPage()
        {
            var page = new ServerUrlScanPage();

            page.OnUrl += OnUrl;

            return page;
        }

        protected void ShowScanUrlPage()
        {
            Navigation.PushAsync(CreateScanUrlPage());
        }

        #region Methods
        public bool DisplayError
        {
            set { message.IsVisible = value; }
        }

        void OnUriTextChanged(object sender, EventArgs e)
        {
            DisplayError = false;
        }

        void OnServer(object sender, ServerArgs e)
        {
            // ShowUserPage overwrites this with a Server parsed from the entry text.
            Server = e.Server;

            ShowUserPage();
        }

        void OnUser(object sender, UserArgs e)
        {
            // Server was set in ShowUserPage before the UserPage was pushed.
            Server.Username = e.Username;
            Server.PlainPassword = e.Password;

            ShowImportOperationPage();
        }

        void OnLoginError(object sender, EventArgs e)
        {
            Navigation.PopModalAsync(false);

            userPage.DisplayError = true;
        }

        void OnOperationImported(object sender, OperationArgs e)
        {
            Navigation.PopModalAsync(false);

            // Invoked without a null check, so a subscriber must be attached before an import
            // completes.
            OnOperation(this, e);
        }

        protected void ShowImportOperationPage()
        {
            var page = new ImportOperationPage(Server, Manager);

            page.OnOperation += OnOperationImported;
            page.LoginError += OnLoginError;

            Navigation.PushModalAsync(new NavigationPage(page));
        }

        protected void ShowUserPage()
        {
            try
            {
                // An unparsable URL or a failing lookup lands in the catch, which shows the error
                // and re-enables the page that OnCompleted or the camera button disabled.
                Server = new Server(new Uri(uri.Text));

                var operation = Manager.GetOperation(Server.OperationUid);

                if (operation != null)
                {
                    // Only a non-empty username taken from the URL replaces the operation's own.
                    if (Server.Username != string.Empty)
                    {
                        operation.ForceUsername = Server.Username;
                    }

                    // Returns without pushing a page, so IsEnabled stays as the caller left it.
                    this.ExistingOperationInfo?.Invoke(this, new OperationInfoArgs(operation, Server));

                    return;
                }

                // Start user page
                var page = new UserPage(Server.Username);

                page.OnUser += OnUser;

                Navigation.PushAsync(page);

                userPage = page;
            }
            catch
            {
                DisplayError = true;
                IsEnabled = true;
            }
        }

        void OnCompleted(object sender, EventArgs e)
        {
            IsEnabled = false;
            ShowUserPage();
        }

        protected void OnUrl(string text)
        {
            uri.Text = text;
            // Scanned text goes through the same parsing path as typed text.
            ShowUserPage();
        }

        void OnCameraClicked(object sender, EventArgs e)
        {
            IsEnabled = false;

            App.UseCamera = true;

            ShowScanUrlPage();
        }

        #endregion
    }
}
