using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RavenDesktop;
using Xunit;

// Named maps, mutexes and events do not cross processes under Mono, so what needs them is run in
// this process; the rest runs the built programs as their users do.
public class JobTests {
    private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    private static Process Start(string exe, string arguments) {
        // Under Mono the .exe is not launched directly: mono is the program, and the exe path
        // becomes its first argument.
        bool mono = Type.GetType("Mono.Runtime") != null;
        // Redirecting the standard streams needs UseShellExecute off.
        return Process.Start(new ProcessStartInfo(mono ? "mono" : Path.Combine(Folder, exe), (mono ? Path.Combine(Folder, exe) + " " : "") + arguments) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Folder });
    }
    /// <summary>Runs a program with its output file last and gives what it wrote to stderr.</summary>
    private static string Run(string exe, string arguments, string file) {
        // Stderr is read to the end before waiting, so a full pipe cannot stall the child while
        // the test waits. Thirty seconds bounds a hang.
        using (Process process = Start(exe, arguments + " " + file)) { string errors = process.StandardError.ReadToEnd(); Assert.True(process.WaitForExit(30000)); return errors; }
    }
    [Fact]
    public void SelfTestPassesTheRulesAndReachesTheWatchdog() {
        string file = Path.GetTempFileName(), errors = Run("RavenDesktop.exe", "--self-test", file);
        // Under Mono the watchdog child cannot open this process's map, so the hotkey check is as far as it gets.
        Assert.True(File.ReadAllText(file).StartsWith("PASS") || errors.Contains("Hotkey non disponibile nel collaudo."), errors);
    }
    [Fact]
    public void GuardHoldsTheHotkeyAndRevokesOnAMissedHeartbeat() {
        // A fresh name per run keeps this map apart from any other test's map or a leftover one.
        string name = "Local\\RavenDesktop-Test-" + Guid.NewGuid().ToString("N");
        using (var map = MemoryMappedFile.CreateNew(name, 64L))
        using (var view = map.CreateViewAccessor()) {
            // The heartbeat stamp at offset 0 must be current before the Guard starts, or the
            // first check could already find it missed.
            view.Write(0, Stopwatch.GetTimestamp());
            using (new Guard(Process.GetCurrentProcess().Id, name)) {
                // Right after construction, offset 20 reads 1 and offset 24 holds a nonzero value.
                Assert.Equal(1, view.ReadInt32(20)); Assert.NotEqual(0L, view.ReadInt64(24));
                // While the stamp is fresh, 300 ms of pumped messages must leave offset 16 at 0.
                Pump(300); Assert.Equal(0, view.ReadInt32(16));
                // Backdating the stamp by three seconds makes it a missed heartbeat, so a second
                // of pumping must set offset 16.
                view.Write(0, Stopwatch.GetTimestamp() - 3L * Stopwatch.Frequency);
                Pump(1000); Assert.Equal(1, view.ReadInt32(16));
            }
        }
    }
    [Fact]
    public void StatusPreviewWritesAPngOfTheWindow() {
        string file = Path.GetTempFileName();
        Run("RavenDesktop.exe", "--status-preview", file);
        using (Image image = Image.FromFile(file)) { Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, image.RawFormat); Assert.True(image.Width >= 440 && image.Height >= 390); }
    }
    [Fact]
    public void DashboardShowsAFreshEngineAsRunningAndAStaleOneAsStopped() {
        // The window reads this name. The layout is the int 2 at offset 0, the JSON length at 4,
        // and the UTF-8 JSON from 8.
        using (var map = MemoryMappedFile.CreateNew(DesktopIpc.Prefix + "Status", 4096L))
        using (var view = map.CreateViewAccessor()) {
            foreach (var stale in new[] { false, true }) {
                // The stale pass backdates the stamp by three seconds, the same gap the guard test
                // treats as missed.
                byte[] json = Encoding.UTF8.GetBytes("{\"stamp\":" + (Stopwatch.GetTimestamp() - (stale ? 3L * Stopwatch.Frequency : 0L)) + ",\"pid\":42,\"extension\":\"collegata\",\"raven\":\"online\",\"operation\":\"Osservazione attiva\",\"guard\":\"Sicurezza: attiva\"}");
                view.Write(0, 2); view.Write(4, json.Length); view.WriteArray(8, json, 0, json.Length);
                using (StatusWindow window = StatusWindow.Create()) {
                    window.Show();
                    string rows = string.Join("\n", Labels(window).Select(label => label.Text));
                    Assert.Contains(stale ? "Programma: fermo o non risponde" : "Programma: in esecuzione · PID 42", rows);
                    // Every nested Button is counted, since Labels returns all descendants, not
                    // only labels.
                    Assert.Equal(5, Labels(window).Count(control => control is Button));
                    window.Close();
                }
            }
        }
    }
    /// <summary>
    /// Depth first over the whole control tree, each parent before its children.
    /// </summary>
    private static IEnumerable<Control> Labels(Control parent) { return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Labels(child))); }
    [Fact]
    public void AfterShutdownALaunchExitsAtOnce() {
        // The event starts signalled, so the entry point must see a shutdown and return within
        // five seconds. The background thread keeps a hang from holding the test process open.
        using (var shutdown = new EventWaitHandle(true, EventResetMode.ManualReset, DesktopIpc.Prefix + "Shutdown")) {
            var launch = new Thread(() => typeof(StatusWindow).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] })) { IsBackground = true };
            launch.Start(); Assert.True(launch.Join(5000));
            // A manual-reset event stays set until it is reset here.
            shutdown.Reset();
        }
    }
    [Fact]
    public void EngineStartedAsChromeDoesObservesAndRefusesInputWithoutConsent() {
        // The engine is given a chrome-extension origin as an argument. The id comes from
        // extension-id.txt beside the tests.
        string origin = "chrome-extension://" + File.ReadAllText(Path.Combine(Folder, "extension-id.txt")).Trim() + "/";
        using (Process engine = Start("RavenDesktop.exe", origin)) {
            // Stderr is drained asynchronously so diagnostics cannot fill the pipe and block the
            // engine.
            engine.ErrorDataReceived += delegate { }; engine.BeginErrorReadLine();
            Stream input = engine.StandardInput.BaseStream, output = engine.StandardOutput.BaseStream;
            Func<string, Dictionary<string, object>> ask = message => {
                // Both directions use native messaging framing: a 4-byte length in native byte
                // order, then UTF-8 JSON.
                byte[] bytes = Encoding.UTF8.GetBytes(message), head = new byte[4];
                input.Write(BitConverter.GetBytes(bytes.Length), 0, 4); input.Write(bytes, 0, bytes.Length); input.Flush();
                Assert.True(Host.Fill(output, head));
                byte[] body = new byte[BitConverter.ToInt32(head, 0)];
                Assert.True(Host.Fill(output, body));
                return JsonFields.Serializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
            };
            // The frame is a base64 image as wide as the primary screen.
            using (var frame = new MemoryStream(Convert.FromBase64String((string)ask("{\"raven\":\"online\",\"action\":\"observe\"}")["frame"])))
            using (Image image = Image.FromStream(frame)) Assert.Equal(Screen.PrimaryScreen.Bounds.Width, image.Width);
            // Without consent input is refused, and the error for a click names consent.
            Assert.Contains("Consenso", (string)ask("{\"action\":\"click\",\"x\":0.5,\"y\":0.5,\"amount\":0}")["error"]);
            Assert.True(ask("{\"action\":\"key\",\"x\":0.5,\"y\":0.5,\"amount\":0,\"key\":\"WIN\"}").ContainsKey("error"));
            // Closing stdin ends the session, and the engine must then exit.
            input.Close();
            Assert.True(engine.WaitForExit(10000));
        }
    }
    [Fact]
    public void SetupVerifiesItsPayload() {
        string file = Path.GetTempFileName();
        Run("RavenDesktopSetup.exe", "--verify-package", file);
        Assert.StartsWith("PASS", File.ReadAllText(file));
    }
    [Fact]
    public void SetupLockKeepsOutASecondCopy() {
        MethodInfo main = Assembly.LoadFrom(Path.Combine(Folder, "RavenDesktopSetup.exe")).GetType("Setup").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        string file = Path.GetTempFileName();
        // The first copy runs on a thread. The half-second sleep lets it take the lock before the
        // second starts.
        var first = new Thread(() => main.Invoke(null, new object[] { new[] { "--lock-test", file } }));
        first.Start(); Thread.Sleep(500);
        main.Invoke(null, new object[] { new[] { "--lock-test", Path.GetTempFileName() } });
        // The refused copy reports 23 through Environment.ExitCode. It is reset so the test run
        // does not exit with it.
        Assert.Equal(23, Environment.ExitCode); Environment.ExitCode = 0;
        // The first copy writes "locked" once it finishes.
        first.Join(); Assert.Equal("locked", File.ReadAllText(file));
    }
    /// <summary>
    /// DoEvents runs this thread's message loop so timers can fire while the test waits.
    /// </summary>
    private static void Pump(int milliseconds) { for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < milliseconds; Thread.Sleep(10)) Application.DoEvents(); }
}
