/*
 * Reads and changes the Windows time zone and keeps a one-time backup of the zone that was in
 * effect first, so it can be restored later. ZoneController drives the flow. Initialize reads the
 * current state and loads or creates the backup through BackupStore. Change first reloads the
 * backup, then writes through tzutil; when that fails for a non-administrator, it relaunches this
 * executable elevated with --set-zone, and that process reports back through a temporary JSON
 * file. Every change is re-read to confirm it and is logged, and Restore reapplies the saved zone
 * through Change.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;

namespace TimeZoneHelper
{
    /// <summary>
    /// AutoZoneStart holds the Start value of the tzautoupdate service, or -1 when that key or
    /// value is absent.
    /// </summary>
    public sealed class ZoneState
    {
        public string Id { get; set; }
        public bool DaylightDisabled { get; set; }
        public int AutoZoneStart { get; set; }
    }

    /// <summary>
    /// Persisted backup record; Version, Computer and UserSid are checked on load, so a backup from
    /// another format, machine or account is refused.
    /// </summary>
    public sealed class Original
    {
        public int Version { get; set; }
        public string Id { get; set; }
        public bool DaylightDisabled { get; set; }
        public string SavedAt { get; set; }
        public string Computer { get; set; }
        public string UserSid { get; set; }
    }

    public sealed class WindowsZoneSystem : IZoneSystem
    {
        public ZoneState Read()
        {
            // A missing service key is tolerated below, but a missing zone key is fatal.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\TimeZoneInformation"))
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\tzautoupdate"))
            {
                if (key == null) throw new IOException("无法读取 Windows 时区设置。");
                // Registry strings can carry trailing null characters, which would make the id
                // fail lookup.
                string id = Convert.ToString(key.GetValue("TimeZoneKeyName", "")).TrimEnd('\0');
                // Called only for its exception, so an id unknown to Windows fails here instead of
                // yielding an unusable state.
                TimeZoneInfo.FindSystemTimeZoneById(id);
                return new ZoneState
                {
                    Id = id,
                    DaylightDisabled = Convert.ToInt32(key.GetValue("DynamicDaylightTimeDisabled", 0)) != 0,
                    AutoZoneStart = service == null ? -1 : Convert.ToInt32(service.GetValue("Start", -1))
                };
            }
        }

        /// <summary>
        /// The change is first tried as the current user; a nonzero exit is final for an
        /// administrator and triggers an elevated relaunch otherwise.
        /// </summary>
        public void Write(string id, bool daylightDisabled)
        {
            ValidateId(id);
            int code = RunTzutil(id, daylightDisabled);
            if (code != 0)
            {
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                if (principal.IsInRole(WindowsBuiltInRole.Administrator)) throw new IOException("Windows 拒绝更改时区（代码 " + code + "）。请检查账户权限或单位策略。");
                Elevate(id, daylightDisabled);
            }
        }

        internal static void ValidateId(string id)
        {
            // The id is placed inside a quoted command-line argument, so a quote or line break
            // could split or end that argument.
            if (string.IsNullOrEmpty(id) || id.IndexOf('"') >= 0 || id.IndexOf('\r') >= 0 || id.IndexOf('\n') >= 0)
                throw new ArgumentException("时区标识无效。");
            TimeZoneInfo.FindSystemTimeZoneById(id);
        }

        internal static int RunTzutil(string id, bool disabled)
        {
            ValidateId(id);
            // The _dstoff suffix asks tzutil to apply the zone with daylight saving adjustment
            // turned off, e.g. "/s \"Pacific Standard Time_dstoff\"".
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "tzutil.exe"), "/s \"" + id + (disabled ? "_dstoff" : "") + "\"");
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static void Elevate(string id, bool disabled)
        {
            // Unique path where the elevated process writes its WorkerResult; the finally block
            // deletes it whatever the outcome.
            string result = Path.Combine(Path.GetTempPath(), "TimeZoneHelper-" + Guid.NewGuid().ToString("N") + ".json");
            // Base64 of the JSON keeps the state as one argument with no spaces or quotes, so an
            // id like "China Standard Time" passes intact.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(new ZoneState { Id = id, DaylightDisabled = disabled })));
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath, "--set-zone " + encoded + " \"" + result + "\"");
                info.UseShellExecute = true;
                // The runas verb needs UseShellExecute, which is why it is true here unlike in
                // RunTzutil.
                info.Verb = "runas";
                info.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit();
                    // A missing result file means the elevated process never reported, so success
                    // cannot be assumed.
                    if (!File.Exists(result)) throw new IOException("管理员操作未返回结果，请刷新检查当前时区。");
                    WorkerResult worker = Json.Deserialize<WorkerResult>(File.ReadAllText(result, Encoding.UTF8));
                    // Either a nonzero exit code or Ok being false counts as failure, and the
                    // worker's own message is preferred.
                    if (process.ExitCode != 0 || !worker.Ok) throw new IOException(worker.Error ?? "管理员操作失败。");
                }
            }
            catch (Win32Exception exception)
            {
                // Native error 1223 is raised when the UAC prompt is declined, so it is reported
                // as a cancellation rather than a failure.
                if (exception.NativeErrorCode == 1223) throw new OperationCanceledException("已取消管理员授权，切换未完成。");
                throw;
            }
            finally { try { if (File.Exists(result)) File.Delete(result); } catch { } }
        }
    }

    public sealed class WorkerResult { public bool Ok { get; set; } public string Error { get; set; } }

    internal static class Json
    {
        public static string Serialize(object value) { return new JavaScriptSerializer().Serialize(value); }
        public static T Deserialize<T>(string value) { return new JavaScriptSerializer().Deserialize<T>(value); }
    }

    /// <summary>
    /// Keeps the original zone in original-v1.json; once the file exists, later loads never
    /// overwrite it.
    /// </summary>
    public sealed class BackupStore
    {
        private readonly string path;
        private readonly string computer;
        private readonly string sid;

        public string DirectoryPath { get { return Path.GetDirectoryName(path); } }

        public BackupStore(string directory, string machine, string userSid)
        {
            path = Path.Combine(directory, "original-v1.json");
            computer = machine;
            sid = userSid;
        }

        /// <summary>
        /// The backup is created from the given state only when absent, and is then always read
        /// back and validated, so a fresh file passes the same checks as an old one.
        /// </summary>
        public Original LoadOrCreate(ZoneState state)
        {
            Directory.CreateDirectory(DirectoryPath);
            if (!File.Exists(path))
            {
                WindowsZoneSystem.ValidateId(state.Id);
                Original original = new Original { Version = 1, Id = state.Id, DaylightDisabled = state.DaylightDisabled, SavedAt = DateTimeOffset.Now.ToString("o"), Computer = computer, UserSid = sid };
                // Writing to a unique temporary name and then moving it means the real path never
                // holds partially written JSON.
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temp, Json.Serialize(original), new UTF8Encoding(false));
                    // If another process created the backup meanwhile, its file is kept and the
                    // move error is ignored.
                    try { File.Move(temp, path); }
                    catch (IOException) { if (!File.Exists(path)) throw; }
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            // The size is checked before reading, so an oversized file is refused without being
            // loaded.
            if (new FileInfo(path).Length > 64 * 1024) throw new IOException("备份文件大小异常，已禁止切换。");
            Original saved;
            try { saved = Json.Deserialize<Original>(File.ReadAllText(path, Encoding.UTF8)); }
            catch (Exception exception) { throw new IOException("原时区备份无法读取，已禁止切换。请保留文件以便检查。", exception); }
            if (saved == null || saved.Version != 1 || saved.Computer != computer || saved.UserSid != sid)
                throw new IOException("备份版本、电脑或账户不匹配，已禁止切换。");
            WindowsZoneSystem.ValidateId(saved.Id);
            // Parsed only so that a malformed timestamp throws.
            DateTimeOffset.Parse(saved.SavedAt, CultureInfo.InvariantCulture);
            return saved;
        }
    }

    public sealed class ZoneController
    {
        private readonly IZoneSystem system;
        private readonly BackupStore backups;
        public Original Original { get; private set; }
        public string DirectoryPath { get { return backups.DirectoryPath; } }
        public string LogWarning { get; private set; }
        public ZoneController(IZoneSystem zoneSystem, BackupStore store) { system = zoneSystem; backups = store; }

        public ZoneState Initialize() { ZoneState state = system.Read(); Original = backups.LoadOrCreate(state); return state; }
        public ZoneState Read() { return system.Read(); }

        public ZoneState Change(string id, bool disabled)
        {
            // The backup is loaded before any write, so the first change records the prior zone,
            // and an invalid backup blocks the change entirely.
            Original = backups.LoadOrCreate(system.Read());
            WindowsZoneSystem.ValidateId(id);
            try
            {
                system.Write(id, disabled);
                ZoneState current = system.Read();
                // tzutil reporting success is not trusted; re-reading catches settings that policy
                // or automatic time zone put back.
                if (current.Id != id || current.DaylightDisabled != disabled)
                    throw new IOException("Windows 当前时区与目标不一致，操作未确认成功。自动时区或单位策略可能覆盖了设置。");
                Log("成功", id, disabled, "已回读验证");
                return current;
            }
            catch (Exception exception) { Log("未完成", id, disabled, exception.Message); throw; }
        }

        public ZoneState Restore()
        {
            Original = backups.LoadOrCreate(system.Read());
            // Change loads the backup again, but the existing file is returned unchanged, so the
            // restore target stays the same.
            return Change(Original.Id, Original.DaylightDisabled);
        }

        private void Log(string status, string id, bool disabled, string message)
        {
            // Cleared on each call so LogWarning only describes the latest write.
            LogWarning = null;
            try
            {
                // Line breaks in the message become spaces so that each entry stays on one log
                // line.
                string line = DateTimeOffset.Now.ToString("o") + " | " + status + " | " + id + " | daylightDisabled=" + disabled + " | " + message.Replace('\r', ' ').Replace('\n', ' ');
                File.AppendAllText(Path.Combine(DirectoryPath, "operations.log"), line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception exception) { LogWarning = "操作记录写入失败：" + exception.Message; }
        }
    }
    internal sealed class ZoneItem { public TimeZoneInfo Zone; public override string ToString() { return Zone.DisplayName; } }

    internal sealed class Card : Panel
    {
        public Card()
        {
            BackColor = Color.White;
            DoubleBuffered = true;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Drawing to Width - 1 and Height - 1 keeps the one-pixel border inside the panel.
            using (Pen pen = new Pen(Color.FromArgb(222, 228, 237))) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
