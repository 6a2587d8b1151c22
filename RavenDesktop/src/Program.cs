using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;

namespace RavenDesktop {
    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            // Keep Windows logical coordinates identical to physical screen coordinates.
            try { if (!Native.SetProcessDpiAwarenessContext((IntPtr)(-4))) Native.SetProcessDPIAware(); }
            catch (EntryPointNotFoundException) { Native.SetProcessDPIAware(); }
            if (args.Length > 0 && args[0] == "--self-test") {
                var p = new Dictionary<string, object> { {"action","key"}, {"x",0.5}, {"y",0.5}, {"key","W"}, {"amount",0} };
                if (!Policy.Valid(p)) Environment.Exit(1);
                p["key"] = "WIN"; if (Policy.Valid(p)) Environment.Exit(2);
                p["key"] = "W"; p["x"] = 2; if (Policy.Valid(p)) Environment.Exit(3);
                // A stamp one tick after the counter's origin must be treated as stale.
                if (Policy.Fresh(Stopwatch.GetTimestamp(), 1L)) Environment.Exit(4);
                // Text with a newline, or longer than 80 characters, must be rejected.
                if (!Policy.TextValid("macchina rossa, caff?") || Policy.TextValid("x\n") || Policy.TextValid(new string('a', 81))) Environment.Exit(5);
                long now = Stopwatch.GetTimestamp();
                // A refresh is expected only when both values match and are under 61 seconds old.
                if (!Policy.Refreshable(now, now - 10L * Stopwatch.Frequency, "same", "same") ||
                    Policy.Refreshable(now, now - 10L * Stopwatch.Frequency, "old", "changed") ||
                    Policy.Refreshable(now, now - 61L * Stopwatch.Frequency, "same", "same")) Environment.Exit(6);
                string name = "Local\\RavenDesktop-Test-" + Guid.NewGuid().ToString("N");
                using (var map = MemoryMappedFile.CreateNew(name, 64L))
                using (var view = map.CreateViewAccessor()) {
                    view.Write(0, Stopwatch.GetTimestamp());
                    // The watchdog receives this process's ID and the shared map name, in that
                    // order.
                    var psi = new ProcessStartInfo(Application.ExecutablePath, "--watchdog " + Process.GetCurrentProcess().Id + " " + name) {
                        UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (var watchdogProcess = Process.Start(psi)) {
                        try {
                            // Polls for at most 50 × 20 ms = 1 s until the watchdog writes a
                            // nonzero value at offset 24. Only then is offset 20 read.
                            for (int attempt = 0; attempt < 50 && view.ReadInt64(24) == 0; attempt++) Thread.Sleep(20);
                            if (view.ReadInt32(20) != 1) throw new Exception("Hotkey non disponibile nel collaudo.");
                            // Back-dating the heartbeat by 3 seconds makes it look missed to the
                            // watchdog. The 200 ms pause gives the watchdog time to set the revoke
                            // flag at offset 16.
                            view.Write(0, Stopwatch.GetTimestamp() - 3L * Stopwatch.Frequency);
                            Thread.Sleep(200);
                            if (view.ReadInt32(16) != 1) throw new Exception("Watchdog non ha revocato il controllo.");
                        } finally {
                            // The child is killed in finally so a failed check never leaves a
                            // watchdog running after the test exits.
                            if (!watchdogProcess.HasExited) watchdogProcess.Kill();
                            watchdogProcess.WaitForExit(2000);
                        }
                    }
                }
                File.WriteAllText(args.Length > 1 ? args[1] : "desktop-self-test.txt", "PASS: input allowlist, bounds, freshness, global hotkey registration, separate watchdog revokes on missed heartbeat. No input injected.");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 3 && args[0] == "--watchdog") {
                // The watchdog runs its own message loop, so it can outlive a hung engine process.
                Application.Run(new Guard(int.Parse(args[1]), args[2]));
                return;
            }
            if (args.Length == 2 && args[0] == "--status-preview") {
                using (StatusWindow window = StatusWindow.Create()) {
                    if (window == null) return;
                    // Zero opacity keeps the preview invisible. DoEvents lets layout and painting
                    // finish before the capture.
                    window.Opacity = 0; window.ShowInTaskbar = false; window.Show(); Application.DoEvents();
                    using (Bitmap image = new Bitmap(window.Width, window.Height)) {
                        window.DrawToBitmap(image, new Rectangle(Point.Empty, window.Size));
                        image.Save(args[1], ImageFormat.Png);
                    }
                    window.Close();
                }
                return;
            }
            // Once a shutdown has been requested, later launches exit without starting anything.
            if (DesktopIpc.ShuttingDown()) return;
            string expectedOrigin = "chrome-extension://" + File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "extension-id.txt")).Trim() + "/";
            // Chrome passes the calling extension's origin as the first argument. Only an exact
            // match starts the engine. Any other launch just opens the dashboard.
            if (args.Length < 1 || args[0] != expectedOrigin) {
                using (var dashboard = StatusWindow.Create()) if (dashboard != null) Application.Run(dashboard);
                return;
            }
            // This mutex is the per-user single-instance lock for the engine. It is released in
            // finally even if the form throws.
            using (var instance = new Mutex(false, DesktopIpc.Prefix + "Engine")) {
                if (!DesktopIpc.Acquire(instance)) {
                    DesktopIpc.Signal("ShowDashboard");
                    DesktopIpc.Error("Raven Desktop è già attivo: una sola istanza operativa è consentita. Usa la scheda Chrome già collegata.");
                    return;
                }
                try {
                    var form = new Host(expectedOrigin);
                    if (args.Contains("--diagnostic")) form.DiagnosticMode();
                    Application.Run(form);
                } finally { instance.ReleaseMutex(); }
            }
        }
    }
    internal static class DesktopIpc {
        /// <summary>
        /// The user's SID is part of every name, so mutexes, events and maps are shared only
        /// between processes of the same user session.
        /// </summary>
        public static readonly string Prefix = "Local\\RavenDesktop-" + new Func<string>(() => { try { return WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { return Environment.UserName; } })() + "-";
        public static bool Acquire(Mutex mutex) {
            // An abandoned mutex still passes ownership to this wait, so the call counts as
            // acquired.
            try { return mutex.WaitOne(0); } catch (AbandonedMutexException) { return true; }
        }
        /// <summary>
        /// This does nothing when no process has created the event yet.
        /// </summary>
        public static void Signal(string name) {
            try { using (EventWaitHandle handle = EventWaitHandle.OpenExisting(Prefix + name)) handle.Set(); }
            catch (WaitHandleCannotBeOpenedException) { }
        }
        public static bool ShuttingDown() {
            try { using (EventWaitHandle handle = EventWaitHandle.OpenExisting(Prefix + "Shutdown")) return handle.WaitOne(0); }
            catch (WaitHandleCannotBeOpenedException) { return false; }
        }
        public static void Error(string message) {
            // This uses native messaging framing: a 4-byte length in native byte order, followed
            // by the UTF-8 JSON body.
            byte[] bytes = Encoding.UTF8.GetBytes(JsonFields.Serializer().Serialize(new Pair<string, string>("error", message)));
            using (Stream output = Console.OpenStandardOutput()) { output.Write(BitConverter.GetBytes(bytes.Length), 0, 4); output.Write(bytes, 0, bytes.Length); output.Flush(); }
        }
    }
    internal sealed class StatusWindow : Form {
        private Mutex lease;
        private EventWaitHandle showSignal, shutdownRequest;
        private long shutdownAt;
        private static Label Row() { return new Label { AutoSize = false, Width = 405, Height = 30, ForeColor = Color.Gainsboro }; }
        public static StatusWindow Create() {
            Mutex mutex = new Mutex(false, DesktopIpc.Prefix + "Dashboard");
            // A second dashboard does not open. It brings the existing one forward instead, so
            // callers must handle null.
            if (!DesktopIpc.Acquire(mutex)) { mutex.Dispose(); DesktopIpc.Signal("ShowDashboard"); return null; }
            return new StatusWindow(mutex);
        }
        private readonly Label program = Row(), instance = Row(), extension = Row(), raven = Row(), operation = Row(), safety = Row();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private StatusWindow(Mutex mutex) {
            lease = mutex;
            Text = "Raven Desktop 0.1.4 · Stato"; ClientSize = new Size(440, 390);
            StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            BackColor = Color.FromArgb(16, 27, 38); Font = new Font("Segoe UI", 10f);
            FlowLayoutPanel rootPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), FlowDirection = FlowDirection.TopDown, WrapContents = false };
            Controls.Add(rootPanel);
            rootPanel.Controls.Add(new Label { Text = "RAVEN DESKTOP · 0.1.4", Font = new Font("Segoe UI", 14f, FontStyle.Bold), ForeColor = Color.White, Width = 410, Height = 38 });
            foreach (Label row in new[] { program, instance, extension, raven, operation, safety }) rootPanel.Controls.Add(row);
            FlowLayoutPanel actionRow = new FlowLayoutPanel { Width = 410, Height = 43 };
            rootPanel.Controls.Add(actionRow);
            Button(actionRow, "Apri sito", delegate { Process.Start(new ProcessStartInfo("https://site.example") { UseShellExecute = true }); });
            Button(actionRow, "Impostazioni", delegate { DesktopIpc.Signal("OpenSettings"); });
            Button(actionRow, "STOP", delegate { DesktopIpc.Signal("EmergencyStop"); });
            FlowLayoutPanel utilityRow = new FlowLayoutPanel { Width = 410, Height = 43 };
            rootPanel.Controls.Add(utilityRow); Button(utilityRow, "Stop e chiudi", delegate {
                DesktopIpc.Signal("EmergencyStop");
                // Passing true and also calling Set leaves the event signalled even if another
                // process already created it unset. The event is manual-reset, so ShuttingDown
                // checks do not clear it.
                shutdownRequest = new EventWaitHandle(true, EventResetMode.ManualReset, DesktopIpc.Prefix + "Shutdown");
                shutdownRequest.Set(); shutdownAt = Stopwatch.GetTimestamp();
            });
            Button(utilityRow, "Disinstalla", delegate { string uninstall = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RavenDesktopSetup.exe"); if (!File.Exists(uninstall)) throw new Exception("Apri il programma installato dal menu Start per disinstallarlo."); Process.Start(new ProcessStartInfo(uninstall, "--uninstall-launch") { UseShellExecute = true }); });
            rootPanel.Controls.Add(new Label { Text = "Ctrl+Alt+F10: stop globale. La finestra di stato non avvia l’AI.", ForeColor = Color.Silver, Width = 410, Height = 38 });
            // Auto-reset means each ShowDashboard signal restores the window exactly once.
            showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, DesktopIpc.Prefix + "ShowDashboard");
            // Only the window that asked for shutdown waits 1500 ms, counted by converting
            // Stopwatch ticks to milliseconds, before it signals the stop again and closes. Every
            // other status window closes on its next tick. A pending show request is consumed once
            // per tick.
            timer.Interval = 500; timer.Tick += (object s, EventArgs e) => { if (DesktopIpc.ShuttingDown()) { if (shutdownRequest != null && (Stopwatch.GetTimestamp() - shutdownAt) * 1000L / Stopwatch.Frequency < 1500L) return; DesktopIpc.Signal("EmergencyStop"); Close(); return; } if (showSignal.WaitOne(0)) { Show(); WindowState = FormWindowState.Normal; Activate(); } RefreshStatus(); }; timer.Start();
            RefreshStatus();
        }
        private void Button(FlowLayoutPanel p, string text, Action action) {
            Button button = new Button { Text = text, Width = 126, Height = 34, BackColor = Color.FromArgb(40, 60, 75), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            button.Click += delegate { try { action(); } catch (Exception error) { MessageBox.Show(error.Message, "Raven Desktop"); } };
            p.Controls.Add(button);
        }
        private static void Display(Label label, string text, bool good) { label.Text = text; label.ForeColor = good ? Color.LightGreen : Color.Khaki; }
        private void RefreshStatus() {
            Dictionary<string, object> snapshot = null;
            try {
                using (var map = MemoryMappedFile.OpenExisting(DesktopIpc.Prefix + "Status", MemoryMappedFileRights.Read))
                using (var view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read)) {
                    // The generation works as a sequence counter. An odd value means a write is in
                    // progress. Only 1 to 3499 bytes are accepted.
                    int generation = view.ReadInt32(0), length = view.ReadInt32(4);
                    if ((generation & 1) == 0 && length > 0 && length < 3500) {
                        byte[] bytes = new byte[length]; view.ReadArray(8, bytes, 0, length);
                        // Reading the generation again after the copy drops a snapshot that was
                        // overwritten while it was being read.
                        if (generation == view.ReadInt32(0)) snapshot = JsonFields.Serializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
                    }
                }
            } catch { }
            bool alive = snapshot != null && Policy.Fresh(Stopwatch.GetTimestamp(), Convert.ToInt64(snapshot["stamp"]));
            Display(program, alive ? "Programma: in esecuzione · PID " + JsonFields.GetString(snapshot, "pid") : "Programma: fermo o non risponde", alive);
            Display(instance, alive ? "Motore operativo: 1 · avvii duplicati bloccati" : "Motore operativo: nessuno disponibile", alive);
            Display(extension, "Estensione Chrome: " + (alive ? JsonFields.GetString(snapshot, "extension") : "non collegata"), alive && JsonFields.GetString(snapshot, "extension") == "collegata");
            string ravenState = alive ? JsonFields.GetString(snapshot, "raven") : "non verificato";
            Display(raven, "Raven: " + ravenState, ravenState == "online" || ravenState == "occupata");
            Display(operation, alive ? JsonFields.GetString(snapshot, "operation") : "Osservazione ferma · controllo disabilitato", alive);
            Display(safety, alive ? JsonFields.GetString(snapshot, "guard") : "Sicurezza: nessun controllo attivo", alive && JsonFields.GetString(snapshot, "guard").StartsWith("Sicurezza: attiva"));
        }
        /// <summary>
        /// ReleaseMutex has to run on the thread that acquired the lease in Create.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) { timer.Stop(); showSignal.Dispose(); lease.ReleaseMutex(); lease.Dispose(); base.OnFormClosed(e); }
    }
}
