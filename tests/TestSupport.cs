using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The tests share the stand-in's endpoints.json, so none of them run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorteLor.Tests
{
    internal static class TestSupport
    {
        internal const string Speakers = "{0.0.0.00000000}.{test-speakers}";
        internal const string Headphones = "{0.0.0.00000000}.{test-headphones}";

        private static string EndpointsPath { get { return Path.Combine(Path.GetDirectoryName(typeof(AppHost).Assembly.Location), "endpoints.json"); } }

        /// <summary>
        /// Writes the stand-in's endpoints: the speakers at the given level and state, the
        /// headphones active at 0.25.
        /// </summary>
        internal static void WriteEndpoints(double speakersLevel, bool speakersActive = true)
        {
            File.WriteAllText(EndpointsPath, "[" +
                "{\"id\":\"" + Speakers + "\",\"name\":\"扬声器\",\"active\":" + (speakersActive ? "true" : "false") + ",\"level\":" + speakersLevel.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"muted\":false}," +
                "{\"id\":\"" + Headphones + "\",\"name\":\"耳机\",\"active\":true,\"level\":0.25,\"muted\":false}]");
        }

        internal static double Level(string id)
        {
            var endpoints = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(EndpointsPath));
            return Convert.ToDouble(endpoints.First(item => (string)item["id"] == id)["level"]);
        }

        internal static string NewDirectory()
        {
            string directory = Path.Combine(Path.GetTempPath(), "volumelock-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        internal static StartupManager Startup(string directory, string executable = "VolumeLock.exe")
        {
            return new StartupManager(Path.Combine(directory, executable), Path.Combine(directory, "startup"), directory);
        }

        /// <summary>
        /// An AppHost joined as Program joins it, over a data folder of its own.
        /// </summary>
        internal static AppHost Host(string directory, bool preview = false, bool legacyRunning = false)
        {
            return new AppHost(directory, preview, new AudioBackend(), Startup(directory), () => legacyRunning);
        }

        internal static DeviceInfo SpeakersDevice { get { return new DeviceInfo { Id = Speakers, Name = "扬声器", Active = true }; } }

        /// <summary>
        /// Waits up to ten seconds for the condition.
        /// </summary>
        internal static void WaitFor(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(10), "condition not met in time");
                Thread.Sleep(20);
            }
        }
    }
}
