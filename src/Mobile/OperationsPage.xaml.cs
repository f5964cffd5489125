/*
 * Lists the stored operations and leads the user from choosing one, through login, to picking a
 * mode. An operation is opened by its uid, either from a tap or from an existing operation
 * reported by the server page. If it does not open, the server page is shown; otherwise a user
 * page collects credentials and login runs on the thread pool. On success, the page pops to the
 * root, pushes a mode page and forwards its choice through OnMode. IsEnabled is off while a step
 * runs and comes back on in OnAppearing or after an error alert.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Prirenix.Core;
using Plugin.Settings;
using ZXing.Net.Mobile.Forms;
using System.Collections.ObjectModel;

namespace Prirenix.Mobile
{
    public partial class OperationsPage : ContentPage
    {
        public Operation Operation { get; set; }
        public event ModeHandler OnMode;

        protected OperationManager Manager { get; set; }
        protected ObservableCollection<OperationInfo> OperationItems { get; set; }

        public OperationsPage()
        {
            OperationItems = new ObservableCollection<OperationInfo>();

            InitializeComponent();

            operations.ItemsSource = OperationItems;
        }

        public OperationsPage(OperationManager manager) : this()
        {
            Manager = manager;
            LoadOperations();
        }

        public void ShowServerPage()
        {
            var serverPage = new ServerPage(Manager);

            serverPage.OnOperation += OnOperationImported;
            serverPage.ExistingOperationInfo += OnOperationInfo;

            if (App.UseCamera)
            {
                var scanUrlPage = serverPage.CreateScanUrlPage();
                Navigation.PushAsync(scanUrlPage, false);

                // With the camera, the scan page is pushed first and the server page is inserted
                // beneath it afterwards, so closing the scanner lands on the server page.
                // Device.OnPlatform picks the delay by platform: 500 ms on Android and none on iOS
                // or Windows Phone.
                ThreadPool.QueueUserWorkItem((state) =>
                {
                    Thread.Sleep(Device.OnPlatform(0, 500, 0));

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Navigation.InsertPageBefore(serverPage, scanUrlPage);
                    });
                });
            }
            else
            {
                Navigation.PushAsync(serverPage);
            }
        }

        protected void ShowModePage()
        {
            var modePage = new ModePage(Operation);

            modePage.OnMode += OnModeSelected;
            BatchBegin();
            // Popping to the root first leaves the stack as the root and then the mode page,
            // dropping any server, user or scan pages pushed before.
            Navigation.PopToRootAsync(false);
            Navigation.PushAsync(modePage, false);
            BatchCommit();
        }

        void OnModeSelected(object sender, ModeArgs e)
        {
            // Forwards the mode with this page as the sender; a handler must be attached to
            // OnMode.
            OnMode(this, e);
        }

        void OnOperationImported(object sender, OperationArgs e)
        {
            Operation = e.Operation;
            ShowModePage();
        }

        public bool HasOperations
        {
            get { return OperationItems.Count > 0; }
        }

        protected void LoadOperations()
        {
            // Loads only when the list is empty, so repeated OnAppearing calls add no duplicates.
            // After the last item is deleted, the next call reloads from the manager.
            if (!HasOperations)
            {
                foreach (var op in Manager.GetOperations())
                {
                    OperationItems.Add(op);
                }
            }
        }           

        protected override void OnAppearing()
        {
            base.OnAppearing();

            IsEnabled = true;
            LoadOperations();
        }

        protected void DisplayError(string title, string message)
        {
            // The alert is not awaited, so the page is re-enabled while the alert is still
            // showing.
            DisplayAlert(title, message, "OK");
            IsEnabled = true;
        }

        protected void OnOperationInfo(object sender, OperationInfoArgs e)
        {
            IsEnabled = false;
            SelectOperationInfo(e.OperationInfo, e.Server);
        }

        protected void SelectOperationInfo(OperationInfo info, Server server = null)
        {
            try
            {
                Operation = Prirenix.Core.Operation.Open(info.Uid);
            }
            catch (Exception)
            {
                DisplayError("Operation file error", "Couldn't open this operation.");
                return;
            }

            // A null result sends the user to the server page, and IsEnabled stays off until this
            // page appears again.
            if (Operation == null)
            {
                ShowServerPage();
                return;
            }

            // A server is passed only by the server page's existing-operation event; a tap passes
            // none.
            if (server != null)
            {
                Operation.AddServer(server);
            }

            // A username forced by the info takes priority; otherwise the operation's stored
            // username is offered.
            var page = new UserPage(info.ForceUsername ?? Operation.Username);

            page.OnUser += OnUser;
            Navigation.PushAsync(page);
        }

        protected void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            IsEnabled = false;
            SelectOperationInfo(e.Item as OperationInfo);
        }

        void OnUser(object sender, UserArgs e)
        {
            // Login runs off the main thread, and its result is handed back to the main thread
            // before any navigation or UI change.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                var ok = Manager.LoginOperation(Operation, e.Username, e.Password);

                Device.BeginInvokeOnMainThread(() =>
                {
                    if (ok)
                    {
                        ShowModePage();
                    }
                    else
                    {
                        var page = sender as UserPage;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            page.DisplayError = true;
                        });
                    }
                });
            });
        }

        protected void OnDelete(object sender, EventArgs e)
        {
            // The menu item's CommandParameter carries the row's OperationInfo; anything else is
            // ignored.
            var info = (sender as MenuItem).CommandParameter as OperationInfo;

            if (info != null)
            {
                OperationItems.Remove(info);
                Manager.DeleteOperation(info);
            }
        }

        protected void OnAddClicked(object sender, EventArgs e)
        {
            IsEnabled = false;
            ShowServerPage();
        }

        protected void OnSupportClicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new SupportPage());
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back button, so it never leaves this page.
            return true;
        }
    }
}
