/*
 * Runs either a one-time elevated setup that registers a private fingerprint database with the
 * Windows Biometric service and attaches it to a sensor, or a command loop that reads text
 * commands from stdin and answers with one JSON event per line on stdout. The enroll, identify and
 * delete commands each run on a background worker, and the _busy flag turns away further work
 * until that worker ends; stop and status are handled at once. All workers share one WinBio
 * session kept in _session and _sessionOpen, which EnsureSession opens on demand and CloseSession
 * releases. Enroll and identify close and reopen the session before starting. Enrollment also
 * shows a small topmost window to hold keyboard focus, and locks the sensor unit while it runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace PBFingerBridge
{
    // Tiny Windows Biometric Framework driver that ELDALIA talks to over stdin/stdout.
    // "--setup" (elevated) registers the private biometric database for the sensor.
    public static class Program
    {
        /// <summary>
        /// Private database identifier. Setup writes it under the service's Databases key and into
        /// a sensor configuration, DbRegistered looks for its uppercase braced form, and
        /// EnsureSession opens every session against it.
        /// </summary>
        public static readonly Guid DbId = new Guid("7B8E4C21-9A3D-4F5B-8C6E-2D1A0F9B3E57");
        /// <summary>
        /// HKLM path where the biometric service lists its databases, one subkey per database,
        /// named by its braced GUID.
        /// </summary>
        private const string DatabasesKey = @"SYSTEM\CurrentControlSet\Services\WbioSrvc\Databases";
        /// <summary>
        /// FindUnit prefers the first unit whose device instance id contains this text, after
        /// uppercasing the id.
        /// </summary>
        private const string PreferredSensor = "VID_2541";

        /// <summary>
        /// Handle from WinBioOpenSession; it only has meaning while _sessionOpen is true.
        /// </summary>
        private static uint _session;
        private static bool _sessionOpen;
        /// <summary>
        /// StartWorker sets this before the thread starts and clears it in the thread's finally. It
        /// is volatile because the main loop reads it while a worker writes it.
        /// </summary>
        private static volatile bool _busy;
        /// <summary>
        /// The identify loop reads this only between attempts, so stop also calls WinBioCancel to
        /// end a call that is already waiting for a finger.
        /// </summary>
        private static volatile bool _stopIdentify;
        /// <summary>
        /// Serializes Emit so lines written by a worker and by the main thread never interleave.
        /// </summary>
        private static readonly object OutLock = new object();

        /// <summary>
        /// Returns Setup's exit code, or 1 if Setup throws; the command loop returns 0 once stdin
        /// closes or quit arrives.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--setup")
            {
                try { return Setup(); }
                catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); return 1; }
            }

            // Reports device state once at startup, before any command is read.
            EmitStatus();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                // Splits on single spaces, so doubled spaces give empty parts. For example,
                // "enroll  2" makes parts[1] empty, ParseInt falls back, and finger 1 is used.
                string[] parts = line.Split(' ');
                string cmd = parts[0];

                if (cmd == "quit") break;
                if (cmd == "status") { EmitStatus(); continue; }
                // stop comes before the busy check because it has to reach a worker that is
                // running. The cancel makes a pending capture or identify return the Canceled
                // code, and both loops treat that code as the end.
                if (cmd == "stop")
                {
                    _stopIdentify = true;
                    if (_sessionOpen) WinBio.WinBioCancel(_session);
                    continue;
                }
                // While a worker runs, every command other than quit, status and stop gets a busy
                // event and is dropped, unknown commands included.
                if (_busy) { Emit("{\"event\":\"busy\"}"); continue; }

                if (cmd == "enroll")
                {
                    // For example, "enroll 3" gives finger 3 with forced -1, so sub-factor 3 is
                    // tried and then 0; "enroll 3 7" tries only 7.
                    int finger = parts.Length > 1 ? ParseInt(parts[1], 1) : 1; // 1=right thumb
                    int forced = parts.Length > 2 ? ParseInt(parts[2], -1) : -1; // -1 = default order, else exact sub-factor
                    StartWorker(() => RunEnroll(finger, forced));
                }
                else if (cmd == "identify")
                {
                    // Cleared before the worker starts, so an earlier stop doesn't end the new
                    // loop at once.
                    _stopIdentify = false;
                    StartWorker(RunIdentifyLoop);
                }
                else if (cmd == "delete" && parts.Length >= 2)
                {
                    string guid = parts[1];
                    // A missing or unparsable sub-factor becomes 255. The byte cast wraps values
                    // outside 0 to 255, so 256 becomes 0.
                    byte sub = (byte)(parts.Length > 2 ? ParseInt(parts[2], 255) : 255);
                    StartWorker(() => RunDelete(guid, sub));
                }
            }
            // Worker threads are background threads, so they don't keep the process alive once
            // Main returns.
            CloseSession();
            return 0;
        }

        static int ParseInt(string s, int fallback)
        {
            int v; return int.TryParse(s, out v) ? v : fallback;
        }

        /// <summary>
        /// Sets _busy before starting the thread, so the next command the loop reads already sees
        /// the worker. Any exception becomes an error event carrying its message, and _busy is
        /// cleared however the work ends.
        /// </summary>
        static void StartWorker(ThreadStart work)
        {
            _busy = true;
            var t = new Thread(() =>
            {
                try { work(); }
                catch (Exception ex) { Emit("{\"event\":\"error\",\"message\":" + JsonString(ex.Message) + "}"); }
                finally { _busy = false; }
            });
            t.IsBackground = true;
            t.Start();
        }

        static void Emit(string json)
        {
            lock (OutLock) { Console.WriteLine(json); Console.Out.Flush(); }
        }

        /// <summary>
        /// Escapes quotes and backslashes, turns control characters below 0x20 into spaces instead
        /// of escape sequences, and maps null to "". For example, a"b followed by a newline becomes
        /// "a\"b ".
        /// </summary>
        static string JsonString(string s)
        {
            if (s == null) return "\"\"";
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') { sb.Append('\\').Append(c); }
                else if (c < 0x20) { sb.Append(' '); }
                else sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }

        // ---------------------------------------------------------------
        // WinBio helpers
        // ---------------------------------------------------------------
        static List<WinBio.UnitSchema> EnumUnits()
        {
            // Copies each entry out of the native array by stepping SizeOf(UnitSchema) bytes from
            // the base pointer, then frees the array. It returns an empty list if enumeration
            // fails.
            var list = new List<WinBio.UnitSchema>();
            IntPtr ptr;
            UIntPtr count;
            int hr = WinBio.WinBioEnumBiometricUnits(WinBio.FactorFingerprint, out ptr, out count);
            if (hr != WinBio.Ok) return list;
            int sz = Marshal.SizeOf(typeof(WinBio.UnitSchema));
            for (int i = 0; i < (int)count.ToUInt32(); i++)
            {
                var s = (WinBio.UnitSchema)Marshal.PtrToStructure(new IntPtr(ptr.ToInt64() + (long)i * sz), typeof(WinBio.UnitSchema));
                list.Add(s);
            }
            if (ptr != IntPtr.Zero) WinBio.WinBioFree(ptr);
            return list;
        }

        /// <summary>
        /// Returns false only when no fingerprint unit exists. Otherwise it picks the preferred
        /// sensor or, failing that, the first unit listed.
        /// </summary>
        static bool FindUnit(out WinBio.UnitSchema unit)
        {
            var units = EnumUnits();
            unit = default(WinBio.UnitSchema);
            if (units.Count == 0) return false;
            foreach (var u in units)
                if (u.DeviceInstanceId != null && u.DeviceInstanceId.ToUpperInvariant().Contains(PreferredSensor))
                { unit = u; return true; }
            unit = units[0];
            return true;
        }

        /// <summary>
        /// Checks only that the database's registry key exists, not its values.
        /// </summary>
        static bool DbRegistered()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(DatabasesKey + "\\" + DbId.ToString("B").ToUpperInvariant()))
            {
                return k != null;
            }
        }

        /// <summary>
        /// ready needs both a unit and the registered database. When idle, the session is closed
        /// and reopened as a live test. While a worker runs, the current flag is reported so the
        /// worker's session is left alone.
        /// </summary>
        static void EmitStatus()
        {
            WinBio.UnitSchema unit;
            bool found = FindUnit(out unit);
            bool ready = found && DbRegistered();

            // Keep a session open opportunistically if we can, but never on a
            // background thread while another worker is using the session.
            bool sessionOk = false;
            if (ready && !_busy)
            {
                CloseSession();
                string err;
                sessionOk = EnsureSession(out err);
                if (!sessionOk) CloseSession();
            }
            else if (ready && _busy)
            {
                sessionOk = _sessionOpen;
            }

            // Built by concatenation; only the description is escaped, and it is empty when no
            // device was found.
            Emit("{\"event\":\"status\",\"deviceFound\":" + (found ? "true" : "false")
                + ",\"ready\":" + (ready ? "true" : "false")
                + ",\"sessionOk\":" + (sessionOk ? "true" : "false")
                + ",\"description\":" + JsonString(found ? unit.Description : "") + "}");
        }

        /// <summary>
        /// Returns true at once if a session is already open, without testing it, so callers that
        /// need a fresh session call CloseSession first. The session covers one unit, uses the
        /// private pool and targets DbId; a failure code is reported as eight hex digits.
        /// </summary>
        static bool EnsureSession(out string error)
        {
            error = null;
            if (_sessionOpen) return true;
            WinBio.UnitSchema unit;
            if (!FindUnit(out unit)) { error = "no fingerprint device"; return false; }
            if (!DbRegistered()) { error = "database not registered"; return false; }
            // Copied to a local because a static readonly field can't be passed by ref outside a
            // constructor.
            Guid db = DbId;
            uint[] unitArr = new uint[] { unit.UnitId };
            int hr = WinBio.WinBioOpenSession(WinBio.FactorFingerprint, WinBio.PoolPrivate,
                WinBio.FlagBasic, unitArr, (UIntPtr)1, ref db, out _session);
            if (hr != WinBio.Ok) { error = "open session failed 0x" + hr.ToString("X8"); return false; }
            _sessionOpen = true;
            return true;
        }

        /// <summary>
        /// Safe to call repeatedly: it does nothing unless a session is marked open.
        /// </summary>
        static void CloseSession()
        {
            if (_sessionOpen) { WinBio.WinBioCloseSession(_session); _sessionOpen = false; }
        }

        /// <summary>
        /// Written on the form's UI thread; read and cleared by CloseFocusWindow on the worker
        /// thread.
        /// </summary>
        static System.Windows.Forms.Form _focusForm;

        /// <summary>
        /// Runs the form on its own STA thread with its own message loop. The caller blocks until
        /// the form has been shown and has tried to take focus, or until 5 s pass, then waits 150
        /// ms more.
        /// </summary>
        static void ShowFocusWindow()
        {
            var ready = new ManualResetEvent(false);
            var t = new Thread(() =>
            {
                var f = new System.Windows.Forms.Form();
                f.Text = "ELDALIA Service";
                f.Width = 120; f.Height = 96;
                f.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
                f.ControlBox = false;
                f.TopMost = true;
                var r = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                f.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                // Places the form 144 px from the right and 120 px from the bottom of the primary
                // working area. With its 120×96 size, that leaves a small margin at the corner.
                f.Location = new System.Drawing.Point(r.Right - 144, r.Bottom - 120);
                f.BackColor = System.Drawing.Color.White;
                var l = new System.Windows.Forms.Label();
                l.Text = "\U0001F446";
                l.Font = new System.Drawing.Font("Segoe UI Emoji", 28);
                l.Dock = System.Windows.Forms.DockStyle.Fill;
                l.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                f.Controls.Add(l);
                f.Shown += (sender, e) =>
                {
                    // Grab keyboard focus. Windows blocks SetForegroundWindow
                    // across processes, so borrow the current foreground
                    // thread's input queue first.
                    IntPtr fg = WinBio.GetForegroundWindow();
                    // The process id is discarded; only the foreground window's thread id is
                    // needed for the attach.
                    uint fgThread = WinBio.GetWindowThreadProcessId(fg, out _);
                    uint thisThread = WinBio.GetCurrentThreadId();
                    // The input queues are attached only around the focus calls and detached right
                    // after, so the two threads don't stay joined.
                    WinBio.AttachThreadInput(thisThread, fgThread, true);
                    WinBio.SetForegroundWindow(f.Handle);
                    f.Activate();
                    WinBio.AttachThreadInput(thisThread, fgThread, false);
                    ready.Set();
                };
                _focusForm = f;
                // Blocks this thread until the form closes, which CloseFocusWindow triggers.
                System.Windows.Forms.Application.Run(f);
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            // Continues after 5 s even if the form never signalled.
            ready.WaitOne(5000);
            Thread.Sleep(150);
        }

        /// <summary>
        /// Clears the field before closing, so a second call does nothing. Invoke runs Close on the
        /// form's own thread, which ends its Application.Run, and any exception from Invoke is
        /// ignored.
        /// </summary>
        static void CloseFocusWindow()
        {
            var f = _focusForm;
            _focusForm = null;
            if (f == null) return;
            try
            {
                // Close the form on its own UI thread.
                f.Invoke(new System.Windows.Forms.MethodInvoker(f.Close));
            }
            catch { }
        }

        // ---------------------------------------------------------------
        static void RunEnroll(int slot)
        {
            // Same as the two-argument form with -1, which uses the default sub-factor order.
            RunEnroll(slot, -1);
        }

        /// <summary>
        /// The finally unlocks the unit only if a session is still open and a unit can be found,
        /// then closes the focus window, whether enrollment succeeded, failed or threw.
        /// </summary>
        static void RunEnroll(int slot, int forcedSub)
        {
            // Hold a small topmost "ELDALIA Service" focus window for the whole
            // enrollment; it and the unit lock are released when it finishes, in all cases.
            try
            {
                ShowFocusWindow();
                RunEnrollCore(slot, forcedSub);
            }
            finally
            {
                WinBio.UnitSchema unit;
                if (_sessionOpen && FindUnit(out unit)) WinBio.WinBioUnlockUnit(_session, unit.UnitId);
                CloseFocusWindow();
            }
        }

        static void RunEnrollCore(int slot, int forcedSub)
        {
            // Starts from a new session instead of one that EmitStatus may have left open.
            CloseSession();
            string err;
            if (!EnsureSession(out err))
            {
                // Force close + reopen once before failing.
                Thread.Sleep(2000);
                CloseSession();
                if (!EnsureSession(out err))
                {
                    Emit("{\"event\":\"enrollError\",\"message\":" + JsonString("open session failed: " + err) + "}");
                    return;
                }
            }

            WinBio.UnitSchema unit;
            // Looked up again because EnsureSession doesn't hand back the unit it opened; the same
            // preference rule picks it.
            FindUnit(out unit);

            // Lock the sensor right away (before sub-finger probing) so no other
            // WinBio app can grab capture mid-probe.
            WinBio.WinBioLockUnit(_session, unit.UnitId);

            // Without a forced value, the finger slot is clamped to 1 through 4 and then 0 is
            // tried. For example, slot 7 gives {4, 0} and slot 0 gives {1, 0}. A forced value is
            // cast to byte, so 300 becomes 44.
            byte[] tryOrder = forcedSub >= 0
                ? new byte[] { (byte)forcedSub }
                : new byte[] { (byte)Math.Max(1, Math.Min(4, slot)), 0 };
            byte subFactor = 0;
            int hr = -1;
            var attemptLog = new StringBuilder();
            // For each sub-factor, a failed begin is logged, followed by a 600 ms pause, a
            // reopened session and one more try. The message then reads like "sub4=0x… retry=0x…".
            foreach (byte sub in tryOrder)
            {
                hr = WinBio.WinBioEnrollBegin(_session, sub, unit.UnitId);
                if (hr == WinBio.Ok)
                {
                    subFactor = sub;
                    break;
                }
                attemptLog.Append("sub").Append(sub).Append("=0x").Append(hr.ToString("X8")).Append(" ");
                // Session likely went stale. Close, back off, reopen, retry ONCE.
                Thread.Sleep(600);
                CloseSession();
                // If the reopen fails, hr still holds the failure code, so the check below reports
                // the log.
                if (!EnsureSession(out err)) break;
                hr = WinBio.WinBioEnrollBegin(_session, sub, unit.UnitId);
                if (hr == WinBio.Ok)
                {
                    subFactor = sub;
                    break;
                }
                attemptLog.Append("retry=0x").Append(hr.ToString("X8")).Append(" ");
            }
            if (hr != WinBio.Ok)
            {
                CloseSession();
                Emit("{\"event\":\"enrollError\",\"message\":" + JsonString("begin failed: " + attemptLog.ToString().Trim()) + "}");
                return;
            }

            // captures counts good samples. bad counts consecutive rejected presses and resets to
            // zero on each good one.
            int captures = 0;
            int bad = 0;

            while (true)
            {
                uint reject;
                hr = WinBio.WinBioEnrollCapture(_session, out reject);
                // Canceled comes from the stop command; the partial enrollment is discarded before
                // reporting.
                if (hr == unchecked((int)WinBio.Canceled))
                {
                    WinBio.WinBioEnrollDiscard(_session);
                    Emit("{\"event\":\"enrollCanceled\"}");
                    return;
                }
                // Ok means the engine has enough samples, and MoreData means it wants another;
                // both count as a good press.
                bool good = hr == WinBio.Ok || hr == WinBio.MoreData;
                if (good)
                {
                    bad = 0;
                    captures++;
                    // Once at least five good samples are in and more are still requested, a
                    // commit is tried early. If it fails, capturing goes on, and a new commit is
                    // attempted after each later good sample.
                    if (hr == WinBio.MoreData && captures >= 5)
                    {
                        WinBio.Identity earlyId;
                        bool earlyIsNew;
                        int chr = WinBio.WinBioEnrollCommit(_session, out earlyId, out earlyIsNew);
                        if (chr == WinBio.Ok)
                        {
                            Emit("{\"event\":\"enrollProgress\",\"captures\":" + captures + ",\"good\":true,\"done\":true}");
                            Emit("{\"event\":\"enrollDone\",\"identity\":" + JsonString(earlyId.TemplateGuid.ToString("D")) + ",\"subFactor\":" + subFactor + ",\"isNew\":" + (earlyIsNew ? "true" : "false") + "}");
                            return;
                        }
                    }
                    // done is true only for Ok, which leaves the loop to commit below; MoreData
                    // asks for the next press.
                    Emit("{\"event\":\"enrollProgress\",\"captures\":" + captures + ",\"good\":true,\"done\":" + (hr == WinBio.Ok ? "true" : "false") + "}");
                    if (hr != WinBio.Ok) continue;
                    break;
                }
                Emit("{\"event\":\"enrollProgress\",\"captures\":" + captures + ",\"good\":false,\"done\":false,\"reject\":" + reject + "}");
                // A failure with reject 0 before any good sample ends enrollment as a device
                // error. After the first good sample, the same failure only counts as a bad press.
                if (captures == 0 && reject == 0)
                {
                    WinBio.WinBioEnrollDiscard(_session);
                    Emit("{\"event\":\"enrollError\",\"message\":\"capture failed 0x" + hr.ToString("X8") + "\"}");
                    return;
                }
                bad++;
                // 20 rejected presses in a row end the enrollment.
                if (bad >= 20)
                {
                    WinBio.WinBioEnrollDiscard(_session);
                    Emit("{\"event\":\"enrollError\",\"message\":\"sensor keeps rejecting presses\"}");
                    return;
                }
            }

            WinBio.Identity id;
            bool isNewTpl;
            hr = WinBio.WinBioEnrollCommit(_session, out id, out isNewTpl);
            if (hr != WinBio.Ok)
            {
                WinBio.WinBioEnrollDiscard(_session);
                Emit("{\"event\":\"enrollError\",\"message\":\"commit failed 0x" + hr.ToString("X8") + "\"}");
                return;
            }
            Emit("{\"event\":\"enrollDone\",\"identity\":" + JsonString(id.TemplateGuid.ToString("D")) + ",\"subFactor\":" + subFactor + ",\"isNew\":" + (isNewTpl ? "true" : "false") + "}");
        }

        /// <summary>
        /// Always ends with identifyStopped, even when the session can't be opened. Matches and
        /// misses are reported as events until stop, cancel, or 25 straight failures end the loop.
        /// </summary>
        static void RunIdentifyLoop()
        {
            CloseSession();

            string err;
            if (!EnsureSession(out err))
            {
                CloseSession();
                Emit("{\"event\":\"identifyError\",\"message\":" + JsonString(err) + "}");
                Emit("{\"event\":\"identifyStopped\"}");
                return;
            }
            Emit("{\"event\":\"identifyStarted\"}");

            int consecutiveFails = 0;
            while (!_stopIdentify)
            {
                uint unitId;
                WinBio.Identity id;
                byte subFactor;
                uint reject;
                int hr = WinBio.WinBioIdentify(_session, out unitId, out id, out subFactor, out reject);
                // A cancel from stop ends the loop without an error event.
                if (hr == unchecked((int)WinBio.Canceled)) break;
                if (hr == WinBio.Ok)
                {
                    consecutiveFails = 0;
                    Emit("{\"event\":\"identified\",\"identity\":" + JsonString(id.TemplateGuid.ToString("D")) + ",\"subFactor\":" + subFactor + "}");
                    // After a match, waits 1.2 s before the next identify call.
                    Thread.Sleep(1200);
                }
                else
                {
                    // Any non-Ok result, whether no match or a device error, is reported with its
                    // hex code and reject detail.
                    Emit("{\"event\":\"identifyUnknown\",\"code\":\"0x" + hr.ToString("X8") + "\",\"reject\":" + reject + "}");
                    consecutiveFails++;
                    // Give up after 25 consecutive failures (~17s of retries).
                    if (consecutiveFails >= 25)
                    {
                        Emit("{\"event\":\"identifyError\",\"message\":\"sensor keeps failing\"}");
                        break;
                    }
                    // 25 failures × 700 ms gives 17.5 s of pauses, which is the ~17s above, plus
                    // the time each identify call takes.
                    Thread.Sleep(700);
                }
            }
            Emit("{\"event\":\"identifyStopped\"}");
        }

        /// <summary>
        /// Uses the current session if one is open. A malformed GUID or a session that won't open
        /// yields ok:false.
        /// </summary>
        static void RunDelete(string guidStr, byte subFactor)
        {
            Guid g;
            try { g = new Guid(guidStr); }
            catch { Emit("{\"event\":\"deleteDone\",\"ok\":false}"); return; }

            string err;
            if (!EnsureSession(out err)) { Emit("{\"event\":\"deleteDone\",\"ok\":false}"); return; }
            WinBio.UnitSchema unit;
            FindUnit(out unit);

            // Type 2 marks the identity as a template GUID, the form enrollment reports.
            WinBio.Identity id = new WinBio.Identity { Type = 2, TemplateGuid = g };
            // The given sub-factor is tried first, then 255 if that fails and 255 wasn't already
            // used. For example, "delete <guid> 3" tries 3 and then 255.
            int hr = WinBio.WinBioDeleteTemplate(_session, unit.UnitId, ref id, subFactor);
            if (hr != WinBio.Ok && subFactor != 255)
                hr = WinBio.WinBioDeleteTemplate(_session, unit.UnitId, ref id, 255);
            Emit("{\"event\":\"deleteDone\",\"ok\":" + (hr == WinBio.Ok ? "true" : "false") + "}");
        }

        // ---------------------------------------------------------------
        // Setup probe + (elevated) configuration
        // ---------------------------------------------------------------
        static int Setup()
        {
            // Exit codes: 2 not elevated, 3 no device, 4 no databases, 5 and 6 missing registry
            // keys, 0 success.
            WindowsPrincipal wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!wp.IsInRole(WindowsBuiltInRole.Administrator))
            {
                Console.Error.WriteLine("setup must run elevated");
                return 2;
            }

            WinBio.UnitSchema unit;
            if (!FindUnit(out unit)) { Console.Error.WriteLine("no fingerprint device"); return 3; }

            // The sensor's configurations live under its device enum key. Configuration 0 is read
            // as the current one, to learn which database it uses.
            string cfgKey = @"SYSTEM\CurrentControlSet\Enum\" + unit.DeviceInstanceId + @"\Device Parameters\WinBio\Configurations";
            string curDb = null;
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(cfgKey + @"\0"))
                if (k != null) curDb = k.GetValue("DatabaseId") as string;

            Guid curGuid = Guid.Empty;
            // curGuid stays empty if the value is missing or won't parse.
            if (curDb != null) { try { curGuid = new Guid(curDb.Trim(new char[] { '{', '}' })); } catch { } }

            IntPtr schemaPtr;
            UIntPtr schemaCount;
            int hr = WinBio.WinBioEnumDatabases(WinBio.FactorFingerprint, out schemaPtr, out schemaCount);
            if (hr != WinBio.Ok || schemaCount.ToUInt32() == 0)
            {
                Console.Error.WriteLine("no fingerprint databases 0x" + hr.ToString("X8"));
                return 4;
            }
            int sSz = Marshal.SizeOf(typeof(WinBio.StorageSchema));
            // Starts with the first schema, then switches to the one whose DatabaseId matches the
            // current configuration. Its Attributes and DataFormat are copied into the new
            // database entry.
            WinBio.StorageSchema schema = (WinBio.StorageSchema)Marshal.PtrToStructure(schemaPtr, typeof(WinBio.StorageSchema));
            for (int i = 0; i < (int)schemaCount.ToUInt32(); i++)
            {
                var s = (WinBio.StorageSchema)Marshal.PtrToStructure(new IntPtr(schemaPtr.ToInt64() + (long)i * sSz), typeof(WinBio.StorageSchema));
                if (s.DatabaseId == curGuid) { schema = s; break; }
            }
            WinBio.WinBioFree(schemaPtr);

            // Uppercase braced form, the same key name DbRegistered looks up.
            string dbIdStr = DbId.ToString("B").ToUpperInvariant();

            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(DatabasesKey, true))
            {
                if (k == null) { Console.Error.WriteLine("WbioSrvc Databases key missing"); return 5; }
                // CreateSubKey opens the key if it exists, so running setup again overwrites these
                // values.
                using (RegistryKey sub = k.CreateSubKey(dbIdStr))
                {
                    sub.SetValue("BiometricType", (int)WinBio.FactorFingerprint, RegistryValueKind.DWord);
                    sub.SetValue("Attributes", (int)schema.Attributes, RegistryValueKind.DWord);
                    sub.SetValue("Format", schema.DataFormat.ToString("D").ToUpperInvariant(), RegistryValueKind.String);
                    sub.SetValue("InitialSize", 32, RegistryValueKind.DWord);
                    sub.SetValue("AutoCreate", 1, RegistryValueKind.DWord);
                    sub.SetValue("AutoName", 1, RegistryValueKind.DWord);
                    sub.SetValue("FilePath", "", RegistryValueKind.String);
                    sub.SetValue("ConnectionString", "", RegistryValueKind.String);
                }
            }

            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(cfgKey, true))
            {
                if (k == null) { Console.Error.WriteLine("sensor WinBio Configurations key missing"); return 6; }
                string[] names = k.GetSubKeyNames();
                // If any configuration already points at DbId (braces and case ignored), nothing
                // is added; the service is restarted and setup returns 0.
                foreach (string n in names)
                {
                    using (RegistryKey c = k.OpenSubKey(n))
                    {
                        string v = c == null ? null : c.GetValue("DatabaseId") as string;
                        if (v != null)
                        {
                            string vn = v.Trim(new char[] { '{', '}' });
                            if (vn.Equals(DbId.ToString("D"), StringComparison.OrdinalIgnoreCase))
                            {
                                Console.WriteLine("already configured");
                                RestartBiometricService();
                                return 0;
                            }
                        }
                    }
                }
                int next = 0;
                // next is one past the highest numeric subkey name, and non-numeric names are
                // ignored. For example, 0, 1 and 3 give 4.
                foreach (string n in names) { int v; if (int.TryParse(n, out v) && v >= next) next = v + 1; }

                using (RegistryKey proto = k.OpenSubKey("0"))
                using (RegistryKey nk = k.CreateSubKey(next.ToString()))
                {
                    // Every value of configuration 0 is copied as a template, then DatabaseId and
                    // SystemSensor are overridden. With no "0" subkey, only those two are written.
                    if (proto != null)
                        foreach (string vn in proto.GetValueNames())
                            nk.SetValue(vn, proto.GetValue(vn), proto.GetValueKind(vn));
                    // Matches the style of the existing DatabaseId: braces if it starts with "{",
                    // uppercase if it is all uppercase or missing. A lowercase braced current
                    // value gives a lowercase braced GUID.
                    string guidStr = (curDb != null && curDb.StartsWith("{")) ? DbId.ToString("B") : DbId.ToString("D");
                    if (curDb == null || curDb == curDb.ToUpperInvariant()) guidStr = guidStr.ToUpperInvariant();
                    nk.SetValue("DatabaseId", guidStr, RegistryValueKind.String);
                    nk.SetValue("SystemSensor", 0, RegistryValueKind.DWord);
                }
            }

            RestartBiometricService();
            Console.WriteLine("setup ok");
            return 0;
        }

        /// <summary>
        /// Stops the service if it is running and starts it again, waiting up to 20 s for each
        /// state. Any failure, timeouts included, is written to stderr, and setup still reports its
        /// result.
        /// </summary>
        static void RestartBiometricService()
        {
            try
            {
                using (var sc = new System.ServiceProcess.ServiceController("WbioSrvc"))
                {
                    if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                    }
                    sc.Start();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                }
            }
            catch (Exception e) { Console.Error.WriteLine("service restart: " + e.Message); }
        }
    }
}
