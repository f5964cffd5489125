using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prirenix.Core;

namespace Prirenix.Tests
{
    /// <summary>
    /// The test data set (Data/operation.json) and fresh operations made from it, each under a new
    /// uid in one temporary data folder for the whole run.
    /// </summary>
    public static class TestData
    {
        /// <summary>A loopback port where nothing listens: every request is refused at once.</summary>
        public const string RefusedServer = "http://127.0.0.1:1/operations/";

        static TestData()
        {
            Globals.DataDir = Path.Combine(Path.GetTempPath(), "prirenix-tests-" + Guid.NewGuid().ToString("N"));
            Globals.Initialize();
            Plugin.Settings.CrossSettings.FilePath = Path.Combine(Globals.DataDir, "settings.json");
        }

        public static string DataFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "operation.json");

        public static JObject Load() => JObject.Parse(File.ReadAllText(DataFile));

        /// <summary>The time of day some hours from now, as a time slot gives it.</summary>
        public static string HoursFromNow(int hours) =>
            TimeSpan.FromHours((DateTime.Now.Hour + hours) % 24).ToString(@"hh\:mm");

        public static Configuration NewConfiguration(JObject data = null)
        {
            var configuration = (data ?? Load())["configuration"].ToObject<Configuration>();
            configuration.Uid = Guid.NewGuid().ToString("N");
            return configuration;
        }

        /// <summary>
        /// An operation file as an import leaves it: the configuration (users' hashes set from the
        /// data's passwords), the tickets, and one server that refuses connections.
        /// </summary>
        public static Operation NewOperation(Configuration configuration = null, string serverUri = RefusedServer)
        {
            var data = Load();
            configuration = configuration ?? NewConfiguration(data);
            foreach (var user in configuration.Users)
                user.Password = BCrypt.Net.BCrypt.HashPassword((string)data["passwords"][user.Username], 4);
            var operation = new Operation(configuration);
            foreach (var ticket in data["tickets"].ToObject<List<Ticket>>())
                operation.Db.Insert(ticket);
            operation.AddServer(new Server(new Uri(serverUri + Guid.Parse(configuration.Uid) + "/")));
            return operation;
        }
    }
}
