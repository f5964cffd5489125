/*
 * Menu page of a MasterDetailPage. It lists the current user's sessions and entrances and forwards
 * navigation taps and selection changes through MessagingCenter. Setting Operation clears the
 * lists, moves the ConfigurationChanged and SyncError handlers from the old operation to the new
 * one, and copies its User. The lists are refilled each time the menu opens, with the items
 * matching Settings preselected. Changing User adds or removes the IgnoreTimeSlots switch
 * depending on manager status. A configuration change re-sends the selected session and entrance,
 * resolved by Uid in the new configuration.
 */
using System;
using System.Collections.ObjectModel;

using Xamarin.Forms;

using Prirenix.Core;

namespace Prirenix.Mobile
{
    public partial class MasterPage : ContentPage
    {
        public static readonly BindableProperty OperationProperty = BindableProperty.Create("Operation", typeof(Operation), typeof(MasterPage), null, BindingMode.OneWayToSource);

        public static readonly BindableProperty UserProperty = BindableProperty.Create("User", typeof(User), typeof(MasterPage), null, BindingMode.OneWayToSource);
        public User User
        {
            get => GetValue(UserProperty) as User;

            set
            {
                // The value is stored before OnUserChanged runs, because that method reads User.
                SetValue(UserProperty, value);
                OnUserChanged();
            }
        }

        public Operation Operation
        {
            get => GetValue(OperationProperty) as Operation;

            set
            {
                // The lists are only cleared here. OnPresentedChanged refills them the next time
                // the menu opens.
                Sessions.Clear();
                Entrances.Clear();

                // Handlers are detached from the outgoing operation first, so it stops calling
                // into this page.
                if (Operation != null)
                {
                    Operation.ConfigurationChanged -= OnConfigurationChanged;
                    Operation.SyncError -= OnSyncError;
                }
                
                SetValue(OperationProperty, value);

                if (value != null)
                {
                    // Assigning User runs OnUserChanged. After SetValue, Operation already returns
                    // the new value, so the handlers below attach to it.
                    User = value.User;

                    Operation.ConfigurationChanged += OnConfigurationChanged;
                    Operation.SyncError += OnSyncError;
                }
            }
        }

        protected void OnSyncError(Exception e)
        {
            App.CaptureException(e);
        }

        protected ObservableCollection<Session> Sessions = new ObservableCollection<Session>();

        protected ObservableCollection<Entrance> Entrances = new ObservableCollection<Entrance>();
        
        public MasterPage()
        {
            InitializeComponent();
            BindingContext = this;

            session.ItemsSource = Sessions;
            entrance.ItemsSource = Entrances;
        }

        protected void OnUserChanged()
        {
            // Mode is edited on the main thread, since User can be set from the configuration
            // handler as well as from the UI.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (User.IsManager)
                {
                    if (!Mode.Contains(IgnoreTimeSlots))
                    {
                        Mode.Add(IgnoreTimeSlots);
                    }
                }
                else
                {
                    if (Mode.Contains(IgnoreTimeSlots))
                    {
                        // The switch is turned off before it is hidden, so a user who loses
                        // manager status is not left with time slots ignored.
                        IgnoreTimeSlots.On = false;
                        Mode.Remove(IgnoreTimeSlots);
                    }
                }
            });
        }

        protected void OnConfigurationChanged(Object sender, EventArgs e)
        {
            // User is refreshed first, so a role change in the new configuration updates Mode as
            // well.
            User = Operation.User;

            Device.BeginInvokeOnMainThread(() =>
            {
                Session session = this.session.SelectedItem as Session;
                if (session != null)
                {
                    // The selection is re-resolved by Uid in the new configuration. If it no
                    // longer exists, nothing is sent.
                    session = Operation.Configuration.GetSession(session.Uid);
                    if (session != null)
                    {
                        MessagingCenter.Send(this, "Session", session);
                    }
                }

                Entrance entrance = this.entrance.SelectedItem as Entrance;
                if (entrance != null)
                {
                    entrance = Operation.Configuration.GetEntrance(entrance.Uid);
                    if (entrance != null)
                    {
                        MessagingCenter.Send(this, "Entrance", entrance);
                    }
                }
            });
        }

        /// <summary>
        /// Listens to the MasterDetailPage that holds this page, and stops when it is taken out.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            var parent = Parent as MasterDetailPage;
            if (parent != null)
            {
                parent.IsPresentedChanged += OnPresentedChanged;
            }
        }

        /// <summary>
        /// When Parent is about to change, it still refers to the old MasterDetailPage, so the
        /// handler added in OnParentSet is removed from that page here.
        /// </summary>
        protected override void OnPropertyChanging(string propertyName = null)
        {
            base.OnPropertyChanging(propertyName);
            var parent = Parent as MasterDetailPage;
            if (propertyName == nameof(Parent) && parent != null)
            {
                parent.IsPresentedChanged -= OnPresentedChanged;
            }
        }

        public string Version => App.Version;
        
        protected void OnPresentedChanged(Object sender, EventArgs args)
        {
            // The lists are rebuilt only when the menu opens, which picks up configuration and
            // user changes. Closing the menu leaves them as they are.
            if (((MasterDetailPage)Parent).IsPresented)
            {
                Sessions.Clear();
                Entrances.Clear();

                if (Operation != null)
                {
                    foreach (Session session in Operation.Configuration.GetUserSessions(Operation.User))
                    {
                        Sessions.Add(session);

                        // Preselecting the stored item can trigger OnSessionChanged. The Uid check
                        // there keeps this restore from sending a message.
                        if (Operation.Settings.SessionUid == session.Uid)
                        {
                            this.session.SelectedItem = session;
                        }
                    }

                    foreach (Entrance entrance in Operation.Configuration.GetUserEntrances(Operation.User))
                    {
                        Entrances.Add(entrance);

                        // Entrances follow the same rule: the one matching Settings.EntranceUid is
                        // reselected.
                        if (Operation.Settings.EntranceUid == entrance.Uid)
                        {
                            this.entrance.SelectedItem = entrance;
                        }
                    }
                }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // This re-enables the page after OnOperationsTapped disabled it.
            IsEnabled = true;
        }

        protected void OnScanTapped(object sender, EventArgs e)
        {
            MessagingCenter.Send(this, "ScanPage");
        }

        protected void OnStatsTapped(object sender, EventArgs e)
        {
            MessagingCenter.Send(this, "StatsPage");
        }

        protected void OnFindTapped(object sender, EventArgs e)
        {
            MessagingCenter.Send(this, "FindPage");
        }

        protected void OnOperationsTapped(object sender, EventArgs e)
        {
            // The page is disabled until it appears again, which blocks repeated taps while the
            // operations page opens.
            IsEnabled = false;
            MessagingCenter.Send(this, "OperationsPage");
        }

        protected void OnHealthTapped(object sender, EventArgs e)
        {
            MessagingCenter.Send(this, "HealthPage");
        }
        
        protected void OnSessionChanged(object sender, EventArgs e)
        {
            if (Operation != null)
            {
                Session session = this.session.SelectedItem as Session;

                // A message is sent only when the selection differs from the stored setting, so
                // reselecting the current session does nothing.
                if (session != null && session.Uid != Operation.Settings.SessionUid)
                {
                    MessagingCenter.Send(this, "Session", session);
                }
            }
        }

        protected void OnIgnoreTimeSlots(object sender, EventArgs e)
        {
            // The switch's current state is sent as the message payload.
            MessagingCenter.Send(this, "IgnoreTimeSlots", IgnoreTimeSlots.On);
        }
        
        protected void OnSupportTapped(object sender, EventArgs e)
        {
            MessagingCenter.Send(this, "Support");
        }

        protected void OnEntranceChanged(object sender, EventArgs e)
        {
            if (Operation != null)
            {
                Entrance entrance = this.entrance.SelectedItem as Entrance;
                // Entrances follow the same rule: a message is sent only when the Uid differs from
                // Settings.EntranceUid.
                if (entrance != null && entrance.Uid != Operation.Settings.EntranceUid)
                {
                    MessagingCenter.Send(this, "Entrance", entrance);
                }
            }
        }
    }
}
