/*
 * A list view with no separators that turns a row tap into a TappedCommand call and then clears
 * the selection.
 */
using System.Windows.Input;

namespace Prirenix.Mobile
{
    public class NoSelectionListView : Xamarin.Forms.ListView
    {
        public static readonly Xamarin.Forms.BindableProperty TappedCommandProperty =
            Xamarin.Forms.BindableProperty.Create("TappedCommand", typeof(ICommand), typeof(NoSelectionListView), default(ICommand),
                Xamarin.Forms.BindingMode.OneWay);

        public ICommand TappedCommand
        {
            get { return (ICommand)GetValue(TappedCommandProperty); }
            set { SetValue(TappedCommandProperty, value); }
        }

        public NoSelectionListView()
        {
            SeparatorVisibility = Xamarin.Forms.SeparatorVisibility.None;

            ItemTapped += (sender, e) =>
            {
                // The tapped item is passed as the command parameter; if no command is bound,
                // nothing runs.
                TappedCommand?.Execute(e.Item);
                // Clearing the selection keeps the tapped row from staying highlighted.
                SelectedItem = null;
            };
        }
    }
}
