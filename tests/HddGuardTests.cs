/*
 * Drives the HddGuard service through reflection, running its private OnStart and Run_Check
 * directly rather than waiting for its timer. The constructor deletes the submission log and the
 * events folder, so each test sees only its own output. Dispose writes the config and wmi.json
 * back from the text read when the test was built, and disposes the timer of every service it
 * started. Results are read from SubmissionLog.log, from the Application event log that Mono keeps
 * as files, and from the private _timer field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share the config, the WMI stand-in's disks and the submission log beside the tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HDD_Guard_Service.Tests {
    /// <summary>
    /// Runs the service as its host does, on the sample config (src/HddGuard.cfg) and disks
    /// (stubs/wmi.json) beside the tests, and puts both back after each test.
    /// </summary>
    public class HddGuardTests : IDisposable {
        static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string CfgPath = Path.Combine(BaseDir, "HddGuard.cfg");
        static readonly string WmiPath = Path.Combine(BaseDir, "wmi.json");
        static readonly string LogPath = Path.Combine(BaseDir, "SubmissionLog.log");
        static readonly string EventsDir = Path.Combine(BaseDir, "events");
        /// <summary>
        /// Used to reach the private OnStart, Run_Check and _timer members of HddGuard.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// xUnit builds a new instance for each test, so these snapshots are taken before that test
        /// edits either file, and Dispose restores from them.
        /// </summary>
        readonly string cfg = File.ReadAllText(CfgPath);
        readonly string wmi = File.ReadAllText(WmiPath);
        /// <summary>
        /// Every service Start creates is recorded here so that Dispose can stop its timer and no
        /// timer outlives its test.
        /// </summary>
        readonly List<HddGuard> started = new List<HddGuard>();

        static HddGuardTests() {
            // Mono keeps event entries as files in this folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventsDir);
        }

        public HddGuardTests() {
            // File.Delete does nothing for a missing file, so the first run passes. An empty log
            // lets Submission expect exactly one submission, and lets a test check that no log was
            // written.
            File.Delete(LogPath);
            if (Directory.Exists(EventsDir)) Directory.Delete(EventsDir, true);
        }

        public void Dispose() {
            foreach (HddGuard guard in started) Timer(guard).Dispose();
            File.WriteAllText(CfgPath, cfg);
            File.WriteAllText(WmiPath, wmi);
        }

        HddGuard Start() {
            var guard = new HddGuard();
            // OnStart takes the service's start arguments; an empty array stands for none.
            typeof(HddGuard).GetMethod("OnStart", Private).Invoke(guard, new object[] { new string[0] });
            started.Add(guard);
            return guard;
        }

        static void Check(HddGuard guard) {
            // Runs one check at once with both arguments null, without waiting for the timer
            // interval.
            typeof(HddGuard).GetMethod("Run_Check", Private).Invoke(guard, new object[] { null, null });
        }

        static Timer Timer(HddGuard guard) {
            return (Timer)typeof(HddGuard).GetField("_timer", Private).GetValue(guard);
        }

        static List<EventLogEntry> Events() {
            // Reads the whole Application log. The constructor cleared its folder, so only this
            // test's entries appear.
            return new EventLog("Application").Entries.Cast<EventLogEntry>().ToList();
        }

        /// <summary>The request and the response of the one submission in the log.</summary>
        static JObject[] Submission() {
            // One request followed by one response splits into three parts: the text before the
            // request, the request JSON and the response JSON. A second submission would give five
            // parts and fail the assertion.
            string[] parts = File.ReadAllText(LogPath).Split(new[] { "Submission Request:", "Submission Response:" }, StringSplitOptions.None);
            Assert.Equal(3, parts.Length);
            return new[] { JObject.Parse(parts[1]), JObject.Parse(parts[2]) };
        }

        static string[] FilledAttributes(JToken drive) {
            // Gives the names of the attributes whose HasData is true, in the order the request
            // lists them.
            return ((JObject)drive["Attributes"]).Properties().Where(a => (bool)a.Value["HasData"]).Select(a => a.Name).ToArray();
        }

        [Fact]
        public void TimerIntervalIsTheFirstPositiveUpdateIntInMinutes() {
            // A's UpdateInt of 0 is skipped and B's 3 is the first positive value, so C's 7 is
            // never used: 3 × 60 × 1000 = 180000 ms.
            File.WriteAllText(CfgPath, "[{\"Key\":0,\"Value\":{\"Serial\":\"A\",\"UpdateInt\":0}},{\"Key\":1,\"Value\":{\"Serial\":\"B\",\"UpdateInt\":3}},{\"Key\":2,\"Value\":{\"Serial\":\"C\",\"UpdateInt\":7}}]");
            Assert.Equal(3 * 60 * 1000, Timer(Start()).Interval);
            // With no positive UpdateInt at all, the interval is expected to be 5 minutes, which
            // is 300000 ms.
            File.WriteAllText(CfgPath, "[{\"Key\":0,\"Value\":{\"Serial\":\"A\",\"UpdateInt\":0}}]");
            Assert.Equal(5 * 60 * 1000, Timer(Start()).Interval);
        }

        [Fact]
        public void WithoutAReadableConfigAnErrorIsLoggedAndNothingIsSubmitted() {
            // Dispose writes the config back afterwards.
            File.Delete(CfgPath);
            Check(Start());
            Assert.Contains(Events(), e => e.EntryType == EventLogEntryType.Error);
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void CheckPostsTheMatchedDrivesAndLogsTheMaskedRequestAndTheAnswer() {
            Check(Start());
            JObject[] submission = Submission();
            JObject request = submission[0], response = submission[1];
            // Keyed by physical media position: medium 0 matches no registered drive.
            Assert.Equal(new[] { "1", "2" }, request.Properties().Select(p => p.Name).OrderBy(n => n));
            JToken hdd = request["1"], ssd = request["2"];
            Assert.Equal("WD-WCC4E5HF3XYZ", (string)hdd["Serial"]);
            Assert.True((bool)hdd["IsOK"]);
            Assert.False((bool)ssd["IsOK"]);
            JToken hours = hdd["Attributes"]["9"], reallocated = ssd["Attributes"]["5"];
            Assert.Equal(new[] { 97, 97, 0, 7345 }, new[] { (int)hours["Current"], (int)hours["Worst"], (int)hours["Threshold"], (int)hours["Data"] });
            Assert.True((bool)hours["IsOK"]);
            // Current 3 is below Threshold 10 here, and the attribute and its drive are both
            // expected to be not OK.
            Assert.Equal(new[] { 3, 3, 10, 2048 }, new[] { (int)reallocated["Current"], (int)reallocated["Worst"], (int)reallocated["Threshold"], (int)reallocated["Data"] });
            Assert.False((bool)reallocated["IsOK"]);
            // Attribute 233 is not in the table: nothing else is filled from it.
            Assert.Equal(new[] { "5", "9", "194" }, FilledAttributes(hdd));
            Assert.Equal(new[] { "5", "197" }, FilledAttributes(ssd));
            // Both drives' AcctKey values must appear masked as "***" in the logged request.
            Assert.Equal(new[] { "***", "***" }, request.SelectTokens("$..AcctKey").Select(k => (string)k));
            // The telemetry stand-in answers with the serials it was sent.
            Assert.Equal(new[] { "S3Z9NB0K123456A", "WD-WCC4E5HF3XYZ" }, response["serials"].Values<string>().OrderBy(s => s));
            Assert.Contains(Events(), e => e.Message.Contains("finished checking the disks"));
        }

        [Fact]
        public void AMediumWithoutASerialIsCountedAndTheRestIsStillPosted() {
            JObject disks = JObject.Parse(wmi);
            // Clears the serial of the first Win32_PhysicalMedia instance; the same two drives are
            // still expected in the request.
            disks["root\\cimv2"]["Win32_PhysicalMedia"][0]["SerialNumber"] = null;
            File.WriteAllText(WmiPath, disks.ToString());
            Check(Start());
            Assert.Equal(new[] { "1", "2" }, Submission()[0].Properties().Select(p => p.Name).OrderBy(n => n));
        }

        [Fact]
        public void MissingStatusClassGivesAWarningAndTheRestIsStillPosted() {
            JObject disks = JObject.Parse(wmi);
            ((JObject)disks["root\\wmi"]).Remove("MSStorageDriver_FailurePredictStatus");
            File.WriteAllText(WmiPath, disks.ToString());
            Check(Start());
            Assert.Contains(Events(), e => e.EntryType == EventLogEntryType.Warning && e.Message.Contains("querying WMI data"));
            JObject request = Submission()[0];
            // The drive's IsOK stays a JSON null when its status could not be read, while its
            // attributes are still filled in.
            Assert.Equal(JTokenType.Null, request["1"]["IsOK"].Type);
            Assert.Equal(97, (int)request["1"]["Attributes"]["9"]["Current"]);
        }
    }
}
