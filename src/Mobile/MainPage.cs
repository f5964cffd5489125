/*
 * Hosts the menu page and a detail area for the active operation. It swaps detail pages in
 * response to MessagingCenter messages from its own MasterPage. SetMode installs an operation and
 * starts its sync, and after that, session and entrance picks are saved to the operation's
 * settings as they change. Focus goes to the current detail page when the menu closes and is
 * cleared when it opens. Closing an operation disposes it on a pool thread and then returns to the
 * app's first page.
 */
using System;
using System.Threading;
using Prirenix.Core;
using Xamarin.Forms;

namespace Prirenix.Mobile {
  public class MainPage : MasterDetailPage, IFocusable {
    protected OperationManager Manager { get; set; }
    protected Operation Operation { get; set; }
    protected Session Session { get; set; }
    protected Entrance Entrance { get; set; }
    protected bool IgnoreTimeSlots { get; set; }

    public MainPage(OperationManager manager) {
      Manager = manager;
      var masterPage = new MasterPage();
      IconImageSource = "camera";
      Master = masterPage;
      Detail = new ContentPage();

      // Passing masterPage as the source limits each subscription to messages from this instance's
      // own menu.
      MessagingCenter.Subscribe<MasterPage, Session>(this, "Session", OnSession, masterPage);
      MessagingCenter.Subscribe<MasterPage, Entrance>(this, "Entrance", OnEntrance, masterPage);
      MessagingCenter.Subscribe<MasterPage, bool>(this, "IgnoreTimeSlots",  OnIgnoreTimeSlots, masterPage);
      MessagingCenter.Subscribe<MasterPage>(this, "ScanPage", OnScanPage, masterPage);
      MessagingCenter.Subscribe<MasterPage>(this, "FindPage", OnFindPage, masterPage);
      MessagingCenter.Subscribe<MasterPage>(this, "StatsPage", OnStatsPage, masterPage);
      MessagingCenter.Subscribe<MasterPage>(this, "OperationsPage", OnOperationsPage, masterPage);
      MessagingCenter.Subscribe<MasterPage>(this, "HealthPage", OnHealthPage, masterPage);
      MessagingCenter.Subscribe<MasterPage>(this, "Support", OnSupportPage, masterPage);

      IsPresentedChanged += OnPresentedChanged;
    }

    public static bool IsMasterPresented {
      get {
        var currentPage = Application.Current.MainPage as MasterDetailPage;
        return currentPage != null && currentPage.IsPresented;
      }
    }

    /// <returns>Current displayed page inside detail's navigation</returns>
    public Page GetCurrentPage() {
      var detail = Detail;
      var navigationPage = detail as NavigationPage;
      // A detail wrapped in a NavigationPage yields its top page; any other detail is returned as
      // is.
      return navigationPage != null ? navigationPage.CurrentPage : detail;
    }

    public void RestoreFocus(bool nowait = false) {
      var focusable = GetCurrentPage() as IFocusable;
      // Focus is not restored while the menu is shown.
      if (focusable != null && !IsPresented) {
        focusable.RestoreFocus(nowait);
      }
    }

    public void ClearFocus() {
      var focusable = GetCurrentPage() as IFocusable;
      if (focusable != null) {
        focusable.ClearFocus();
      }
    }

    protected void OnPresentedChanged(object sender, EventArgs args) {
      ThreadPool.QueueUserWorkItem(state => {
        // Defers the focus change by about 100 ms, then runs it on the main thread, where page and
        // focus calls are made.
        Thread.Sleep(100);
        Device.BeginInvokeOnMainThread(() => {
          // Do not give input back from a modal view (camera activity)
          if (Navigation.ModalStack.Count > 0) {
            return;
          }
          // Find out input capable page
          var focusable = GetCurrentPage() as IFocusable;
          if (focusable == null) {
            return;
          }
          if (!IsPresented) {
            focusable.RestoreFocus(true);
          } else {
            focusable.ClearFocus();
          }
        });
      });
    }

    protected override bool OnBackButtonPressed()
    {
      // Returning true consumes the back press, so the hardware back button does nothing on this
      // page.
      return true;
    }

    protected void OnSession(MasterPage master, Session session) {
      Session = session;
      // Saves only when the uid actually changes, avoiding a write on each reselection. This
      // requires Operation to be set, so SetMode must have run first.
      if (Operation.Settings.SessionUid != session.Uid) {
        Operation.Settings.SessionUid = session.Uid;
        Operation.Settings.Save();
      }
    }

    protected void OnEntrance(MasterPage master, Entrance entrance) {
      Entrance = entrance;
      if (Operation.Settings.EntranceUid != entrance.Uid) {
        Operation.Settings.EntranceUid = entrance.Uid;
        Operation.Settings.Save();
      }
    }

    protected void OnIgnoreTimeSlots(MasterPage master, bool ignoreTimeSlots)
    {
      IgnoreTimeSlots = ignoreTimeSlots;
    }

    public void ShowOperationsPage() {
      var app = Application.Current as App;
      app.ShowFirstPage();
    }

    public void ShowHealthPage() {
      var healthPage = new HealthPage(Operation);
      Detail = new NavigationPage(healthPage);
    }

    /// <summary>
    /// The camera and hardware pages each raise an event that leads back to ShowScanPage, which
    /// chooses the page again from App.UseCamera.
    /// </summary>
    protected void ShowCameraScanPage() {
      var scanPage = new ScanPage(Operation, Session, Entrance, IgnoreTimeSlots);
      scanPage.HardwareInput += OnScanHardwareInput;
      scanPage.SyncStatus += OnSyncStatus;
      Detail = new NavigationPage(scanPage);
    }

    protected void OnSyncStatus(object sender, EventArgs e) {
      ShowHealthPage();
    }

    protected void OnScanHardwareInput(object sender, EventArgs e) {
      ShowScanPage();
    }

    protected void OnScanCameraInput(object sender, EventArgs e){
      ShowScanPage();
    }
    protected void ShowHardwareScanPage() {
      var scanPage = new HardwareScanPage(Operation, Session, Entrance, IgnoreTimeSlots);
      scanPage.CameraInput += OnScanCameraInput;
      scanPage.SyncStatus += OnSyncStatus;
      Detail = new NavigationPage(scanPage);
    }

    protected void ShowScanPage() {
      if (App.UseCamera){
        ShowCameraScanPage();
      }
      else {
        ShowHardwareScanPage();
      }
    }

    /// <summary>
    /// Disposes any previous operation before replacing it, and immediately saves the chosen
    /// session and entrance uids. Both session and entrance must be non-null. Logout is subscribed
    /// before StartSync is called.
    /// </summary>
    public void SetMode(Operation operation, Session session, Entrance entrance) {
      Session = session;
      Entrance = entrance;

      if (Operation != null) {
        Operation.Dispose();
      }

      Operation = operation;
      Operation.Settings.SessionUid = session.Uid;
      Operation.Settings.EntranceUid = entrance.Uid;
      Operation.Settings.Save();
      Operation.Logout += OnLogout;
      Operation.StartSync();

      (Master as MasterPage).Operation = operation;
      ShowScanPage();
    }

    private void OnLogout(object sender, EventArgs e){
      // Closing and alerting change the UI, so both are posted to the main thread.
      Device.BeginInvokeOnMainThread(() => {
        CloseOperation();
        DisplayAlert("Logout", "You have been logged out!", "OK");
      });
    }

    protected void  OnScanPage(MasterPage master) {
      IsPresented = false;
      if (App.UseCamera){
        ShowScanPage();
      }
      else {
        ShowHardwareScanPage();
      }
    }

    protected void OnFindPage(MasterPage master) {
      IsPresented = false;
      Detail = new NavigationPage(new FindConsumerPage(Operation, Session, Entrance, IgnoreTimeSlots));
    }

    protected void OnStatsPage(MasterPage master) {
      IsPresented = false;
      Detail = new NavigationPage(new StatsPage(Operation, Session));
    }

    protected void CloseOperation() {
      // Dispose runs on a pool thread so the UI thread is not held while it runs. Only the
      // navigation back to the first page is posted to the main thread.
      ThreadPool.QueueUserWorkItem(state => {
        if (Operation != null) {
          Operation.Dispose();
          Operation = null;
        }
        Device.BeginInvokeOnMainThread(() => {
          ShowOperationsPage();
        });
      });
    }

    protected async void OnOperationsPage(MasterPage master) {
      // DisplayAlert resolves true for Yes. On Yes, the menu is detached from the operation and a
      // blank detail is shown before closing.
      var close = await DisplayAlert("Close Operation", "Do you want to close the current operation?", "Yes", "No");
      if (close) {
        IsPresented = false;
        master.Operation = null;
        Detail = new BlankPage();
        CloseOperation();
      } else {
        // On No, the operation stays open and the menu page is enabled.
        Master.IsEnabled = true;
      }
    }

    protected void OnHealthPage(MasterPage master) {
      IsPresented = false;
      ShowHealthPage();
    }

    protected void OnSupportPage(MasterPage master) {
      IsPresented = false;
      Detail = new NavigationPage(new SupportPage());
    }
  }
}
