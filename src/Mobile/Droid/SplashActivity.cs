/*
 * Launcher activity that sets up Xamarin.Forms and the ZXing scanner, then opens MainActivity,
 * either right away when camera permission is already held or after the user answers the
 * permission prompt.
 */
using Android;
using Android.App;
using Android.Content.PM;
using AndroidX.Core.App;

namespace Prirenix.Mobile.Droid
{
    [Activity(Theme = "@style/MyTheme.Splash", MainLauncher = true, NoHistory = true, ScreenOrientation = ScreenOrientation.Portrait)]
    public class SplashActivity : Activity
    {
        /// <summary>
        /// Request code that links the camera prompt to its result callback.
        /// </summary>
        public static int CAMERA_REQUEST = 9121;

        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            base.OnCreate(bundle);

            Xamarin.Forms.Forms.Init(this, bundle);
            ZXing.Net.Mobile.Forms.Android.Platform.Init();

            // With camera access already granted, MainActivity starts at once; otherwise it starts
            // from the result callback.
            if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, Manifest.Permission.Camera) == Android.Content.PM.Permission.Granted)
            {
                StartActivity(typeof(MainActivity));
            }
            else
            {
                ActivityCompat.RequestPermissions(this, new[] { Manifest.Permission.Camera }, CAMERA_REQUEST);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            // ZXing gets only a granted camera result; a denial still falls through to start
            // MainActivity below.
            if (requestCode == CAMERA_REQUEST && grantResults.Length > 0 && grantResults[0] == Android.Content.PM.Permission.Granted)
            {
                ZXing.Net.Mobile.Android.PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }

            StartActivity(typeof(MainActivity));
        }
    }
}
