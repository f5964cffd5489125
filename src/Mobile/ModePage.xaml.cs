/*
 * Lists the sessions and entrances the configuration allows the operation's user, preselects those
 * matching the stored settings' uids, and on Start raises OnMode with the operation and both
 * choices. When either choice is missing, the message shows and nothing is raised.
 */
using System;
using Xamarin.Forms;

using Prirenix.Core;

namespace Prirenix.Mobile
{
    /// <summary>
    /// Chooses the session and entrance to scan in, among those the logged-in user may use; the
    /// last choice, kept in the operation's settings, is preselected.
    /// </summary>
    public partial class ModePage : ContentPage
    {
        public event ModeHandler OnMode;

        protected Operation Operation { get; set; }

        public ModePage(Operation operation)
        {
            InitializeComponent();
            Operation = operation;

            var sessions = Operation.Configuration.GetUserSessions(Operation.User);
            session.ItemsSource = sessions;
            // When no session has the stored uid, Find gives null and nothing is preselected; the
            // same holds for entrances below.
            session.SelectedItem = sessions.Find(s => s.Uid == Operation.Settings.SessionUid);

            var entrances = Operation.Configuration.GetUserEntrances(Operation.User);
            entrance.ItemsSource = entrances;
            entrance.SelectedItem = entrances.Find(e => e.Uid == Operation.Settings.EntranceUid);
        }

        protected void OnStartClicked(object sender, EventArgs e)
        {
            var selectedSession = session.SelectedItem as Session;
            var selectedEntrance = entrance.SelectedItem as Entrance;

            // The message's visibility doubles as the check, so OnMode is raised only once both
            // are chosen.
            message.IsVisible = selectedSession == null || selectedEntrance == null;
            if (!message.IsVisible)
            {
                OnMode?.Invoke(this, new ModeArgs(Operation, selectedSession, selectedEntrance));
            }
        }
    }
}
