/*
 * Cell that wraps a core Scan in a ScanResult and binds its XAML view to that wrapper.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Prirenix.Mobile {
    public partial class ScanCell : ViewCell {
        protected Prirenix.Core.Scan Scan { get; set; }

        protected ScanResult Result { get; set; }

        public ScanCell (Prirenix.Core.Scan scan) {
            // This must run first, because View only exists after the XAML loads.
            InitializeComponent ();
            Result = new ScanResult (scan);
            Scan = scan;
            // Bindings in the cell's XAML resolve against the ScanResult, not the raw Scan.
            View.BindingContext = Result;
        }
    }
}
