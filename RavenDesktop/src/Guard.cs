using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Windows.Forms;

namespace RavenDesktop {
    /// <summary>
    /// The watchdog, a process of its own. On the engine's 64-byte map: 0 heartbeat (long), 16 revoke
    /// flag (int), 20 hotkey flag (int), 24 ready stamp (long). It injects nothing.
    /// </summary>
    internal sealed class Guard : Form {
        private readonly MemoryMappedViewAccessor view;
        private readonly Timer timer = new Timer();
        public Guard(int parentId, string mapName) {
            view = MemoryMappedFile.OpenExisting(mapName).CreateViewAccessor();
            Process parent = Process.GetProcessById(parentId);
            ShowInTaskbar = false;
            // Ctrl+Alt+F10 (MOD_CONTROL | MOD_ALT, VK_F10) is the global stop; the ready stamp follows the flag.
            view.Write(20, Native.RegisterHotKey(Handle, 1, 0x0002 | 0x0001, 0x79) ? 1 : 0);
            view.Write(24, Stopwatch.GetTimestamp());
            timer.Interval = 50; timer.Tick += delegate { if (!Policy.Fresh(Stopwatch.GetTimestamp(), view.ReadInt64(0))) view.Write(16, 1); if (parent.HasExited) Close(); }; timer.Start();
        }
        protected override void SetVisibleCore(bool value) { base.SetVisibleCore(false); }
        protected override void WndProc(ref Message m) { if (m.Msg == 0x0312) view.Write(16, 1); base.WndProc(ref m); }
    }
}
