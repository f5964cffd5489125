/*
 * Shows, for an operation and session, per-entrance scan counts grouped by entrance group, plus
 * bindable totals, a selection flag and a percentage. Assigning Session, a MasterPage "Session"
 * message, or toggling a group signals Beat. UpdateStats rebuilds the group list, keeping each
 * group's toggle state, and sets the totals on the main thread from the toggled groups only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Prirenix.Core;
using Xamarin.Forms;

namespace Prirenix.Mobile
{
    public partial class StatsPage : StatsBase
    {
        public static readonly BindableProperty SessionProperty = BindableProperty.Create("Session", typeof(Session), typeof(StatsPage), null, BindingMode.OneWay);
        public static readonly BindableProperty TotalScannedProperty = BindableProperty.Create("TotalScanned", typeof(int), typeof(StatsPage), 0, BindingMode.OneWay);
        public static readonly BindableProperty TotalSoldProperty = BindableProperty.Create("TotalSold", typeof(int), typeof(StatsPage), 0, BindingMode.OneWay);
        public static readonly BindableProperty HasSelectionProperty = BindableProperty.Create("HasSelection", typeof(bool), typeof(StatsPage), false, BindingMode.OneWay);
        /// <summary>
        /// PercentageFactor is the scanned-to-sold ratio of the toggled groups, and Percentage is
        /// that ratio times 100; it exceeds 1 when more are scanned than sold.
        /// </summary>
        public static readonly BindableProperty PercentageFactorProperty = BindableProperty.Create("PercentageFactor", typeof(double), typeof(StatsPage), 0.0, BindingMode.OneWay);
        public static readonly BindableProperty PercentageProperty = BindableProperty.Create("Percentage", typeof(double), typeof(StatsPage), 0.0, BindingMode.OneWay);
        public Operation Operation { get; set; }
        public Session Session
        {
            get { return (Session)GetValue(SessionProperty); }
            set
            {
                SetValue(SessionProperty, value);
                Beat.Set();
            }
        }

        public int TotalSold
        {
            get { return (int)GetValue(TotalSoldProperty); }
            set { SetValue(TotalSoldProperty, value); }
        }

        public int TotalScanned
        {
            get { return (int)GetValue(TotalScannedProperty); }
            set { SetValue(TotalScannedProperty, value); }
        }

        public bool HasSelection
        {
            get { return (bool)GetValue(HasSelectionProperty); }
            set { SetValue(HasSelectionProperty, value); }
        }

        public double PercentageFactor
        {
            get { return (double)GetValue(PercentageFactorProperty); }
            set { SetValue(PercentageFactorProperty, value); }
        }

        public double Percentage
        {
            get { return (double)GetValue(PercentageProperty); }
            set { SetValue(PercentageProperty, value); }
        }
        /// <summary>
        /// Replaced by a new list on each UpdateStats rather than changed in place, so the ListView
        /// is given the new list each time.
        /// </summary>
        protected List<EntranceGroupStats> Stats = new List<EntranceGroupStats>();
        public StatsPage()
        {
            InitializeComponent();

            // The page is its own binding context, so the XAML binds straight to TotalScanned and
            // the other properties.
            BindingContext = this;
            listView.BindingContext = this;
            listView.ItemsSource = Stats;
            MessagingCenter.Subscribe<MasterPage, Session>(this, "Session", OnSession);
        }

        /// <summary>
        /// Operation is assigned first, so it is already in place when the Session setter signals
        /// Beat.
        /// </summary>
        public StatsPage(Operation operation, Session session) : this()
        {
            Operation = operation;
            Session = session;
        }
        
        protected void OnSession(MasterPage master, Session session)
        {
            Session = session;
        }

        /// <summary>
        /// Shows busy, then signals Beat from a pool thread after 250 ms.
        /// </summary>
        protected void OnToggled(object sender, EventArgs e)
        {
            IsBusy = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(250);
                Beat.Set();
            });
        }

        /// <summary>
        /// Operation and Session must be set. Toggle states carry over by group Uid, and a group
        /// not seen before starts toggled on.
        /// </summary>
        protected override void UpdateStats()
        {
            Dictionary<string, bool> selected = new Dictionary<string, bool>();
            foreach (EntranceGroupStats stats in Stats)
            {
                selected[stats.EntranceGroup.Uid] = stats.IsToggled;
            }

            List<EntranceGroupStats> items = new List<EntranceGroupStats>();

            // An entrance missing from this map counts as 0 scanned.
            Dictionary<string, int> scanned = Operation.GetScannedPerEntrance(Session);
            foreach (EntranceGroup group in Operation.Configuration.EntranceGroups)
            {
                EntranceGroupStats summary = new EntranceGroupStats(group, Operation.GetTotalSold(Session, new List<EntranceGroup>() { group }), selected.GetValueOrDefault(group.Uid, true));
                summary.Toggled += OnToggled;
                foreach (Entrance entrance in group.Entrances)
                {
                    summary.Add(new EntranceStats(entrance, scanned.GetValueOrDefault(entrance.Uid, 0)));
                }

                items.Add(summary);
            }

            // Stats is swapped here, but the ListView only picks up the new list once the queued
            // main-thread call runs.
            Stats = items;
            Device.BeginInvokeOnMainThread(() =>
            {
                listView.ItemsSource = Stats;
            });

            // With no group toggled, the list is empty and HasSelection becomes false.
            List<EntranceGroup> result = Stats.Where(g => g.IsToggled).Select(g => g.EntranceGroup).ToList();
            var totalScanned = Operation.GetTotalScanned(Session, result);
            var totalSold = Operation.GetTotalSold(Session, result);
            // The bound totals are set on the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                HasSelection = result.Count > 0;
                TotalScanned = totalScanned;
                TotalSold = totalSold;
                // For example, 30 scanned and 120 sold give a factor of 0.25 and a Percentage of
                // 25; zero sold gives 0 rather than infinity or NaN.
                if (TotalSold > 0)
                {
                    PercentageFactor = 1.0 * TotalScanned / TotalSold;
                }
                else
                {
                    PercentageFactor = 0.0;
                }
                Percentage = 100.0 * PercentageFactor;
            });
        }
    }
}
