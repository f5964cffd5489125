/*
 * Holds process-wide settings: page sizes for pulling tickets and scans and for pushing scans, the
 * application and data directories, and the assembly version. Initialize creates the data
 * directory if it is missing. InitializePDA first lowers the three limits and moves DataDir onto
 * the storage folder, so it must run before anything builds paths from DataDir.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Prirenix.Core
{
    public class Globals
    {
        public static int PullTicketsLimit = 200;
        public static int PullScansLimit = 1000;
        public static int PushScansLimit = 200;

        public static string ApplicationDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
        public static string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Data");

        public static string AssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static void Initialize()
        {
            if (!Directory.Exists(DataDir))
                Directory.CreateDirectory(DataDir);
        }

        public static string GetStorageFolder()
        {
            // Prefers "\Storage Card", then "\Backup", and falls back to the application
            // directory. Contains compares whole strings, so a folder counts only if it is listed
            // exactly as given here.
            var items = Directory.GetDirectories("\\");
            if (items.Contains("\\Storage Card"))
                return "\\Storage Card";

            if (items.Contains("\\Backup"))
                return "\\Backup";

            return ApplicationDir;
        }

        public static void InitializePDA()
        {
            PullTicketsLimit = 100;
            PullScansLimit = 150;
            PushScansLimit = 100;
            DataDir = Path.Combine(GetStorageFolder(), "Data");

            Initialize();
        }
    }
}
