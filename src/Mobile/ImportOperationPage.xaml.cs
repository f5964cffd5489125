/*
 * Starts the download on a thread-pool thread from the constructor, so the page can show while
 * Manager.ImportOperation runs. Every report back is posted to the main thread, where
 * Xamarin.Forms views and the page's listeners are to be touched: each progress value, the
 * finished operation, a refused login and any other failure.
 */
using System;
using System.Threading;
using Xamarin.Forms;

using Prirenix.Core;

namespace Prirenix.Mobile
{
    /// <summary>
    /// Downloads the operation off the UI thread, showing its progress. Refused credentials raise
    /// LoginError; any other failure is shown with a way back.
    /// </summary>
    public partial class ImportOperationPage : ContentPage
    {
        public event OperationHandler OnOperation;
        public event EventHandler LoginError;

        protected Server Server { get; set; }
        protected OperationManager Manager { get; set; }

        public ImportOperationPage(Server server, OperationManager manager)
        {
            InitializeComponent();
            Server = server;
            Manager = manager;

            // Handlers attached on the main thread right after construction are in time, because
            // the events are only raised from actions posted to that thread.
            ThreadPool.QueueUserWorkItem(state => Import());
        }

        protected void Import()
        {
            try
            {
                var operation = Manager.ImportOperation(Server, value =>
                    Device.BeginInvokeOnMainThread(() => progress.Progress = value));
                Device.BeginInvokeOnMainThread(() => OnOperation?.Invoke(this, new OperationArgs(operation)));
            }
            catch (Unauthorized)
            {
                // Unauthorized is caught before Exception, so refused credentials reach LoginError
                // instead of the message and back button.
                Device.BeginInvokeOnMainThread(() => LoginError?.Invoke(this, new EventArgs()));
            }
            catch (Exception e)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    message.Text = e.Message;
                    message.IsVisible = true;
                    back.IsVisible = true;
                });
            }
        }

        protected void OnBackClicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }
    }
}
