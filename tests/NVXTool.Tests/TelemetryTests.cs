/*
 * Checks that an analytics event written while offline is kept in the cache file and read back by
 * a new engine, that a damaged cache gives no events and is deleted, and that an offline update
 * check reports no update. Restart imitates a program start through reflection: it creates an
 * AnalyticsEngine with its non-public constructor, runs the private LoadArchivedEvents and returns
 * the private ArchivedEvents list.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace NVXTool.Tests
{
    public class TelemetryTests
    {
        /// <summary>
        /// Cache location the test deletes, waits for and overwrites.
        /// </summary>
        static readonly string CacheFile = Path.Combine(Path.GetTempPath(), "NvxTool", "TempData.dat");

        // A new engine, as at the next start of the program, reading the cache the way Initialize does.
        static IList Restart()
        {
            var engine = Activator.CreateInstance(typeof(AnalyticsEngine), true);
            typeof(AnalyticsEngine).GetMethod("LoadArchivedEvents", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(engine, null);
            return (IList)typeof(AnalyticsEngine).GetField("ArchivedEvents", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine);
        }

        [Fact]
        public void EventsQueuedOfflineSurviveARestartAndADamagedCacheIsDropped()
        {
            File.Delete(CacheFile);
            AnalyticsEngine.Instance.WriteEvent("General", "OfflineTest");
            // Polls up to 200 × 50 ms = 10 s for the cache file to appear, then waits 200 ms more
            // for the write to finish before reading.
            for (int i = 0; i < 200 && !File.Exists(CacheFile); i++) Thread.Sleep(50);
            Thread.Sleep(200);

            var events = Restart();
            Assert.Contains(events.Cast<object>(), e => (string)e.GetType().GetProperty("EventName").GetValue(e) == "OfflineTest");

            // Ten bytes that do not form a valid cache; loading them must yield no events and
            // remove the file.
            File.WriteAllBytes(CacheFile, new byte[10]);
            Assert.Empty(Restart());
            Assert.False(File.Exists(CacheFile));
        }

        [Fact]
        public async System.Threading.Tasks.Task UpdateCheckOfflineReportsNoUpdate()
        {
            var updater = new AutoUpdater("406");

            Assert.False(await updater.CheckForUpdates());
            Assert.False(updater.UpdatesAvailable);
        }
    }
}
