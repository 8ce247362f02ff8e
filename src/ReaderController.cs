/*
 * Drives one RFID reader on a serial COM port and reports its state as dictionaries. It finds
 * which port answers, runs a background thread that collects tag reads, and changes transmit power
 * while no scan runs. _deviceLock serialises the calls that open the device (SetPort, Detect,
 * Start, SetPower), while _stateLock guards the fields that the scan thread shares with callers.
 * Start calls Resolve before it launches RunLoop, and Stop signals the ManualResetEvent that
 * RunLoop polls between inventory rounds. SetPort, Detect, Start, Stop and SetPower all return
 * Payload, a snapshot of the current state built under _stateLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace QuameTro {
    internal sealed class ReaderController {
        readonly HelperSettings _settings;
        readonly object _stateLock = new object();
        readonly object _deviceLock = new object();
        /// <summary>
        /// Start replaces this event for every run, and each worker keeps its own reference, so a
        /// new run's fresh event never un-cancels an older thread that is still stopping.
        /// </summary>
        ManualResetEvent _cancel = new ManualResetEvent(false);
        Thread _worker;
        /// <summary>
        /// Takes the values STOPPED, CONNECTING, SCANNING, STOPPING, SETTING_POWER and ERROR.
        /// </summary>
        string _state = "STOPPED";
        string _error;
        Dictionary<string, object> _info = new Dictionary<string, object>();
        /// <summary>
        /// Kept oldest-first by last sighting and capped at 200 entries; Payload reverses the
        /// order.
        /// </summary>
        readonly List<TagEntry> _tags = new List<TagEntry>();
        int _totalReads;
        /// <summary>
        /// Set once any entry has been dropped for the cap, and cleared only by Start.
        /// </summary>
        bool _overflowed;
        /// <summary>
        /// The result of the last Resolve that found exactly one port; null until then.
        /// </summary>
        Dictionary<string, object> _lastDetect;

        public ReaderController(HelperSettings settings) { _settings = settings; }
        public string Port { get { lock (_stateLock) return _settings.Port; } }

        /// <summary>
        /// Opens and closes a session on a separate background thread, so a hung open can be
        /// abandoned after timeoutMs. Returns true only if Open returned non-null. On a timeout,
        /// failure is a TimeoutException and the probe thread is left running; otherwise failure is
        /// whatever opening threw, or null.
        /// </summary>
        static bool ProbePort(string port, int timeoutMs, out Exception failure) {
            Exception err = null;
            bool ok = false;
            var t = new Thread(() => {
                ZkReaderSession r = null;
                try {
                    r = new ZkReaderSession(port);
                    ok = r.Open() != null;
                } catch (Exception ex) { err = ex; } finally { if (r != null) { try { r.Close(); } catch { } } }
            });
            t.IsBackground = true;
            t.Name = "helper-com-probe";
            t.Start();
            if (!t.Join(timeoutMs)) { failure = new TimeoutException("timeout"); return false; }
            failure = err;
            return ok;
        }

        /// <summary>
        /// Picks the port to use. persist controls whether a changed choice is saved, and
        /// forceDetect skips the saved port and scans the others even when AutoDetect is off.
        /// Throws ReaderException while a scan thread is alive or a power change is marked in
        /// progress.
        /// </summary>
        public Dictionary<string, object> Resolve(bool persist, bool forceDetect) {
            string saved;
            bool autoDetect;
            lock (_stateLock) {
                if (_state == "SETTING_POWER" || (_worker != null && _worker.IsAlive))
                    throw new ReaderException("Stop scanning and wait for " + _settings.Port + " to close before detecting the COM port");
                saved = _settings.Port;
                autoDetect = forceDetect || _settings.AutoDetect;
            }
            var tried = new List<string>();
            var found = new List<string>();
            // Reserved ports are never probed, and they are reported back as "skipped".
            var gated = PortUtil.GateReservedPorts();
            var ports = PortUtil.ListPorts(true);
            Exception savedPortFailure = null;
            bool savedIsUsb = ports.Contains(saved, StringComparer.OrdinalIgnoreCase);
            // The saved port is tried first unless detection is forced. It must have been saved
            // explicitly or appear in the USB listing, and reserved ports are never probed.
            // savedPortFailure keeps only this probe's failure.
            if (!forceDetect && (_settings.HasSavedPort || savedIsUsb) && !gated.Contains(saved)) {
                tried.Add(saved);
                if (ProbePort(saved, 1200, out savedPortFailure)) found.Add(saved);
            }
            bool probedOthers = false;
            if (found.Count == 0 && autoDetect) {
                probedOthers = true;
                // The deadline is checked only before each probe. With 1200 ms probes, the total
                // can therefore overrun 8 s by up to one probe, about 9.2 s in the worst case.
                var detectDeadline = DateTime.UtcNow.AddSeconds(8);
                foreach (var candidate in ports) {
                    if (tried.Contains(candidate, StringComparer.OrdinalIgnoreCase) || gated.Contains(candidate)) continue;
                    if (DateTime.UtcNow >= detectDeadline) break;
                    tried.Add(candidate);
                    Exception ignored;
                    if (ProbePort(candidate, 1200, out ignored)) found.Add(candidate);
                }
            }
            // Exactly one responder is adopted. Example: saved COM3 fails and COM5 answers, so
            // saveIt is true and the message reads "...on COM5 (was COM3)". If COM3 answers and
            // was already saved, saveIt is false and the message is null.
            if (found.Count == 1) {
                string p = found[0];
                bool saveIt = !p.Equals(saved, StringComparison.OrdinalIgnoreCase) || !_settings.HasSavedPort;
                string msg = p.Equals(saved, StringComparison.OrdinalIgnoreCase) ? null
                    : string.Format(CultureInfo.InvariantCulture, "USB reader auto-detected on {0} (was {1})", p, saved);
                var result = new Dictionary<string, object> {
                    { "port", p }, { "found", found }, { "tried", tried }, { "skipped", gated.ToList() },
                    { "auto_saved", saveIt }, { "message", msg }, { "probed_others", probedOthers }
                };
                lock (_stateLock) {
                    _settings.Port = p;
                    _settings.HasSavedPort = true;
                    _info = new Dictionary<string, object>(_info);
                    _lastDetect = result;
                }
                // Saving happens outside _stateLock, so readers of state are not blocked by disk
                // I/O.
                if (saveIt && persist) _settings.Save();
                return result;
            }
            // When several ports answer, the settings are left untouched and the caller must
            // choose with SetPort.
            if (found.Count > 1)
                throw new ReaderException("More than one USB RFID reader responded (" + String.Join(", ", found) +
                    "). Select the COM port in the RFID Reader window. The saved port was not changed.");
            if (probedOthers)
                throw new ReaderException(saved + " connection failed; no USB RFID reader was found on other USB COM ports. Close other reader programs and reconnect manually.");
            // Only a ReaderException from the saved-port probe is rethrown as is. A timeout or any
            // other exception falls through to the generic message.
            if (savedPortFailure is ReaderException) throw savedPortFailure;
            throw new ReaderException(saved + " connection failed; close other reader programs and reconnect manually.");
        }

        /// <summary>
        /// Normalises the name and refuses while busy. It then marks the port as explicitly saved,
        /// which makes Resolve try it first even if it is not in the USB listing.
        /// </summary>
        public Dictionary<string, object> SetPort(string port) {
            string p = PortUtil.NormalizePort(port);
            lock (_deviceLock) {
                lock (_stateLock) {
                    if (_state == "SETTING_POWER" || (_worker != null && _worker.IsAlive))
                        throw new ReaderException("Stop scanning and wait for " + _settings.Port + " to close before changing the COM port");
                    _settings.Port = p;
                    _settings.HasSavedPort = true;
                }
                _settings.Save();
            }
            return Payload();
        }

        /// <summary>
        /// Forces detection and persists the result. detect_message is either Resolve's change
        /// message or, when the port is unchanged, a line naming the port that responded.
        /// </summary>
        public Dictionary<string, object> Detect() {
            Dictionary<string, object> r;
            lock (_deviceLock) { r = Resolve(true, true); }
            var p = Payload();
            object msg;
            p["detect_message"] = r.TryGetValue("message", out msg) && msg != null
                ? Convert.ToString(msg, CultureInfo.InvariantCulture)
                : "USB reader is responding on " + Convert.ToString(r["port"], CultureInfo.InvariantCulture) + ".";
            return p;
        }

        /// <summary>
        /// The busy check runs twice: probing in Resolve takes seconds without holding _stateLock,
        /// so it is repeated just before the worker is created.
        /// </summary>
        public Dictionary<string, object> Start() {
            lock (_deviceLock) {
                lock (_stateLock) {
                    if (_state == "SETTING_POWER" || (_worker != null && _worker.IsAlive))
                        throw new ReaderException("Reader is already running or still stopping; wait before reconnecting");
                }
                Resolve(true, false);
                lock (_stateLock) {
                    if (_state == "SETTING_POWER" || (_worker != null && _worker.IsAlive))
                        throw new ReaderException("Reader is already running or still stopping; wait before reconnecting");
                    // activePort and cancelRef are captured so the thread is unaffected by later
                    // changes to _settings.Port or _cancel.
                    _cancel = new ManualResetEvent(false);
                    _state = "CONNECTING";
                    _error = null;
                    _info = new Dictionary<string, object>();
                    _tags.Clear();
                    _totalReads = 0;
                    _overflowed = false;
                    string activePort = _settings.Port;
                    var cancelRef = _cancel;
                    _worker = new Thread(() => RunLoop(activePort, cancelRef));
                    _worker.IsBackground = true;
                    _worker.Name = "helper-" + activePort.ToLowerInvariant() + "-scan";
                    _worker.Start();
                }
            }
            return Payload();
        }

        /// <summary>
        /// Checks cancellation before each blocking step and moves CONNECTING to SCANNING. Each
        /// round merges one Inventory result, then waits 400 ms on the cancel event, which doubles
        /// as the pause and the stop signal.
        /// </summary>
        void RunLoop(string port, ManualResetEvent cancel) {
            ZkReaderSession s = null;
            string fatal = null;
            try {
                if (cancel.WaitOne(0)) return;
                s = new ZkReaderSession(port);
                if (cancel.WaitOne(0)) return;
                var info = s.Open();
                lock (_stateLock) {
                    // Checking again under the lock keeps a concurrent Stop's STOPPING from being
                    // overwritten with SCANNING.
                    if (cancel.WaitOne(0)) return;
                    _info = info;
                    _state = "SCANNING";
                }
                while (!cancel.WaitOne(0)) {
                    var found = s.Inventory();
                    lock (_stateLock) {
                        if (cancel.WaitOne(0)) break;
                        var now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                        foreach (var epc in found) {
                            // A re-seen EPC is moved to the end with its count incremented.
                            // Example: [A(2), B(1)] plus a round returning A gives [B(1), A(3)]
                            // and one more total read. An EPC repeated within one round counts
                            // once per occurrence.
                            int i = _tags.FindIndex(delegate(TagEntry t) { return t.Epc == epc; });
                            int reads = 0;
                            if (i >= 0) { reads = _tags[i].Reads; _tags.RemoveAt(i); }
                            _totalReads += 1;
                            _tags.Add(new TagEntry { Epc = epc, Reads = reads + 1, LastSeen = now });
                            // The 201st entry pushes out the oldest one, at index 0.
                            if (_tags.Count > 200) { _overflowed = true; _tags.RemoveAt(0); }
                        }
                    }
                    if (cancel.WaitOne(400)) break;
                }
            } catch (ReaderException ex) {
                fatal = ex.Message;
            } catch {
                fatal = "Reader communication failed; scan stopped. Inspect USB/SDK before manually reconnecting.";
            } finally {
                // A close failure is reported only when nothing else failed first.
                if (s != null) { try { s.Close(); } catch { if (fatal == null) fatal = "Reader close failed; inspect " + port + " before reconnecting."; } }
                lock (_stateLock) {
                    // A cancelled run always ends STOPPED with no error, even if it also hit a
                    // failure.
                    _error = cancel.WaitOne(0) ? null : fatal;
                    _state = _error != null ? "ERROR" : "STOPPED";
                }
            }
        }

        /// <summary>
        /// Signals the current run, marks STOPPING if the worker is alive, and waits up to
        /// timeoutMs. It skips the join when called on the worker itself. If the wait times out,
        /// the returned payload still shows STOPPING.
        /// </summary>
        public Dictionary<string, object> Stop(int timeoutMs = 4000) {
            Thread thr;
            lock (_stateLock) { _cancel.Set(); thr = _worker; if (thr != null && thr.IsAlive) _state = "STOPPING"; }
            if (thr != null && thr != Thread.CurrentThread) thr.Join(timeoutMs);
            return Payload();
        }

        /// <summary>
        /// Accepts only 5, 6, 8 or 10 dBm. It refuses while a scan thread is alive, and any Resolve
        /// failure is recorded as ERROR before it is rethrown.
        /// </summary>
        public Dictionary<string, object> SetPower(int target) {
            if (target != 5 && target != 6 && target != 8 && target != 10) throw new ReaderException("Choose 5, 6, 8, or 10 dBm");
            lock (_deviceLock) {
                lock (_stateLock) {
                    if (_worker != null && _worker.IsAlive)
                        throw new ReaderException("Stop scanning and wait for " + _settings.Port + " to close before adjusting power");
                }
                // SETTING_POWER is set only after Resolve, which refuses while a power change is under way.
                try { Resolve(true, false); } catch (ReaderException ex) { lock (_stateLock) { _error = ex.Message; _state = "ERROR"; } throw; }
                lock (_stateLock) { _state = "SETTING_POWER"; _error = null; }
                string port = Port;
                ZkReaderSession s = null;
                try {
                    s = new ZkReaderSession(port);
                    var info = s.Open();
                    int type = Convert.ToInt32(info["reader_type"], CultureInfo.InvariantCulture);
                    var firmware = Convert.ToString(info["firmware"], CultureInfo.InvariantCulture);
                    int current = Convert.ToInt32(info["power_dbm"], CultureInfo.InvariantCulture);
                    // The opened reader must report exactly these type and firmware values, or
                    // nothing is written.
                    if (type != 9 || firmware != "3.63") throw new ReaderException("Reader identity changed; power was not adjusted");
                    // The write is skipped when the power already matches, but the read-back check
                    // below still runs.
                    if (current != target) s.SetPower(target);
                    var after = s.Information();
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    // Expected means the settings from Open with only power_dbm replaced. Both are
                    // compared as serialized JSON, so a difference in any other field also fails.
                    Dictionary<string, object> expected = new Dictionary<string, object>(info);
                    expected["power_dbm"] = target;
                    if (js.Serialize(after) != js.Serialize(expected))
                        throw new ReaderException("Power read-back or reader settings differ; inspect device before retrying");
                    lock (_stateLock) { _info = after; _state = "STOPPED"; }
                } catch (ReaderException ex) {
                    lock (_stateLock) { _error = ex.Message; _state = "ERROR"; }
                    throw;
                } catch {
                    string msg = "Reader power adjustment failed; inspect " + port + " before retrying";
                    lock (_stateLock) { _error = msg; _state = "ERROR"; }
                    throw new ReaderException(msg);
                } finally {
                    // A close failure overrides even a successful adjustment with ERROR. It
                    // surfaces only through the state check after this block.
                    if (s != null) { try { s.Close(); } catch { lock (_stateLock) { _error = "Reader close failed after power check; inspect " + port + " before retrying"; _state = "ERROR"; } } }
                }
                var payload = Payload();
                if (Convert.ToString(payload["state"], CultureInfo.InvariantCulture) == "ERROR")
                    throw new ReaderException(Convert.ToString(payload["error"], CultureInfo.InvariantCulture));
                return payload;
            }
        }

        /// <summary>
        /// Lists ports before taking _stateLock. The configured port is put at the front when it is
        /// not listed, so it still appears. Port changes and detection are offered only while no
        /// connect, scan, stop or power change is in progress.
        /// </summary>
        public Dictionary<string, object> Payload() {
            var available = PortUtil.ListPorts(true);
            lock (_stateLock) {
                string p = _settings.Port;
                if (!String.IsNullOrEmpty(p) && !available.Contains(p, StringComparer.OrdinalIgnoreCase))
                    available.Insert(0, p);
                bool portBusy = _state == "CONNECTING" || _state == "SCANNING" || _state == "STOPPING" || _state == "SETTING_POWER";
                var tags = new List<Dictionary<string, object>>(_tags.Count);
                // Newest seen first.
                for (int i = _tags.Count - 1; i >= 0; i--)
                    tags.Add(new Dictionary<string, object> { { "epc", _tags[i].Epc }, { "reads", _tags[i].Reads }, { "last_seen", _tags[i].LastSeen } });
                return new Dictionary<string, object> {
                    { "state", _state }, { "error", _error },
                    { "reader", new Dictionary<string, object>(_info) },
                    { "total_reads", _totalReads }, { "recent_unique", _tags.Count },
                    { "overflowed", _overflowed }, { "tags", tags },
                    { "read_only", true }, { "auto_reconnect", false },
                    { "port", p }, { "auto_detect", _settings.AutoDetect },
                    { "available_ports", available }, { "can_change_port", !portBusy }, { "can_detect_port", !portBusy },
                    { "local_supported", true }, { "transport", "local_helper" }, { "helper_version", "1.0.0" },
                    { "detect", _lastDetect }
                };
            }
        }
    }
}
