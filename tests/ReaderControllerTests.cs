/*
 * Drives ReaderController against the stub reader and checks the dictionary payloads that Start,
 * Stop, SetPort, SetPower, Detect and Payload return. Each test gets its own settings path and tag
 * file. The stub reads whatever EPCs are in the tag file at that moment, so a test can rewrite the
 * file mid-scan to change what the reader sees. Scanning runs in the background, so tests poll
 * Payload until a condition holds. The last test serves a controller over HTTP and checks the JSON
 * routes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace QuameTro.Tests {
    /// <summary>
    /// Runs under stubs/run: the reader answers on the COM numbers in ZK_STUB_PORTS and sees the
    /// EPCs in the file named by ZK_STUB_TAGS. The stub registry lists COM1 (built in) and the USB
    /// ports COM4, COM5 and COM7; the tests' App.config reserves COM5.
    /// </summary>
    public sealed class ReaderControllerTests : IDisposable {
        /// <summary>
        /// No file exists at this path yet, so each test starts from whatever HelperSettings.Load
        /// yields for a missing file. GetTempFileName, by contrast, creates the tag file empty.
        /// </summary>
        readonly string _settingsPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        readonly string _tagsPath = Path.GetTempFileName();

        public ReaderControllerTests() {
            // Environment variables are process-wide and some tests widen the port list, so each
            // new test instance resets it to COM4 alone.
            Environment.SetEnvironmentVariable("ZK_STUB_PORTS", "4");
            Environment.SetEnvironmentVariable("ZK_STUB_TAGS", _tagsPath);
        }

        public void Dispose() { File.Delete(_settingsPath); File.Delete(_tagsPath); }

        /// <summary>
        /// Each controller is built from the settings on disk, so a port saved by one controller is
        /// seen by the next.
        /// </summary>
        ReaderController NewController() { return new ReaderController(HelperSettings.Load(_settingsPath)); }

        /// <summary>
        /// Polls every 50 ms for up to 10 seconds. On timeout the assertion message is the
        /// serialized last payload, so a failure shows the state that never matched.
        /// </summary>
        static Dictionary<string, object> WaitFor(ReaderController c, Func<Dictionary<string, object>, bool> done) {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            var p = c.Payload();
            while (!done(p) && DateTime.UtcNow < deadline) { Thread.Sleep(50); p = c.Payload(); }
            Assert.True(done(p), new JavaScriptSerializer().Serialize(p));
            return p;
        }

        /// <summary>
        /// The payload holds the tag list as a List of dictionaries, one per EPC.
        /// </summary>
        static List<Dictionary<string, object>> Tags(Dictionary<string, object> p) { return (List<Dictionary<string, object>>)p["tags"]; }

        [Fact]
        public void ScanListsTagsNewestFirstAndStops() {
            // The first EPC is lowercase on purpose; it is rewritten in uppercase below.
            File.WriteAllLines(_tagsPath, new[] { "e2000017221101441890abcd", "300833B2DDD9014000000001" });
            var c = NewController();
            c.Start();
            WaitFor(c, p => (int)p["total_reads"] >= 4);
            // From here only the first tag is read, so its read count pulls ahead of the second's.
            File.WriteAllLines(_tagsPath, new[] { "E2000017221101441890ABCD" });
            // The wait ends only once the uppercase EPC heads the list. The expected two-entry
            // list then shows that the lowercase and uppercase reads were merged under one
            // uppercase EPC, with the newest first.
            var scanning = WaitFor(c, p => (string)Tags(p)[0]["epc"] == "E2000017221101441890ABCD");
            Assert.Equal("SCANNING", scanning["state"]);
            Assert.Equal("3.63", ((Dictionary<string, object>)scanning["reader"])["firmware"]);
            var tags = Tags(scanning);
            Assert.Equal(new[] { "E2000017221101441890ABCD", "300833B2DDD9014000000001" }, tags.Select(t => (string)t["epc"]));
            Assert.True((int)tags[0]["reads"] > (int)tags[1]["reads"]);
            // Every read counted in total_reads belongs to a listed tag, since the two totals
            // match.
            Assert.Equal(tags.Sum(t => (int)t["reads"]), scanning["total_reads"]);
            Assert.Equal("STOPPED", c.Stop()["state"]);
        }

        [Fact]
        public void ScanKeepsThe200MostRecentTags() {
            // Writes 201 distinct 24-digit hex EPCs, from 0 to 200 (C8), one more than the list
            // keeps.
            File.WriteAllLines(_tagsPath, Enumerable.Range(0, 201).Select(i => i.ToString("X24")));
            var c = NewController();
            c.Start();
            var p = WaitFor(c, x => (int)x["total_reads"] >= 201);
            c.Stop();
            // Overflow drops the oldest EPC, 0, while EPC 200, read last, heads the list.
            Assert.True((bool)p["overflowed"]);
            Assert.Equal(200, p["recent_unique"]);
            Assert.Equal(200.ToString("X24"), Tags(p)[0]["epc"]);
            Assert.DoesNotContain(Tags(p), t => (string)t["epc"] == 0.ToString("X24"));
        }

        [Fact]
        public void StartTriesTheSavedPortFirstAndDetectsOnlyWhenOn() {
            // With auto_detect off, a saved port that does not answer fails Start outright instead
            // of falling back.
            File.WriteAllText(_settingsPath, "{\"port\":\"COM7\",\"auto_detect\":false}");
            Assert.StartsWith("Reader open failed on COM7", Assert.Throws<ReaderException>(() => NewController().Start()).Message);
            Environment.SetEnvironmentVariable("ZK_STUB_PORTS", "4,7");
            var c = NewController();
            // The tried list holds only COM7, so the saved port is probed first and detection
            // stops once it answers.
            Assert.Equal(new[] { "COM7" }, ((Dictionary<string, object>)c.Start()["detect"])["tried"]);
            c.Stop();
            Environment.SetEnvironmentVariable("ZK_STUB_PORTS", "4");
            // With auto_detect on, the dead COM7 falls back to detection, which finds COM4.
            File.WriteAllText(_settingsPath, "{\"port\":\"COM7\",\"auto_detect\":true}");
            c = NewController();
            Assert.Equal("COM4", c.Start()["port"]);
            c.Stop();
        }

        [Fact]
        public void PortIsNormalizedSavedAndRefusedWhileScanning() {
            var c = NewController();
            Assert.Equal("Enter a COM port such as COM4", Assert.Throws<ReaderException>(() => c.SetPort("port 4")).Message);
            // Surrounding spaces and lowercase are accepted and normalized. The port is saved as
            // soon as it is set, which the reload confirms.
            Assert.Equal("COM4", c.SetPort(" com4")["port"]);
            var reloaded = HelperSettings.Load(_settingsPath);
            Assert.True(reloaded.HasSavedPort);
            Assert.Equal("COM4", reloaded.Port);
            c.Start();
            Assert.Contains("before changing the COM port", Assert.Throws<ReaderException>(() => c.SetPort("COM7")).Message);
            c.Stop();
            // The refused change while scanning left the saved port untouched.
            Assert.Equal("COM4", HelperSettings.Load(_settingsPath).Port);
        }

        [Fact]
        public void DetectSavesTheOnlyReaderAndSkipsReservedPorts() {
            Environment.SetEnvironmentVariable("ZK_STUB_PORTS", "4,5");
            var p = NewController().Detect();
            // COM3 here is the port a fresh settings file starts with.
            Assert.Equal("USB reader auto-detected on COM4 (was COM3)", p["detect_message"]);
            // COM5 answers but is reserved, so it is skipped. That leaves COM4 as the only reader,
            // and it is saved.
            Assert.Equal(new[] { "com5" }, ((Dictionary<string, object>)p["detect"])["skipped"]);
            Assert.Equal("COM4", HelperSettings.Load(_settingsPath).Port);
        }

        [Fact]
        public void DetectFailsOnTwoReadersOrNoneAndKeepsTheSettings() {
            // Saves a known port and snapshots the file, so the test can show that failed
            // detections write nothing.
            NewController().SetPort("COM4");
            var saved = File.ReadAllText(_settingsPath);
            Environment.SetEnvironmentVariable("ZK_STUB_PORTS", "4,7");
            Assert.StartsWith("More than one USB RFID reader responded (COM4, COM7)",
                Assert.Throws<ReaderException>(() => NewController().Detect()).Message);
            // COM1 is built in, so detection never probes it.
            Environment.SetEnvironmentVariable("ZK_STUB_PORTS", "1");
            Assert.StartsWith("COM4 connection failed; no USB RFID reader was found",
                Assert.Throws<ReaderException>(() => NewController().Detect()).Message);
            // Neither failure touched the settings file.
            Assert.Equal(saved, File.ReadAllText(_settingsPath));
        }

        [Fact]
        public void PowerIsWrittenAndReadBackOnlyForAllowedValuesWhenIdle() {
            var c = NewController();
            // Setting power while stopped returns the value read back from the reader.
            var p = c.SetPower(8);
            Assert.Equal("STOPPED", p["state"]);
            Assert.Equal(8, ((Dictionary<string, object>)p["reader"])["power_dbm"]);
            // 7 lies inside the range but is not one of the allowed steps.
            Assert.Equal("Choose 5, 6, 8, or 10 dBm", Assert.Throws<ReaderException>(() => c.SetPower(7)).Message);
            c.Start();
            Assert.Contains("before adjusting power", Assert.Throws<ReaderException>(() => c.SetPower(10)).Message);
            c.Stop();
        }

        [Fact]
        public async Task HttpRoutesAnswerJson() {
            // Binding port 0 makes the OS pick a free port. It is released so that Program.Serve
            // can bind it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var listener = Program.Serve(NewController(), port);
            try {
                var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port) };
                var js = new JavaScriptSerializer();
                var status = await http.GetAsync("/status");
                // Responses carry a wildcard CORS header.
                Assert.Equal("*", status.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.Equal("STOPPED", js.Deserialize<Dictionary<string, object>>(await status.Content.ReadAsStringAsync())["state"]);
                // The query value goes through the same normalization as SetPort.
                var chosen = await http.PostAsync("/port?port=com7", new StringContent(""));
                Assert.Equal("COM7", js.Deserialize<Dictionary<string, object>>(await chosen.Content.ReadAsStringAsync())["port"]);
                // A non-numeric dbm gives 400, with the same message as an out-of-set value, under
                // the error key.
                var refused = await http.PostAsync("/power?dbm=x", new StringContent(""));
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                Assert.Equal("Choose 5, 6, 8, or 10 dBm", js.Deserialize<Dictionary<string, object>>(await refused.Content.ReadAsStringAsync())["error"]);
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/nothing")).StatusCode);
            } finally { listener.Stop(); }
        }
    }
}
