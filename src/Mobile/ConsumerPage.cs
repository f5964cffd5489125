/*
 * Shows one ticket's details and its scans in the current session, and lets the user scan it
 * again. The constructor looks the ticket up by code, resolves the codes of its linked tickets,
 * then calls ShowScans to fill scanSection and set CanScan. OnScan records a scan through
 * Operation, plays feedback and rebuilds the list with ShowScans. The page is its own
 * BindingContext, so the bindable properties below feed the XAML. Tapping a linked ticket opens
 * another ConsumerPage for that code with the same operation, session, entrance and time-slot
 * flag.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;

using Prirenix.Core;

namespace Prirenix.Mobile
{
    public partial class ConsumerPage : ContentPage
    {
        /// <summary>
        /// Scan context from the parameterized constructor. ShowScans, OnScan and OnTicketTapped
        /// read it, and pages opened from here receive it unchanged.
        /// </summary>
        protected Operation Operation { get; set; }
        protected Session Session { get; set; }
        protected Entrance Entrance { get; set; }
        protected bool IgnoreTimeSlots { get; set; }

        /// <summary>
        /// There is no public setter. ShowScans writes this through SetValue and sets it true only
        /// when Operation.GetScanResult returns "valid".
        /// </summary>
        public static readonly BindableProperty CanScanProperty = BindableProperty.Create("CanScan", typeof(bool), typeof(ConsumerPage), false, BindingMode.OneWayToSource);
        public bool CanScan { get { return (bool)GetValue(CanScanProperty); } }

        /// <summary>
        /// Holds the scan shown as the headline result: the first one FindScans returns, or the one
        /// OnScan just recorded.
        /// </summary>
        public static readonly BindableProperty ResultProperty = BindableProperty.Create("Result", typeof(ScanResult), typeof(ConsumerPage), null, BindingMode.OneWayToSource);
        public ScanResult Result
        {
            get { return (ScanResult)GetValue(ResultProperty); }
            protected set { SetValue(ResultProperty, value); }
        }

        public static readonly BindableProperty TicketProperty = BindableProperty.Create("Ticket", typeof(Ticket), typeof(ConsumerPage), null, BindingMode.OneWayToSource);
        public static readonly BindableProperty CodeProperty = BindableProperty.Create("Code", typeof(string), typeof(ConsumerPage), null, BindingMode.OneWayToSource);
        public static readonly BindableProperty ScannableUntilProperty = BindableProperty.Create("ScannableUntil", typeof(DateTime), typeof(ConsumerPage), null, BindingMode.OneWayToSource);
        public static readonly BindableProperty TargetTicketCodeProperty = BindableProperty.Create("TargetTicketCode", typeof(string), typeof(ConsumerPage), null, BindingMode.OneWayToSource);
        public static readonly BindableProperty OriginalTicketCodeProperty = BindableProperty.Create("OriginalTicketCode", typeof(string), typeof(ConsumerPage), null, BindingMode.OneWayToSource);

        public string Code
        {
            get { return (string)GetValue(CodeProperty); }
            protected set { SetValue(CodeProperty, value); }
        }

        public DateTime ScannableUntil
        {
            get { return (DateTime)GetValue(ScannableUntilProperty); }
            protected set { SetValue(ScannableUntilProperty, value); }
        }
        
        public Ticket Ticket
        {
            get { return GetValue(TicketProperty) as Ticket; }
            protected set { SetValue(TicketProperty, value); }
        }
        
        public string TargetTicketCode
        {
            get { return GetValue(TargetTicketCodeProperty) as string; }
            protected set { SetValue(TargetTicketCodeProperty, value); }
        }
        
        public string OriginalTicketCode
        {
            get { return GetValue(OriginalTicketCodeProperty) as string; }
            protected set { SetValue(OriginalTicketCodeProperty, value); }
        }
        
        /// <summary>
        /// Binding to the page itself lets the XAML read Code, Ticket, Result and the other
        /// properties directly.
        /// </summary>
        public ConsumerPage()
        {
            InitializeComponent();
            BindingContext = this;
        }

        public ConsumerPage(string code, Operation operation, Session session, Entrance entrance, bool ignoreTimeSlots)
            : this()
        {
            // Code is stored even when no ticket matches, because OnScan passes Code, not Ticket,
            // to ScanCode.
            Code = code;
            Ticket = operation.FindTicket(code);

            Operation = operation;
            Session = session;
            Entrance = entrance;
            IgnoreTimeSlots = ignoreTimeSlots;

            // This must run after Operation is assigned, because GetTicketCode looks tickets up
            // through the Operation property, not the constructor argument.
            if (Ticket != null)
            {
                TargetTicketCode = GetTicketCode(Ticket.TargetTicketUid);
                OriginalTicketCode = GetTicketCode(Ticket.OriginalTicketUid);
            }

            // ShowScans reads Operation, Session, Entrance and IgnoreTimeSlots, so it must come
            // after they are assigned.
            ShowScans();

            // The row is removed from ticketDetails when there is no date to show. Otherwise the
            // stored time is converted to local time for display.
            if (Ticket == null || Ticket.ScannableUntil == null)
            {
                ticketDetails.Remove(scannableUntil);
            }
            else
            {
                ScannableUntil = Ticket.ScannableUntil.Value.ToLocalTime();
            }
        }

        /// <summary>
        /// Rebuilds the scan list from scratch, so the constructor and OnScan can both call it
        /// without producing duplicate cells.
        /// </summary>
        protected void ShowScans()
        {
            scanSection.Clear();

            if (Ticket != null)
            {
                List<Scan> scans = Operation.FindScans(Ticket, Session);

                if (scans.Count > 0)
                {
                    // If FindScans returns no scans, Result keeps whatever value it had before.
                    Result = new ScanResult(scans[0]);
                }

                foreach (Scan scan in scans)
                {
                    scanSection.Add(new ScanCell(scan));
                }

                // Only a "valid" answer enables scanning. Any other result string, such as "seen",
                // leaves CanScan false.
                SetValue(CanScanProperty, Operation.GetScanResult(Ticket, Session, Entrance, IgnoreTimeSlots) == "valid");
            }
            else
            {
                // With no ticket, the list stays empty and scanning stays disabled.
                SetValue(CanScanProperty, false);
            }
        }

        protected void OnScan(object sender, EventArgs e)
        {
            // The button is disabled before the scan is recorded, so repeated taps cannot record
            // extra scans.
            scanButton.IsEnabled = false;
            
            // Time slots are bypassed only when the page flag is set and the current user is a
            // manager. For example, flag true with a non-manager user passes false.
            Scan scan = Operation.ScanCode(Code, Session, Operation.User, Entrance, IgnoreTimeSlots && Operation.User.IsManager);
            Result = new ScanResult(scan);
            // Feedback plays the sound and, for a non-valid result, vibrates.
            Result.Feedback();

            ShowScans();
        }

        protected void OnDismiss(object sender, EventArgs e)
        {
            // Disabling the page blocks input while it is being closed. PopModalAsync is not
            // awaited.
            IsEnabled = false;

            SendBackButtonPressed();
            Navigation.PopModalAsync();
        }

        void OnTicketTapped(object sender, EventArgs e)
        {
            // A linked-ticket cell carries that ticket's code in Detail. A null Detail or "-"
            // means there is no link, so the tap is ignored.
            TextCell selectedCell = (TextCell)sender;
            if (selectedCell.Detail == null || selectedCell.Detail == "-")
            {
                return;
            }

            Ticket ticket = Operation.FindTicket(selectedCell.Detail);
            if (ticket == null)
            {
                return;
            }

            // The linked ticket opens as a new modal page wrapped in a NavigationPage, stacked on
            // top of this one.
            var page = new ConsumerPage(ticket.Code, Operation, Session, Entrance, IgnoreTimeSlots);
            Navigation.PushModalAsync(new NavigationPage(page));
        }

        /// <summary>
        /// Returns null for an empty uid or for a uid that matches no ticket.
        /// </summary>
        private string GetTicketCode(string uid)
        {
            if (string.IsNullOrEmpty(uid))
            {
                return null;
            }

            Ticket ticket = Operation.FindTicketByUid(uid);
            return ticket?.Code;
        }
    }
}
