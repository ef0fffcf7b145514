/*
 * Gives each test instance a throwaway root folder and deletes it on Dispose. XDG_DATA_HOME and
 * TALBERA_BROWSER_LOG point into that folder, so the program's data folder and browser log stay
 * inside it. These are process-wide environment variables, so test parallelization is turned off
 * for the whole assembly. Helpers read the program log and browser log, write status.json, pump
 * Windows Forms messages, and reach private fields and methods by reflection.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalbeRa.Tests
{
    /// <summary>
    /// Gives each test its own data folder (through XDG_DATA_HOME, which Paths.DataDir follows
    /// under Mono) and browser log, and reads back what the program wrote there.
    /// </summary>
    public abstract class Sandbox : IDisposable
    {
        protected readonly string Root;
        protected readonly string DataDir;
        protected readonly string BrowserLog;

        protected Sandbox()
        {
            // A GUID without dashes makes the folder name unique per test instance.
            Root = Path.Combine(Path.GetTempPath(), "talbera-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            // Read only after XDG_DATA_HOME is set, so the data folder resolves inside Root.
            DataDir = Paths.DataDir;
            BrowserLog = Path.Combine(Root, "browser.log");
            Environment.SetEnvironmentVariable("TALBERA_BROWSER_LOG", BrowserLog);
        }

        public virtual void Dispose()
        {
            // Deletion errors are swallowed, so a file still held open does not fail the test.
            try { Directory.Delete(Root, true); } catch { }
        }

        protected string LogText()
        {
            // A missing log reads as empty, so Contains checks fail instead of throwing.
            string path = Path.Combine(DataDir, Log.FileName);
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        protected int LogCount(string fragment)
        {
            // Splitting on '\n' can leave a trailing '\r' on each line, which does not affect
            // Contains.
            return LogText().Split('\n').Count(l => l.Contains(fragment));
        }

        /// <summary>Waits up to 5 s for the browser stand-in to have recorded <paramref name="count"/> URLs.</summary>
        protected string[] BrowserUrls(int count)
        {
            // Polls every 50 ms for up to 5 s; on timeout it falls through with whatever was read.
            Stopwatch watch = Stopwatch.StartNew();
            string[] urls = new string[0];
            while (watch.ElapsedMilliseconds < 5000)
            {
                urls = File.Exists(BrowserLog) ? File.ReadAllLines(BrowserLog) : new string[0];
                if (urls.Length >= count) break;
                Thread.Sleep(50);
            }
            // The extra 200 ms lets a late extra URL appear, so tests asserting an exact count
            // also catch surplus launches.
            Thread.Sleep(200);
            return File.Exists(BrowserLog) ? File.ReadAllLines(BrowserLog) : urls;
        }

        /// <summary>Writes status.json content with generatedAt set to now minus <paramref name="ageMs"/>.</summary>
        protected string WriteStatus(string bodyWithoutBraces, long ageMs = 0)
        {
            string path = Path.Combine(Root, "status.json");
            // ageMs makes the status look that many milliseconds old; 0 means fresh.
            long at = TimeUtil.NowEpochMs() - ageMs;
            // An empty body gives just {"generatedAt": N}; otherwise the body follows after a
            // comma.
            File.WriteAllText(path, "{\"generatedAt\": " + at.ToString(CultureInfo.InvariantCulture)
                + (bodyWithoutBraces.Length > 0 ? ", " + bodyWithoutBraces : string.Empty) + "}");
            return path;
        }

        protected static void Pump(int ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms)
            {
                // DoEvents handles queued window messages on this thread, which the hotkey test
                // needs for the key press to arrive.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        protected static T Field<T>(object target, string name)
        {
            // Only non-public instance fields are found; an unknown name makes GetField return
            // null and the call throw.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        protected static object Call(object target, string name, params object[] args)
        {
            // The name must match one method, because GetMethod by name alone throws when there
            // are overloads.
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }
    }
}
