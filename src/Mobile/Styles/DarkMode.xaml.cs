/*
 * Resource dictionary whose entries come entirely from its XAML file.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Prirenix.Mobile.Styles {
    public partial class DarkMode : ResourceDictionary {
        public DarkMode () => InitializeComponent ();
    }
}
