/*
 * The main window: a row of actions above one right-to-left text view. The scan, the benchmarks,
 * the speed and load tests and the connectivity doctor run off the UI thread and report progress
 * in the status line; each finished result is written into the view, with every verdict coloured
 * by its level. Remote support runs a watchdog timer that steps the session through its stages
 * until it registers, and redraws its view only while that view is on screen. Ctrl+Shift+D writes
 * a diagnostics file to the desktop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BraroTo
{
    /// <summary>
    /// The window holds the current Snapshot. Each view is drawn by clearing the rich text box and
    /// appending coloured runs, so every Show method redraws everything from scratch.
    /// </summary>
    internal class MainForm : Form
    {
        readonly RichTextBox view = new RichTextBox();
        readonly Label status = new Label();
        readonly ComboBox disks = new ComboBox();
        readonly CheckBox allDevices = new CheckBox(), fullEvents = new CheckBox(), publicServer = new CheckBox();
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread every 2 seconds; Watch then moves the
        /// slow checks onto a worker thread.
        /// </summary>
        readonly System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer { Interval = 2000 };
        /// <summary>
        /// Written by worker threads through Log and read on the UI thread, so every access locks
        /// the list itself.
        /// </summary>
        readonly List<string> remoteLog = new List<string>();
        /// <summary>
        /// Starts as an empty Snapshot, so handlers that read it have an object before the first
        /// scan completes.
        /// </summary>
        Snapshot snap = new Snapshot { Time = DateTime.Now };
        /// <summary>
        /// Null when no remote support is running. RemoteStart's completion sets it, and RemoteStop
        /// clears it.
        /// </summary>
        RemoteSession session;
        /// <summary>The last connection diagnosis, for the diagnostics file.</summary>
        ConnDiag diag;
        /// <summary>
        /// Set by Job on the UI thread and cleared only inside the UI callback, so at most one job
        /// runs at a time.
        /// </summary>
        volatile bool busy;
        /// <summary>
        /// Set while a watchdog check thread runs, so a slow check is never overlapped by the next
        /// tick.
        /// </summary>
        bool checking;
        /// <summary>True while the remote-support view is the one on screen; the watchdog redraws only that.</summary>
        bool remoteShown;
        /// <summary>Seconds a stage may stay unregistered before the watchdog moves on.</summary>
        const double StageTimeout = 25;

        public MainForm()
        {
            Text = "TORRAVIO Support " + AppInfo.Version;
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            Font = Theme.Font("R", 10f);
            Size = new Size(1100, 760);
            // Scales the logo to 32×32 for the window icon; if that fails, the default icon stays.
            if (Theme.Logo != null) try { Icon = Icon.FromHandle(new Bitmap(Theme.Logo, 32, 32).GetHicon()); } catch { }

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Surface, Padding = new Padding(6) };
            Button("סריקה", bar, Scan);
            Button("העתק דוח", bar, CopyReport);
            Button("בדיקת מעבד", bar, CpuBenchmark);
            disks.DropDownStyle = ComboBoxStyle.DropDownList; disks.Width = 200;
            bar.Controls.Add(disks);
            Button("בדיקת כונן", bar, DiskBenchmark);
            Button("מהירות אינטרנט", bar, SpeedTestRun);
            Button("בדיקת עומס", bar, LoadTestRun);
            Button("אבחון חיבור", bar, Doctor);
            Button("תמיכה מרחוק", bar, RemoteStart);
            publicServer.Text = "שרת ציבורי"; publicServer.AutoSize = true;
            bar.Controls.Add(publicServer);
            Button("עצור תמיכה", bar, RemoteStop);
            Button("התקנת RustDesk", bar, () => Status(InstallClient()));
            Button("בניית EXE", bar, BuildExe);
            // The lambda reads the snap field at click time, so it always shows the latest scan,
            // not the one present at construction.
            Button("התקנים", bar, () => ShowDevices(snap));
            // Toggling the box redraws the device view at once, replacing whatever view was on
            // screen.
            allDevices.Text = "כל ההתקנים"; allDevices.AutoSize = true; allDevices.CheckedChanged += (o, e) => ShowDevices(snap);
            bar.Controls.Add(allDevices);
            Button("יומן אירועים", bar, () => ShowEvents(snap));
            fullEvents.Text = "רשימה מלאה"; fullEvents.AutoSize = true; fullEvents.CheckedChanged += (o, e) => ShowEvents(snap);
            bar.Controls.Add(fullEvents);

            status.Dock = DockStyle.Bottom; status.Height = 26; status.BackColor = Theme.Inset; status.ForeColor = Theme.Muted;
            view.Dock = DockStyle.Fill; view.ReadOnly = true; view.BorderStyle = BorderStyle.None;
            view.BackColor = Theme.Bg; view.ForeColor = Theme.Text; view.RightToLeft = RightToLeft.Yes;
            // WinForms docks controls in reverse order of addition, so the bar and status line
            // claim their edges first and the view fills what is left.
            Controls.Add(view); Controls.Add(status); Controls.Add(bar);

            watchdog.Tick += (o, e) => Watch();
            KeyPreview = true;
            // KeyPreview lets the form see the shortcut even while the text view has focus.
            KeyDown += (o, e) => { if (e.Control && e.Shift && e.KeyCode == Keys.D) Diagnostics(); };
            // A scan starts automatically when the window first appears.
            Shown += (o, e) => Scan();
            // Stops the remote-support client on close, but only if a session was started.
            FormClosing += (o, e) => { if (session != null) RemoteSupport.Stop(); };
        }

        void Button(string text, Control parent, Action act)
        {
            var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Theme.Inset, ForeColor = Theme.Text };
            b.Click += (o, e) => act();
            parent.Controls.Add(b);
        }

        // ------------------------------------------------------------ background work

        /// <summary>Runs work on a background thread, one job at a time, then done on the UI thread.</summary>
        void Job(string name, Action work, Action done)
        {
            // A second request while a job runs is refused with a status message, not queued.
            if (busy) { Status("עוד בדיקה רצה, יש להמתין."); return; }
            busy = true;
            Status(name + "...");
            new Thread(() =>
            {
                Exception err = null;
                // An exception from the work is caught and shown instead of done running, so a
                // failed job leaves snap and the view untouched.
                try { work(); } catch (Exception ex) { err = ex; }
                // busy is cleared before done runs, and both happen on the UI thread.
                Ui(() => { busy = false; if (err != null) Status(name + ": " + err.Message); else { Status(name + ": הסתיים"); done(); } });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Callbacks arriving after the form's handle is gone are dropped. BeginInvoke is
        /// asynchronous and runs them in the order posted.
        /// </summary>
        void Ui(Action a) { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); }
        void Status(string s) { status.Text = s; }
        /// <summary>Progress text from a worker thread; the UI thread shows the newest only.</summary>
        void Progress(string s) { Ui(() => Status(s)); }

        void Scan()
        {
            // Written by the worker and read in the completion callback, which runs only after the
            // work has finished.
            Snapshot s = null;
            Job("סריקת המחשב", () => s = Collector.Collect(), () =>
            {
                // Test results from earlier runs stay with the new scan.
                s.CpuBench = snap.CpuBench; s.DiskBench = snap.DiskBench; s.Speed = snap.Speed; s.Load = snap.Load;
                // Only a successful scan replaces the snapshot.
                snap = s;
                disks.Items.Clear();
                foreach (var d in s.Disks) disks.Items.Add(d.Model + (d.IsSystem ? " (מערכת)" : ""));
                // FindIndex returns -1 when no disk is marked as the system disk, so Math.Max
                // selects the first disk instead.
                int sys = s.Disks.FindIndex(d => d.IsSystem);
                // The list is filled in s.Disks order, so DiskBenchmark can use the selected index
                // directly against snap.Disks.
                if (disks.Items.Count > 0) disks.SelectedIndex = Math.Max(0, sys);
                ShowScan(s);
            });
        }

        void CopyReport()
        {
            // Clipboard failures, such as the clipboard being held elsewhere, end up in the status
            // line.
            try { Clipboard.SetText(Present.TextReport(snap)); Status("הדוח הועתק."); }
            catch (Exception ex) { Status("ההעתקה נכשלה: " + ex.Message); }
        }

        void CpuBenchmark()
        {
            // Created on the UI thread and filled by the worker; the progress callback reads Phase
            // while the run is still going.
            var b = new CpuBench();
            Job("בדיקת מעבד", () => CpuBencher.Run(b, () => Progress("בדיקת מעבד: שלב " + b.Phase + ", " + b.PhaseElapsed.ToString("0.0") + " ש'")),
                () => { snap.CpuBench = b; Result("ביצועי מעבד", CpuBencher.Verdict(b), b.Level, Present.CpuBenchStats(b), b.Notes); });
        }

        void DiskBenchmark()
        {
            int i = disks.SelectedIndex;
            // An index of -1 or one past the list falls back to the system disk. That may still be
            // null, and then the bench keeps its own defaults.
            DiskData disk = i >= 0 && i < snap.Disks.Count ? snap.Disks[i] : snap.Disks.FirstOrDefault(d => d.IsSystem);
            var b = new DiskBench();
            if (disk != null) { b.IsSsd = disk.IsSsd; b.IsNvme = disk.IsNvme; }
            Job("בדיקת כונן", () => DiskBencher.Run(b, () => Progress("בדיקת כונן: שלב " + b.Phase + ", " + Present.MBps(b.CurrentMBps))),
                () => { snap.DiskBench = b; Result("מהירות כונן " + b.Volume, DiskBencher.Verdict(b), b.Level, Present.DiskBenchStats(b), b.Notes); });
        }

        void SpeedTestRun()
        {
            var t = new SpeedTest();
            Job("בדיקת מהירות", () => SpeedTester.Run(t, () => Progress("בדיקת מהירות: שלב " + t.Phase + ", " + Present.Mbps(t.CurrentMbps))),
                () => { snap.Speed = t; Result("בדיקת מהירות", SpeedTester.Verdict(t), t.Level, Present.SpeedStats(t), t.Notes); });
        }

        void LoadTestRun()
        {
            var t = new LoadTest();
            Job("בדיקת עומס", () => LoadTester.Run(t, () => Progress("בדיקת עומס: " + t.Elapsed.ToString("0") + " מתוך " + t.Total.ToString("0") + " ש'")),
                () => { snap.Load = t; Result("בדיקת עומס למעבד", LoadTester.Verdict(t), t.Level, Present.LoadStats(t), t.Notes); });
        }

        void Doctor()
        {
            ConnDiag d = null;
            // The session field is read when the worker starts, so a session started or stopped
            // during the diagnosis is not seen by it.
            Job("אבחון חיבור", () => d = ConnDoctor.Run(RemoteSupport.Config.Host, session), () =>
            {
                // Kept for the diagnostics file even after another view replaces this one.
                diag = d;
                Clear();
                Header("אבחון חיבור", d.Short, d.Level);
                Write(d.Text(), Theme.Text);
            });
        }

        // ------------------------------------------------------------ remote support

        void Log(string line) { lock (remoteLog) remoteLog.Add(DateTime.Now.ToString("HH:mm:ss") + " " + line); }

        void RemoteStart()
        {
            // While a session is active, the button only shows its view instead of starting
            // another.
            if (session != null && session.Active) { ShowRemote(); return; }
            RemoteSession s = null;
            // The checkbox is read on the UI thread before the worker starts.
            bool preferPublic = publicServer.Checked;
            Job("תמיכה מרחוק", () =>
            {
                // When an installed service executable is found, the session attaches to it;
                // otherwise a session is started with the public-server preference.
                string exe = RemoteSupport.InstalledServiceExe();
                s = exe.Length > 0 ? RemoteSupport.StartInstalled(exe, Log) : RemoteSupport.Start(Log, preferPublic);
            }, () => { session = s; watchdog.Start(); ShowRemote(); });
        }

        void RemoteStop()
        {
            // Stopping the timer first means no new check starts. A check already running
            // finishes, and its callback skips the redraw because session no longer matches.
            watchdog.Stop();
            if (session == null) { Status("אין תמיכה מרחוק פעילה."); return; }
            RemoteSupport.Stop();
            // Marked inactive before ShowRemote so the view shows it as stopped; the field is
            // cleared only afterwards.
            session.Active = false;
            Log("support stopped");
            ShowRemote();
            session = null;
        }

        /// <summary>
        /// Every tick checks off the UI thread whether the client registered; a stage that reports
        /// a rendezvous error, or stays unregistered too long, moves on to the next one.
        /// </summary>
        void Watch()
        {
            // A local copy, so the worker thread handles one session even if the field changes
            // meanwhile.
            var s = session;
            // Nothing is polled when there is no session, it is inactive, a check is already
            // running, or it is the AnyDesk kind.
            if (s == null || !s.Active || checking || s.AnyDesk) return;
            checking = true;
            new Thread(() =>
            {
                try
                {
                    // For an installed client, only the ID is fetched; having a non-empty ID
                    // counts as registered.
                    if (s.Installed) { if (s.Id.Length == 0) s.Id = RemoteSupport.InstalledId(Log); s.Registered = s.Id.Length > 0; }
                    else if (!s.Registered)
                    {
                        s.Registered = RemoteSupport.Registered(s);
                        // The lookup is given the stage start time less five seconds.
                        if (s.Id.Length == 0) s.Id = RemoteSupport.ReadId(Log, s.Started.AddSeconds(-5));
                        // Moves to the next stage on a reported rendezvous error or once 25
                        // seconds pass without registration.
                        if (!s.Registered && (RemoteSupport.RegistrationError(s) || (DateTime.Now - s.Started).TotalSeconds > StageTimeout))
                            RemoteSupport.Advance(s, Log);
                        if (s.Registered) Log("registered on " + s.Stage);
                    }
                }
                catch (Exception ex) { Log("watchdog: " + ex.Message); }
                // checking is cleared on the UI thread. The view is redrawn only if this is still
                // the current session and its view is on screen.
                Ui(() => { checking = false; if (session == s && remoteShown) ShowRemote(); });
            }) { IsBackground = true }.Start();
        }

        void ShowRemote()
        {
            var s = session;
            Clear();
            // Set after Clear, because Clear resets it.
            remoteShown = true;
            if (s == null) { Header("תמיכה מרחוק", "לא פעילה", Level.Unknown); return; }
            // Inactive is Unknown, registered or AnyDesk is Good, and a session still connecting
            // is Warn.
            Level lv = !s.Active ? Level.Unknown : s.Registered || s.AnyDesk ? Level.Good : Level.Warn;
            Header("תמיכה מרחוק", !s.Active ? "הופסקה" : s.Registered ? "מוכן לחיבור" : s.AnyDesk ? "AnyDesk" : "מתחבר לשרת", lv);
            Pair("מזהה", s.Id.Length > 0 ? s.Id : "—");
            Pair("סיסמה", s.Password.Length > 0 ? s.Password : "—");
            Pair("שרת", s.Server);
            string progress = RemoteSupport.StageProgress(s);
            if (progress.Length > 0) Pair("שלב", progress);
            if (s.Note.Length > 0) Write(s.Note + "\n", Theme.Warn);
            Write("\n", Theme.Text);
            // Shows only the newest 30 lines under the lock; with 45 lines, the first 15 are
            // skipped.
            lock (remoteLog) foreach (string l in remoteLog.Skip(Math.Max(0, remoteLog.Count - 30))) Write(l + "\n", Theme.Muted);
        }

        /// <summary>
        /// Starts the client's own installer, unless RustDesk already runs from another path.
        /// Returns the message to show.
        /// </summary>
        internal static string InstallClient()
        {
            // Returns a message without starting anything when the client already runs from
            // another path.
            if (RemoteSupport.InstalledElsewhere()) return "RustDesk כבר פועל במחשב הזה מנתיב אחר.";
            try
            {
                string exe = RemoteSupport.ExtractForInstall();
                // Runs the extracted executable with --install in its own folder. Any failure is
                // returned as the message.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--install") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
                return "התקנת RustDesk הופעלה: " + exe;
            }
            catch (Exception ex) { return "התקנת RustDesk נכשלה: " + ex.Message; }
        }

        void Diagnostics()
        {
            // Save errors are shown in the status line instead of propagating.
            try { Status("קובץ האבחון נשמר: " + SaveDiagnostics(snap, diag, session, remoteLog)); }
            catch (Exception ex) { Status("שמירת קובץ האבחון נכשלה: " + ex.Message); }
        }

        /// <summary>
        /// Writes the diagnostics file (Ctrl+Shift+D) on the desktop, named with the date and time:
        /// the scan report and its log, the last connection diagnosis, the remote-support session
        /// with its log, and RustDesk's processes and log tail. Returns the file's path.
        /// </summary>
        internal static string SaveDiagnostics(Snapshot snap, ConnDiag diag, RemoteSession s, List<string> log)
        {
            var sb = new StringBuilder();
            sb.AppendLine(Present.TextReport(snap));
            sb.AppendLine("=== Scan log ===").AppendLine(LicenseReader.Diag.ToString());
            if (diag != null) sb.AppendLine("=== Connection diagnosis ===").AppendLine(diag.Text());
            sb.AppendLine("=== Remote support ===");
            if (s != null)
            {
                sb.AppendLine("stage=" + s.Stage + " id=" + s.Id + " server=" + s.Server + " note=" + s.Note);
                sb.AppendLine("active=" + s.Active + " registered=" + s.Registered + " private=" + s.Private + " installed=" + s.Installed + " anydesk=" + s.AnyDesk +
                    " headless=" + s.Headless + " failedover=" + s.FailedOver + " torravioreachable=" + s.TorravioReachable + " passwordaccepted=" + s.PasswordAccepted + " idslow=" + s.IdSlow);
                DateTime? mediator = RemoteSupport.MediatorStart(s);
                sb.AppendLine("rendezvous mediator started: " + (mediator.HasValue ? mediator.Value.ToString("HH:mm:ss") : "no"));
            }
            // Locks the same list that Log uses, so lines added by running threads cannot break
            // the enumeration.
            lock (log) foreach (string l in log) sb.AppendLine(l);
            sb.AppendLine("RustDesk processes:" + RemoteSupport.Processes());
            sb.AppendLine("RustDesk installed elsewhere: " + RemoteSupport.InstalledElsewhere());
            sb.Append(RemoteSupport.LogTail());
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Creating an existing folder does nothing, so this only matters when the desktop
            // folder is missing.
            Directory.CreateDirectory(dir);
            // The name has one-second resolution.
            string path = Path.Combine(dir, "TORRAVIO-diagnostics-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".txt");
            // Encoding.UTF8 writes a byte-order mark ahead of the text.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }

        void BuildExe()
        {
            // The dialog is modal and disposed when the using block ends.
            using (var f = new Form { Text = "בניית EXE מוגדר", RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, Size = new Size(520, 300), BackColor = Theme.Surface, ForeColor = Theme.Text, StartPosition = FormStartPosition.CenterParent })
            {
                var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
                // Each call adds a label and a text box, filling one row of the two-column grid.
                Func<string, string, TextBox> field = (label, value) =>
                {
                    grid.Controls.Add(new Label { Text = label, AutoSize = true });
                    var t = new TextBox { Text = value, Width = 320 };
                    grid.Controls.Add(t);
                    return t;
                };
                // Host and key are prefilled from the current configuration; client file and app
                // name start empty.
                TextBox host = field("שרת", RemoteSupport.Config.Host), key = field("מפתח", RemoteSupport.Config.Key),
                    client = field("קובץ הלקוח (לא חובה)", ""), app = field("שם האפליקציה", "");
                var ok = new Button { Text = "בנה", DialogResult = DialogResult.OK, AutoSize = true };
                grid.Controls.Add(ok);
                f.Controls.Add(grid);
                f.AcceptButton = ok;
                // Cancelling or closing the dialog returns without building.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                Status(BuildConfigured(host.Text, key.Text, client.Text, app.Text));
            }
        }

        /// <summary>Writes the configured copy next to this program and returns the message to show.</summary>
        internal static string BuildConfigured(string host, string key, string client, string app)
        {
            // Checks run in order: host, then key, then the optional client file, which is checked
            // only when given.
            if (host.Trim().Length == 0) return "יש להזין כתובת שרת.";
            if (key.Trim().Length == 0) return "יש להזין את מפתח השרת.";
            if (client.Length > 0 && !File.Exists(client)) return "קובץ הלקוח לא נמצא: " + client;
            // The copy is based on the running assembly's path, and any exception text becomes the
            // message.
            try { return "נוצר: " + RemoteSupport.WriteConfigured(System.Reflection.Assembly.GetExecutingAssembly().Location, host, key, client, app, null); }
            catch (Exception ex) { return ex.Message; }
        }

        // ------------------------------------------------------------ views

        void ShowDevices(Snapshot s)
        {
            Clear();
            Header("מנהל ההתקנים", s.Devices.Items.Count + " התקנים, " + s.Devices.Problems.Count() + " עם בעיה", s.Devices.Level);
            foreach (var p in s.Devices.Problems) Write("! " + p.Name + ": " + DeviceReader.ErrorText(p.Code) + "\n", Theme.Bad);
            foreach (var n in s.Devices.Notes) NoteLine(n);
            // The checkbox decides whether every device or only the default grouping is listed.
            foreach (var g in Present.DeviceGroups(s.Devices, allDevices.Checked))
            {
                Write(g.Key + "\n", Theme.Accent);
                foreach (string item in g.Value) Write("    " + item + "\n", Theme.Text);
            }
        }

        void ShowEvents(Snapshot s)
        {
            Clear();
            // With no event data, only a header saying the log was not read is shown.
            if (s.Events == null) { Header("יומן אירועים", "לא נקרא", Level.Unknown); return; }
            Level lv;
            string verdict = Present.EventVerdict(s.Events, out lv);
            Header("יומן אירועים", verdict, lv);
            foreach (var kv in Present.EventStats(s.Events)) Pair(kv.Key, kv.Value);
            // The checkbox chooses the full list over the short one; the CPU name is passed along.
            foreach (var n in Present.EventNotes(s.Events, fullEvents.Checked, s.Cpu.Name)) NoteLine(n);
        }

        void ShowScan(Snapshot s)
        {
            Clear();
            Header(s.Sys.Display.Length > 0 ? s.Sys.Display : "המחשב", s.Sys.Serial, Level.Unknown);
            if (s.Error.Length > 0) Write(s.Error + "\n", Theme.Bad);
            // Four status rows, each coloured by its tone mapped to a level.
            foreach (var st in new[] { s.Windows, s.Office, s.BitLocker, s.Warranty })
                Header(st.Label, st.Value + (st.Detail.Length > 0 ? " (" + st.Detail + ")" : ""), ToneLevel(st.Tone));
            foreach (var n in s.StatusNotes) NoteLine(n);

            for (int i = 0; i < s.Batteries.Count; i++)
            {
                var b = s.Batteries[i];
                // The percentage is appended only when health is known (non-negative).
                Header("סוללה " + Present.BatterySubtitle(b), Present.BatteryVerdict(b) + (b.HealthPct >= 0 ? " (" + Math.Round(b.HealthPct) + "%)" : ""), b.Level);
                Section(Present.BatteryStats(b, s.Sys), b.Notes);
            }
            foreach (var d in s.Disks)
            {
                Header(d.Model + " (" + Present.Kind(d) + ", " + Present.Size(d.SizeBytes) + ")", Present.DiskVerdict(d), d.Level);
                // A known life value is shown as a pair; otherwise a muted explanation takes its
                // place.
                if (d.LifeRemaining >= 0) Pair("חיים נותרים", d.LifeRemaining + "% " + Present.LifeSource(d));
                else Write(Present.NoLifeMessage(d) + "\n", Theme.Muted);
                Section(Present.DiskStats(d), d.Notes);
            }
            // The CPU section appears only when a name was read, and it has no notes.
            if (s.Cpu.Name.Length > 0)
            {
                Header(s.Cpu.Name, string.Join(", ", Present.CpuChips(s.Cpu)), Level.Unknown);
                foreach (string l in new[] { Present.CpuThreadsLine(s.Cpu), Present.CpuSplitLine(s.Cpu) }) if (l.Length > 0) Write(l + "\n", Theme.Muted);
                Section(Present.CpuStats(s.Cpu), new List<Note>());
            }
            if (s.Mem.TotalMB > 0)
            {
                Header("זיכרון " + Present.GB(s.Mem.TotalMB), Present.MemSubLine(s.Mem) + " " + string.Join(", ", Present.MemChips(s.Mem)), s.Mem.Level);
                Section(Present.MemStats(s.Mem), s.Mem.Notes);
            }
            foreach (var g in s.Gpus)
            {
                // When GpuVerdict returns null, the GPU's chips are shown as the verdict instead.
                Header(g.Name, Present.GpuVerdict(g) ?? string.Join(", ", Present.GpuChips(g)), g.Level);
                Section(Present.GpuStats(g), g.Notes);
            }
            Header("לוח אם " + s.Board.Display, "", s.Board.Level);
            Section(Present.BoardStats(s.Board), s.Board.Notes);
            if (s.Security != null)
            {
                Level lv;
                Header("אנטי-וירוס", Present.SecurityVerdict(s.Security, out lv), lv);
                Section(Present.SecurityStats(s.Security), s.Security.Notes);
            }
            if (s.Filter != null)
            {
                Header("סינון אינטרנט", s.Filter.Provider.Length > 0 ? s.Filter.Provider : "לא זוהה סינון", Level.Unknown);
                Section(Present.FilterStats(s.Filter), s.Filter.Notes);
            }
            foreach (var n in s.Nets)
            {
                Header(n.Name + " (" + string.Join(", ", Present.NetChips(n)) + ")", Present.NetVerdict(n), n.Level);
                Section(Present.NetStats(n), n.Notes);
            }
            // Only the device summary appears here; the full list has its own view.
            Header("מנהל ההתקנים", s.Devices.Items.Count + " התקנים, " + s.Devices.Problems.Count() + " עם בעיה", s.Devices.Level);
            if (s.Events != null)
            {
                Level lv;
                Header("יומן אירועים", Present.EventVerdict(s.Events, out lv), lv);
                // The scan view always uses the short event list.
                Section(Present.EventStats(s.Events), Present.EventNotes(s.Events, false, s.Cpu.Name));
            }
            // After everything is appended, the view scrolls back to the top.
            view.SelectionStart = 0; view.ScrollToCaret();
        }

        /// <summary>
        /// Any tone other than Good, Warn or Bad maps to Unknown.
        /// </summary>
        static Level ToneLevel(Tone t) { return t == Tone.Good ? Level.Good : t == Tone.Warn ? Level.Warn : t == Tone.Bad ? Level.Bad : Level.Unknown; }

        void Result(string title, string verdict, Level lv, List<KeyValuePair<string, string>> stats, List<Note> notes)
        {
            Clear();
            Header(title, verdict, lv);
            Section(stats, notes);
        }

        /// <summary>
        /// Resetting remoteShown here means showing any other view stops the watchdog redraws.
        /// </summary>
        void Clear() { view.Clear(); remoteShown = false; }

        void Write(string text, Color c)
        {
            // Moves to the end with an empty selection, so the colour applies only to the appended
            // text.
            view.SelectionStart = view.TextLength; view.SelectionLength = 0;
            view.SelectionColor = c;
            view.AppendText(text);
        }

        void Header(string title, string verdict, Level lv)
        {
            view.SelectionStart = view.TextLength;
            view.SelectionFont = Theme.Font("B", 11f);
            // The colon appears only when there is a verdict; the verdict itself is coloured by
            // level.
            Write("\n" + title + (verdict.Length > 0 ? ": " : ""), Theme.Text);
            view.SelectionFont = Theme.Font("B", 11f);
            Write(verdict + "\n", Theme.Of(lv));
            // Restores the regular 10-point font so the lines after a header are not bold.
            view.SelectionFont = Theme.Font("R", 10f);
        }

        /// <summary>
        /// An empty key writes the value alone, indented.
        /// </summary>
        void Pair(string k, string v) { Write("    " + (k.Length > 0 ? k + ": " : "") + v + "\n", Theme.Text); }

        /// <summary>
        /// Informational notes get a dash and all others an exclamation mark, each coloured by its
        /// level.
        /// </summary>
        void NoteLine(Note n) { Write("  " + (n.Level == Level.Unknown ? "- " : "! ") + n.Text + "\n", Theme.Of(n.Level)); }

        void Section(List<KeyValuePair<string, string>> stats, List<Note> notes)
        {
            foreach (var kv in stats) Pair(kv.Key, kv.Value);
            foreach (var n in notes) NoteLine(n);
        }
    }
}
