/*
 * Base page for scanning codes. It holds the operation, and exposes the current session, entrance
 * and ignore-time-slots flag as bindable properties that MasterPage messages can change. ScanCode
 * runs the scan on the thread pool and posts the result, feedback and flash back to the main
 * thread. While the page is visible, a background thread refreshes the toolbar sync icon every
 * Interval milliseconds, and tapping the icon raises SyncStatus.
 */
using Plugin.Settings;
using Plugin.Vibrate;
using Prirenix.Core;
using System;
using System.Linq;
using System.Threading;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace Prirenix.Mobile
{
    public class ScanPageBase : ContentPage
    {
        public static readonly BindableProperty ResultProperty =
            BindableProperty.Create("Result", typeof(ScanResult), typeof(ScanPageBase), default(ScanResult),
                BindingMode.OneWay);

        public static readonly BindableProperty HasResultProperty =
            BindableProperty.Create("HasResult", typeof(bool), typeof(ScanPageBase), default(bool),
                BindingMode.OneWay);

        public static readonly BindableProperty SessionProperty =
            BindableProperty.Create("Session", typeof(Session), typeof(ScanPageBase), default(Session),
                BindingMode.OneWay);

        public static readonly BindableProperty EntranceProperty =
            BindableProperty.Create("Entrance", typeof(Entrance), typeof(ScanPageBase), default(Entrance),
                BindingMode.OneWay);

        public static readonly BindableProperty IgnoreTimeSlotsProperty =
            BindableProperty.Create("IgnoreTimeSlots", typeof(bool), typeof(ScanPageBase), default(bool),
                BindingMode.OneWay);

        protected Operation Operation { get; set; }

        public Session Session
        {
            get { return GetValue(SessionProperty) as Session; }
            set { SetValue(SessionProperty, value); }
        }

        public Entrance Entrance
        {
            get { return GetValue(EntranceProperty) as Entrance; }
            set { SetValue(EntranceProperty, value); }
        }

        public bool IgnoreTimeSlots
        {
            get { return (bool)GetValue(IgnoreTimeSlotsProperty); }
            set { SetValue(IgnoreTimeSlotsProperty, value); }
        }

        public bool HasResult
        {
            get { return (bool)GetValue(HasResultProperty); }
            set { SetValue(HasResultProperty, value); }
        }

        public ScanResult Result
        {
            get { return GetValue(ResultProperty) as ScanResult; }

            set
            {
                SetValue(ResultProperty, value);
                // Keeps HasResult in step with Result: a null result clears it.
                HasResult = value != null;
            }
        }

        protected ToolbarItem syncStatus;
        /// <summary>
        /// The thread that runs the icon loop; assigning null or a new thread makes any older loop
        /// exit.
        /// </summary>
        protected volatile Thread worker = null;
        /// <summary>
        /// Milliseconds between icon refreshes.
        /// </summary>
        protected int Interval = 5000;

        public event EventHandler SyncStatus;

        protected void OnEntrance(MasterPage master, Entrance entrance)
        {
            Entrance = entrance;
        }

        protected void OnSession(MasterPage master, Session session)
        {
            Session = session;
        }

        protected void OnIgnoreTimeSlots(MasterPage master, bool ignoreTimeSlots)
        {
            IgnoreTimeSlots = ignoreTimeSlots;
        }

        public ScanPageBase(Operation operation, Session session, Entrance entrance, bool ignoreTimeSlots)
        {
            // Bindings in the page resolve against the page's own properties.
            BindingContext = this;

            // Messages sent by a MasterPage under these keys overwrite the matching properties.
            MessagingCenter.Subscribe<MasterPage, Entrance>(this, "Entrance", OnEntrance);
            MessagingCenter.Subscribe<MasterPage, Session>(this, "Session", OnSession);
            MessagingCenter.Subscribe<MasterPage, bool>(this, "IgnoreTimeSlots", OnIgnoreTimeSlots);

            Operation = operation;
            Session = session;
            Entrance = entrance;
            IgnoreTimeSlots = ignoreTimeSlots;

            syncStatus = new ToolbarItem();
            syncStatus.IconImageSource = SyncIcon;
            syncStatus.Clicked += OnSyncStatusClicked;
            ToolbarItems.Add(syncStatus);
        }

        protected void OnSyncStatusClicked(object sender, EventArgs e)
        {
            // The page stays disabled until OnAppearing re-enables it.
            IsEnabled = false;

            if (SyncStatus != null)
                SyncStatus(this, new EventArgs());
        }

        protected void ScanCode(string code)
        {
            IsEnabled = false;
            IsBusy = true;

            ThreadPool.QueueUserWorkItem((state) =>
            {
                // The ignore flag takes effect only for a manager: IgnoreTimeSlots set to true
                // with a non-manager user passes false.
                var scan = Operation.ScanCode(code, Session, Operation.User, Entrance, IgnoreTimeSlots && Operation.User.IsManager);
                var result = new ScanResult(scan);

                // Result, feedback and flash are set on the main thread, where the bound views are.
                Device.BeginInvokeOnMainThread(() =>
                {
                    Result = result;
                    result.Feedback();
                    OnScanResult(result);
                    IsEnabled = true;
                    IsBusy = false;
                });
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            IsEnabled = true;
            IsBusy = false;

            // A new thread starts each time the page appears. If the previous thread is still
            // sleeping, it sees it is no longer the worker and ends.
            worker = new Thread(run);
            worker.IsBackground = true;
            worker.Start();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Stops the loop after its current sleep; see run.
            worker = null;
        }

        protected void ShowDetailsPage()
        {
            // Requires a Result. The consumer page opens modally inside its own NavigationPage.
            var page = new ConsumerPage(Result.Scan.Code, Operation, Session, Entrance, IgnoreTimeSlots);
            Navigation.PushModalAsync(new NavigationPage(page));
        }

        protected virtual Frame Flash
        {
            // Subclasses return the view that OnScanResult flashes.
            get { return null; }
        }

        protected string SyncIcon
        {
            get
            {
                if (Operation != null)
                {
                    // For example, two syncers with one offline give "unsync". With no syncers,
                    // All returns true and the icon is "sync".
                    if (Operation.Syncers.All(syncer => syncer.IsOnline))
                    {
                        return "sync";
                    }
                }

                return "unsync";
            }
        }

        protected virtual void OnScanResult(ScanResult result)
        {
            // Shows the result's color at full opacity, then fades it out over 1000 ms.
            Flash.BackgroundColor = result.Color;
            Flash.Opacity = 1.0;
            Flash.FadeTo(0, 1000);
        }

        protected void run()
        {
            // Ends once worker no longer refers to this thread, which is at most one Interval
            // after OnDisappearing.
            while (Thread.CurrentThread == worker)
            {
                Device.BeginInvokeOnMainThread(
                    () =>
                    {
                        // The icon must be changed on the main thread, and SyncIcon is evaluated
                        // there too.
                        syncStatus.IconImageSource = SyncIcon;
                    });

                Thread.Sleep(Interval);
            }
        }
    }
}
