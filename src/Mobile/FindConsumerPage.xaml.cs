/*
 * Keeps the operation, session, entrance and time-slot flag it is given and passes all four
 * unchanged to each ConsumerPage it opens. The search itself is left to Operation.FindTickets,
 * whose result replaces the list's items on every search.
 */
using System;
using Xamarin.Forms;

using Prirenix.Core;

namespace Prirenix.Mobile
{
    /// <summary>
    /// Finds tickets by the words typed (each must match the name, e-mail, code or order id); a
    /// tapped ticket opens its details.
    /// </summary>
    public partial class FindConsumerPage : ContentPage
    {
        protected Operation Operation { get; set; }
        protected Session Session { get; set; }
        protected Entrance Entrance { get; set; }
        protected bool IgnoreTimeSlots { get; set; }

        public FindConsumerPage(Operation operation, Session session, Entrance entrance, bool ignoreTimeSlots)
        {
            InitializeComponent();
            Operation = operation;
            Session = session;
            Entrance = entrance;
            IgnoreTimeSlots = ignoreTimeSlots;

            tickets.TappedCommand = new Command<Ticket>(OnTicketTapped);
        }

        protected void OnSearch(object sender, EventArgs e)
        {
            // A null search text counts as empty and gives no words, and runs of spaces yield no
            // empty words; for example "  ann  smith " gives ["ann", "smith"].
            var words = (search.Text ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            tickets.ItemsSource = Operation.FindTickets(words);
        }

        protected void OnTicketTapped(Ticket ticket)
        {
            var page = new ConsumerPage(ticket.Code, Operation, Session, Entrance, IgnoreTimeSlots);
            // The details open modally inside a NavigationPage; the push is not awaited, so
            // OnTicketTapped returns at once.
            Navigation.PushModalAsync(new NavigationPage(page));
        }
    }
}
