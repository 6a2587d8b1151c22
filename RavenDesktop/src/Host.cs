using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace RavenDesktop {
    /// <summary>
    /// The engine Chrome starts for the extension. Its form is the settings window that holds the local
    /// consent; it stays hidden until Impostazioni, a command refused for want of consent, or diagnostic
    /// mode shows it.
    /// </summary>
    internal sealed class Host : Form {
        private readonly Stream output = Console.OpenStandardOutput();
        private readonly CheckBox allow = new CheckBox { Text = "Consenti alla pagina Raven di usare mouse e tastiera", ForeColor = Color.White, Width = 410, Height = 50 };
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private readonly EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.AutoReset, DesktopIpc.Prefix + "EmergencyStop"), settings = new EventWaitHandle(false, EventResetMode.AutoReset, DesktopIpc.Prefix + "OpenSettings");
        private readonly MemoryMappedViewAccessor status = MemoryMappedFile.CreateOrOpen(DesktopIpc.Prefix + "Status", 4096L).CreateViewAccessor(), guard = MemoryMappedFile.CreateOrOpen(DesktopIpc.Prefix + "Guard", 64L).CreateViewAccessor();
        private string token, raven = "non verificato";
        private long stamp;
        private readonly int pid = Process.GetCurrentProcess().Id;
        private bool visible, connected, observing, diagnostic;
        public Host(string origin) {
            Text = "Raven Desktop 0.1.4 · Impostazioni"; ClientSize = new Size(440, 170);
            StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            BackColor = Color.FromArgb(16, 27, 38); Font = new Font("Segoe UI", 10f);
            FlowLayoutPanel rootPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), FlowDirection = FlowDirection.TopDown, WrapContents = false };
            Controls.Add(rootPanel);
            rootPanel.Controls.Add(new Label { Text = "Estensione: " + origin, ForeColor = Color.Silver, Width = 410, Height = 38 });
            rootPanel.Controls.Add(allow);
            rootPanel.Controls.Add(new Label { Text = "Il consenso scade dopo 60 s senza comandi. STOP o Ctrl+Alt+F10 lo revocano.", ForeColor = Color.Silver, Width = 410, Height = 38 });
            // A new token for every consent; the page must present it with each command.
            allow.CheckedChanged += delegate { token = allow.Checked ? Guid.NewGuid().ToString("N") : null; stamp = Stopwatch.GetTimestamp(); Send("consent", token ?? ""); };
            guard.Write(0, Stopwatch.GetTimestamp());
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--watchdog " + pid + " " + DesktopIpc.Prefix + "Guard") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden }).Dispose();
            CreateHandle();
            new Thread(Read) { IsBackground = true }.Start();
            timer.Interval = 250; timer.Tick += delegate { Tick(); }; timer.Start();
        }
        public void DiagnosticMode() { diagnostic = visible = true; }
        protected override void SetVisibleCore(bool value) { base.SetVisibleCore(value && visible); }
        protected override void OnFormClosing(FormClosingEventArgs e) { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } base.OnFormClosing(e); }
        private void ShowSettings() { visible = true; Show(); WindowState = FormWindowState.Normal; Activate(); }
        /// <summary>
        /// Native messaging input: a 4-byte length in native byte order, then a UTF-8 JSON object. The end
        /// of stdin means Chrome closed the port.
        /// </summary>
        private void Read() {
            Stream input = Console.OpenStandardInput();
            for (byte[] head = new byte[4], body; Fill(input, head) && Fill(input, body = new byte[BitConverter.ToInt32(head, 0)]);) {
                try { Dictionary<string, object> message = JsonFields.Serializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)); BeginInvoke((Action)delegate { Receive(message); }); }
                catch (Exception) { Send("error", "Messaggio non valido."); }
            }
            BeginInvoke((Action)delegate { timer.Stop(); Dispose(); });
        }
        internal static bool Fill(Stream input, byte[] buffer) {
            for (int read = 0, count; read < buffer.Length; read += count) if ((count = input.Read(buffer, read, buffer.Length - read)) <= 0) return false;
            return true;
        }
        private void Send(string key, string value) {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonFields.Serializer().Serialize(new Pair<string, string>(key, value)));
            lock (output) { output.Write(BitConverter.GetBytes(bytes.Length), 0, 4); output.Write(bytes, 0, bytes.Length); output.Flush(); }
        }
        private void Receive(Dictionary<string, object> message) {
            connected = true;
            if (message.ContainsKey("raven")) raven = JsonFields.GetString(message, "raven");
            string action = JsonFields.GetString(message, "action");
            if (action == "" && message.ContainsKey("raven")) return;
            try {
                if (action == "observe") { Send("frame", Screenshot()); observing = true; return; }
                if (action == "text" ? !Policy.TextValid(JsonFields.GetString(message, "text")) : !Policy.Valid(message)) throw new Exception("Comando non consentito: " + action);
                long now = Stopwatch.GetTimestamp();
                if (!Policy.Refreshable(now, stamp, token, JsonFields.GetString(message, "consent"))) { ShowSettings(); throw new Exception("Consenso locale mancante o scaduto: abilitalo nella finestra Impostazioni di Raven Desktop."); }
                stamp = now;
                if (!diagnostic) Inject(action, message);
                Send("done", action);
            } catch (Exception error) { Send("error", error.Message); }
        }
        private static string Screenshot() {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            using (Bitmap image = new Bitmap(screen.Width, screen.Height))
            using (MemoryStream jpeg = new MemoryStream()) {
                using (Graphics graphics = Graphics.FromImage(image)) graphics.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
                image.Save(jpeg, ImageFormat.Jpeg);
                return Convert.ToBase64String(jpeg.ToArray());
            }
        }
        private static void Inject(string action, Dictionary<string, object> message) {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            string key = JsonFields.GetString(message, "key");
            if (action == "text") SendKeys.SendWait(Regex.Replace(JsonFields.GetString(message, "text"), @"[+^%~(){}\[\]]", "{$0}"));
            else if (action == "key") SendKeys.SendWait(key.Length == 1 ? key : "{" + key + "}");
            else if (action == "scroll") Native.mouse_event(0x0800, 0, 0, Convert.ToInt32(message["amount"]) * 120, UIntPtr.Zero);
            else {
                Cursor.Position = new Point(screen.X + (int)(Convert.ToDouble(message["x"]) * screen.Width), screen.Y + (int)(Convert.ToDouble(message["y"]) * screen.Height));
                if (action == "click") { Native.mouse_event(0x0002, 0, 0, 0, UIntPtr.Zero); Native.mouse_event(0x0004, 0, 0, 0, UIntPtr.Zero); }
            }
        }
        /// <summary>
        /// Every 250 ms: the watchdog's heartbeat, the stop and settings events, and the status snapshot the
        /// dashboard reads (generation odd while it is written).
        /// </summary>
        private void Tick() {
            if (DesktopIpc.ShuttingDown()) { timer.Stop(); Dispose(); return; }
            long now = Stopwatch.GetTimestamp();
            guard.Write(0, now);
            if (stop.WaitOne(0) | guard.ReadInt32(16) == 1 | (token != null && !Policy.Refreshable(now, stamp, token, token))) { guard.Write(16, 0); allow.Checked = false; }
            if (settings.WaitOne(0)) ShowSettings();
            bool guarded = guard.ReadInt64(24) != 0 && guard.ReadInt32(20) == 1;
            byte[] bytes = Encoding.UTF8.GetBytes(JsonFields.Serializer().Serialize(new Dictionary<string, object> {
                { "stamp", now }, { "pid", pid }, { "extension", connected ? "collegata" : "in attesa" }, { "raven", raven },
                { "operation", (observing ? "Osservazione attiva" : "Osservazione ferma") + (token != null ? " · controllo abilitato" : " · controllo disabilitato") + (diagnostic ? " · diagnostica" : "") },
                { "guard", guarded ? "Sicurezza: attiva · Ctrl+Alt+F10 e watchdog" : "Sicurezza: watchdog non attivo" } }));
            int generation = status.ReadInt32(0) | 1;
            status.Write(0, generation); status.Write(4, bytes.Length); status.WriteArray(8, bytes, 0, bytes.Length); status.Write(0, generation + 1);
        }
    }
}
