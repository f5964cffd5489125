/*
 * Shows sync health for an operation: a list with one SyncerItem per syncer, plus the operation's
 * last pulled value. While the page is visible, StatsBase's worker thread calls UpdateStats
 * periodically. Each SyncerItem counts its unsynced scans on that thread and posts its bindable
 * values to the main thread. The items are built once in the operation constructor and are
 * refreshed in place after that.
 */
using Plugin.Settings;
using Prirenix.Core;
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Prirenix.Mobile
{
    /// <summary>
    /// Bindable wrapper around one Syncer that exposes read-only values for a list row; the values
    /// are written only through Update.
    /// </summary>
    public class SyncerItem : BindableObject
    {
        public Syncer Syncer { get; protected set; }

        public SyncerItem(Syncer syncer)
        {
            Syncer = syncer;
            // Fills the bindable values at construction. Because Update posts to the main thread,
            // the getters return defaults until that posted work runs.
            Update();
        }

        public static readonly BindableProperty HostProperty =
            BindableProperty.Create("Host", typeof(string), typeof(SyncerItem), default(string),
                BindingMode.OneWay);

        public static readonly BindableProperty OnlineStatusProperty =
            BindableProperty.Create("OnlineStatus", typeof(string), typeof(SyncerItem), default(string),
                BindingMode.OneWay);

        public static readonly BindableProperty PendingScansProperty =
            BindableProperty.Create("PendingScans", typeof(int), typeof(SyncerItem), default(int),
                BindingMode.OneWay);

        public static readonly BindableProperty LastSyncedProperty =
            BindableProperty.Create("LastSynced", typeof(string), typeof(SyncerItem), default(string),
                BindingMode.OneWay);

        /// <summary>
        /// These are getters only: the values are set internally with SetValue, so bindings can
        /// only read them.
        /// </summary>
        public string Host { get { return (string)GetValue(HostProperty); } }
        public string OnlineStatus { get { return (string)GetValue(OnlineStatusProperty); } }
        public int PendingScans { get { return (int)GetValue(PendingScansProperty); } }
        public string LastSynced { get { return (string)GetValue(LastSyncedProperty); } }

        /// <summary>
        /// Called from the StatsBase worker thread, so the pending scans are counted there and the
        /// SetValue calls run on the main thread.
        /// </summary>
        public void Update()
        {
            var pendingScans = Syncer.Operation.GetUnsyncedScans(Syncer.Server);
            Device.BeginInvokeOnMainThread(() =>
            {
                SetValue(HostProperty, Syncer.Server.Host);
                SetValue(OnlineStatusProperty, Syncer.IsOnline ? "Online" : "Offline");
                SetValue(PendingScansProperty, pendingScans);
                SetValue(LastSyncedProperty, Syncer.Server.LastSynced.ToString("G"));
            });
        }
    }

    public partial class HealthPage : StatsBase
    {
        public static readonly BindableProperty LastTicketProperty =
            BindableProperty.Create("LastTicket", typeof(Int64), typeof(SyncerItem), default(Int64),
                BindingMode.OneWay);

        public Int64 LastTicket { get { return (Int64)GetValue(LastTicketProperty); } }

        protected Operation Operation { get; set; }
        protected ObservableCollection<SyncerItem> syncers = new ObservableCollection<SyncerItem>();

        public HealthPage()
        {
            InitializeComponent();
            // Bindings on the servers view resolve against this page.
            servers.BindingContext = this;
        }

        public HealthPage(Operation operation) : this()
        {
            Operation = operation;
            // The collection is assigned before it is filled, so each Add raises a collection
            // change that the list view picks up.
            servers.ItemsSource = syncers;

            foreach (var syncer in Operation.Syncers)
            {
                syncers.Add(new SyncerItem(syncer));
            }
        }

        protected override void UpdateStats()
        {
            // Posted to the main thread because UpdateStats runs on the StatsBase worker thread.
            Device.BeginInvokeOnMainThread(() => SetValue(LastTicketProperty, Operation.LastPulledTicket));

            // Refreshes the existing items only; no items are added or removed here.
            foreach (var syncer in syncers)
            {
                syncer.Update();
            }
        }
    }
}
