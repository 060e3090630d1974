/*
 * Process entry point that picks one of three modes from its arguments. "--self-test" and
 * "--inspect" print either the test summary or the current zone state as JSON to the parent
 * console. "--set-zone" decodes a Base64 JSON ZoneState, applies it through
 * WindowsZoneSystem.RunTzutil and writes a WorkerResult JSON file to a checked path in the temp
 * folder. Otherwise it opens the window, with an optional "--preview" path, guarded by a
 * per-account mutex.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TimeZoneHelper
{
    internal static class Program
    {
        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length > 0 && (args[0] == "--self-test" || args[0] == "--inspect"))
                {
                    // A WinForms process has no console of its own, so -1 attaches to the parent
                    // process's console and the output appears in the shell that launched it.
                    AttachConsole(-1);
                    Console.OutputEncoding = new UTF8Encoding(false);
                    Console.WriteLine(args[0] == "--self-test" ? Tests.Run() : Json.Serialize(new WindowsZoneSystem().Read()));
                    return 0;
                }
                if (args.Length == 3 && args[0] == "--set-zone")
                {
                    // The result path must be a file directly in the temp folder, named
                    // TimeZoneHelper- plus a 32-digit "N" GUID, with a .json extension; for
                    // example a file in a subfolder of temp fails the exact directory comparison.
                    string resultPath = Path.GetFullPath(args[2]);
                    string tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
                    string resultDir = Path.GetDirectoryName(resultPath).TrimEnd(Path.DirectorySeparatorChar);
                    string resultName = Path.GetFileNameWithoutExtension(resultPath);
                    Guid resultId;
                    if (!String.Equals(tempRoot, resultDir, StringComparison.OrdinalIgnoreCase) || !resultName.StartsWith("TimeZoneHelper-", StringComparison.Ordinal) ||
                        !Guid.TryParseExact(resultName.Substring("TimeZoneHelper-".Length), "N", out resultId) || Path.GetExtension(resultPath) != ".json")
                        throw new ArgumentException("管理员操作结果路径无效。请使用当前账户授权。");
                    // Errors from decoding or tzutil are caught into result.Error rather than
                    // reaching the outer catch, so the result file is still written and the caller
                    // can read the reason.
                    WorkerResult result = new WorkerResult();
                    try
                    {
                        ZoneState target = Json.Deserialize<ZoneState>(Encoding.UTF8.GetString(Convert.FromBase64String(args[1])));
                        if (WindowsZoneSystem.RunTzutil(target.Id, target.DaylightDisabled) != 0)
                            throw new IOException("Windows 拒绝更改时区，请检查管理员权限或单位策略。");
                        result.Ok = true;
                    }
                    catch (Exception ex) { result.Error = ex.Message; }
                    // CreateNew throws if the file already exists, so an existing file is never
                    // overwritten; that exception goes to the outer catch and the exit code is 1.
                    using (FileStream output = new FileStream(resultPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (StreamWriter writer = new StreamWriter(output, new UTF8Encoding(false))) writer.Write(Json.Serialize(result));
                    return result.Ok ? 0 : 1;
                }
                // Besides the modes above, only "--preview" with exactly one path is accepted; any
                // other arguments are rejected before any window is created.
                string previewPath = args.Length == 2 && args[0] == "--preview" ? Path.GetFullPath(args[1]) : null;
                if (args.Length > 0 && previewPath == null) throw new ArgumentException("不支持的启动参数。");
                SetProcessDPIAware();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                string owner;
                // Mono has no SIDs; there the account name stands in for the SID.
                try { owner = identity.User.Value; } catch (NotImplementedException) { owner = identity.Name; }
                bool createdNew;
                // The Local\ prefix scopes the mutex to the session, so a second launch by the
                // same account exits with code 1 while other accounts are unaffected.
                using (Mutex mutex = new Mutex(true, "Local\\TimeZoneHelper-" + owner, out createdNew))
                {
                    if (!createdNew) { MessageBox.Show("时区助手已经打开，请使用现有窗口。", "时区助手"); return 1; }
                    try
                    {
                        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TimeZoneHelper");
                        ZoneController controller = new ZoneController(new WindowsZoneSystem(), new BackupStore(dir, Environment.MachineName, owner));
                        using (MainForm form = new MainForm(controller, previewPath))
                        { Application.Run(form); return form.Ready ? 0 : 1; }
                    }
                    finally
                    {
                        // This is reached only when this process created and owns the mutex,
                        // because the duplicate-instance path returns before the try.
                        mutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex)
            {
                // When launched with arguments, the full exception goes to the console's error
                // stream; a plain GUI launch shows only the message in a dialog.
                if (args.Length > 0) { AttachConsole(-1); Console.Error.WriteLine(ex.ToString()); }
                else MessageBox.Show(ex.Message, "时区助手无法启动", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
