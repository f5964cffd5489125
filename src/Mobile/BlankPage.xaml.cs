/*
 * Code-behind for a page whose only work is loading its XAML layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Prirenix.Mobile {
    public partial class BlankPage : ContentPage {
        public BlankPage () => InitializeComponent ();
    }
}
