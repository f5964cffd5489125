using System;
using Xamarin.Forms;
using Plugin.Settings;

using Prirenix.Core;
using Prirenix.Mobile.Styles;

namespace Prirenix.Mobile
{
    /// <summary>
    /// The application: shows the SecurityPage while the device isn't secure, else the operations
    /// list; a chosen mode opens the main page.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// Set by the platform host before the app is created.
        /// </summary>
        public static string Version { get; set; }
        public static BaseSecurityChecker Security { get; set; }

        /// <summary>
        /// Whether the camera, rather than the hardware scanner, reads codes; kept across runs.
        /// </summary>
        public static bool UseCamera
        {
            get { return CrossSettings.Current.GetValueOrDefault("UseCamera", false); }
            set { CrossSettings.Current.AddOrUpdateValue("UseCamera", value); }
        }

        public OperationManager Manager { get; }

        public App()
        {
            Globals.Initialize();
            Manager = new OperationManager();

            Resources = new HouseStyle();
            Resources.MergedDictionaries.Add(RequestedTheme == OSAppTheme.Dark ? (ResourceDictionary)new DarkMode() : new LightMode());

            ShowFirstPage();
        }

        public static void CaptureException(Exception e)
        {
            Console.Error.WriteLine("Sync error: {0}", e);
        }

        public void ShowFirstPage()
        {
            if (!Security.IsSecure)
            {
                var securityPage = new SecurityPage();
                securityPage.TryAgain += (sender, e) => ShowFirstPage();
                MainPage = securityPage;
                return;
            }

            var operationsPage = new OperationsPage(Manager);
            operationsPage.OnMode += OnMode;
            MainPage = new NavigationPage(operationsPage);
        }

        protected void OnMode(object sender, ModeArgs e)
        {
            var mainPage = new MainPage(Manager);
            MainPage = mainPage;
            mainPage.SetMode(e.Operation, e.Session, e.Entrance);
        }

        protected override void OnSleep()
        {
            MessagingCenter.Send(this, "Sleep");
        }
    }
}
