using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Xamarin.Forms;

namespace Prirenix.Mobile.Droid
{
    /// <summary>
    /// SingleTask keeps one instance, and handling size and orientation changes here stops Android
    /// recreating the activity on rotation.
    /// </summary>
    [Activity(Label = "Taltalia Scanning", Icon = "@drawable/icon", Theme = "@style/MyTheme", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Portrait, LaunchMode = LaunchMode.SingleTask)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            Context context = global::Android.App.Application.Context;

            // The toolbar resource is set before the base OnCreate, which sets up the action bar with it.
            Xamarin.Forms.Platform.Android.FormsAppCompatActivity.ToolbarResource = Resource.Layout.toolbar;
            base.OnCreate(savedInstanceState);

            // Flag 0 requests only basic package info, which is enough for the version name.
            App.Version = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;

            // Forms must be initialised before the app is loaded.
            Forms.Init(this, savedInstanceState);
            // Set before LoadApplication so the core can run security checks as soon as it starts.
            App.Security = new SecurityChecker(this);
            LoadApplication(new App());
        }
    }
}
