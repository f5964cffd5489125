/*
 * Maps the scanner's torch state to an image name: false gives the plain flashlight icon and true
 * the yellow one; converting back is not supported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Prirenix.Mobile
{
    public class TorchColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((bool)value == false ? "flashlight" : "flashlight_yellow");   
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
