/*
 * Resource dictionary whose entries come entirely from its XAML file.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Prirenix.Mobile.Styles {
    public partial class LightMode : ResourceDictionary {
        public LightMode () => InitializeComponent ();
    }
}
