/*
 * Self-tests run by "--self-test". The controller, the backup store and the window are driven
 * against FakeSystem, an in-memory zone system, instead of the machine's zone. Run makes a fresh
 * temp folder for backups and logs and deletes it in finally even when a check fails. Checks run
 * in order and share the fake's mutable state, so each block resets the flags it sets. Any failed
 * check throws, ending the run. Two checks read the real Windows zone database.
 */
using System;
using System.IO;

namespace TimeZoneHelper
{
    /// <summary>
    /// In-memory IZoneSystem whose public fields let tests force failures and inspect how many
    /// writes were attempted.
    /// </summary>
    internal sealed class FakeSystem : IZoneSystem
    {
        /// <summary>
        /// Write never touches AutoZoneStart, so its value 4 must survive a change and restore
        /// unchanged.
        /// </summary>
        public ZoneState State = new ZoneState { Id = "China Standard Time", DaylightDisabled = true, AutoZoneStart = 4 };
        /// <summary>
        /// Fail throws before any state changes; IgnoreWrite accepts the call but leaves State as
        /// it was, so a later read no longer matches what was requested.
        /// </summary>
        public bool Fail, IgnoreWrite;
        public int Writes;
        public ZoneState Read()
        {
            // Returns a copy, so changes made by callers to the returned object never reach State.
            return new ZoneState { Id = State.Id, DaylightDisabled = State.DaylightDisabled, AutoZoneStart = State.AutoZoneStart };
        }
        public void Write(string id, bool disabled)
        {
            // Counted before the Fail check, so rejected writes are counted too.
            Writes++;
            if (Fail) throw new OperationCanceledException("模拟取消授权");
            if (!IgnoreWrite) { State.Id = id; State.DaylightDisabled = disabled; }
        }
    }

    internal static partial class Tests
    {
        public static string Run()
        {
            int passed = 0;
            string dir = Path.Combine(Path.GetTempPath(), "TimeZoneHelper-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                FakeSystem fake = new FakeSystem();
                BackupStore store = new BackupStore(dir, "test-machine", "test-user");
                ZoneController controller = new ZoneController(fake, store);
                controller.Initialize();
                Assert(controller.Original.Id == "China Standard Time", "保存初始时区", ref passed);
                // The store keeps its original-state backup in this file name inside its folder.
                string backupPath = Path.Combine(dir, "original-v1.json");
                string before = File.ReadAllText(backupPath);
                controller.Change("Pacific Standard Time", false);
                controller.Change("Eastern Standard Time", false);
                // Two changes in a row must leave the first backup byte-for-byte unchanged.
                Assert(File.ReadAllText(backupPath) == before, "多次切换不覆盖备份", ref passed);
                controller.Restore();
                Assert(fake.State.Id == "China Standard Time" && fake.State.DaylightDisabled, "恢复时区及原夏令时开关", ref passed);
                Assert(fake.State.AutoZoneStart == 4, "保留自动时区配置", ref passed);

                fake.Fail = true;
                Expect<OperationCanceledException>(() => controller.Change("UTC", false), "授权取消不会返回成功", ref passed);
                Assert(fake.State.Id == "China Standard Time" && File.ReadAllText(backupPath) == before, "失败保留原状态及备份", ref passed);
                fake.Fail = false;
                fake.IgnoreWrite = true;
                // With the write ignored, the controller reads back a different zone and must
                // throw IOException instead of reporting success.
                Expect<IOException>(() => controller.Change("UTC", false), "回读不一致时拒绝成功", ref passed);
                fake.IgnoreWrite = false;

                int writes = fake.Writes;
                // An id carrying a quote and a switch must be rejected before Write is called, as
                // the unchanged write count shows.
                Expect<ArgumentException>(() => controller.Change("UTC\" /s UTC", false), "拒绝无效时区参数", ref passed);
                Assert(fake.Writes == writes, "校验失败不写系统", ref passed);
                // A store for a different machine or account over the same folder must refuse the
                // existing backup.
                Expect<IOException>(() => new BackupStore(dir, "other-machine", "test-user").LoadOrCreate(fake.Read()), "拒绝异机备份", ref passed);
                Expect<IOException>(() => new BackupStore(dir, "test-machine", "other-user").LoadOrCreate(fake.Read()), "拒绝异账户备份", ref passed);
                // With the backup corrupted, a change must fail without writing the system, keep
                // the broken file as is, and record "未完成" in operations.log.
                File.WriteAllText(backupPath, "{broken");
                writes = fake.Writes;
                Expect<IOException>(() => controller.Change("UTC", false), "损坏备份阻止切换", ref passed);
                Assert(fake.Writes == writes && File.ReadAllText(backupPath) == "{broken", "损坏备份保留且不写系统", ref passed);
                Assert(File.ReadAllText(Path.Combine(dir, "operations.log")).Contains("未完成"), "失败记录留痕", ref passed);

                // These checks use the real TimeZoneInfo and Windows zone ids: 12:00 UTC on 1 July
                // falls in Pacific daylight time (UTC−7), giving hour 5.
                var pacific = TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time");
                DateTime utc = new DateTime(2026, 7, 1, 12, 0, 0, DateTimeKind.Utc);
                Assert(TimeZoneInfo.ConvertTimeFromUtc(utc, pacific).Hour == 5, "美国夏令时使用动态规则", ref passed);
                Assert(TimeZoneInfo.GetSystemTimeZones().Count > 50, "Windows 完整时区列表可读取", ref passed);

                // The window, driven on a fake of its own as the user would.
                FakeSystem windowFake = new FakeSystem();
                string windowDir = Path.Combine(dir, "window");
                // A second fake and a "window" subfolder keep the window checks apart from the
                // earlier state and backup.
                using (MainForm form = new MainForm(new ZoneController(windowFake, new BackupStore(windowDir, "test-machine", "test-user")), null))
                {
                    form.Show();
                    Assert(form.Ready && form.zoneLabel.Text.Contains("China Standard Time") && form.originalLabel.Text.Contains("China Standard Time"), "窗口显示当前及原时区", ref passed);
                    foreach (ZoneItem item in form.zoneList.Items)
                        if (item.Zone.Id == "Tokyo Standard Time") form.zoneList.SelectedItem = item;
                    form.daylightBox.Checked = false;
                    form.changeButton.PerformClick();
                    Assert(windowFake.State.Id == "Tokyo Standard Time" && !windowFake.State.DaylightDisabled && form.zoneLabel.Text.Contains("Tokyo"), "窗口切换时区", ref passed);
                    form.restoreButton.PerformClick();
                    Assert(windowFake.State.Id == "China Standard Time" && windowFake.State.DaylightDisabled, "窗口恢复原时区", ref passed);
                    // An outside change is simulated by editing the fake's state directly, which
                    // the refresh button must then show.
                    windowFake.State.Id = "UTC";
                    form.refreshButton.PerformClick();
                    Assert(form.zoneLabel.Text.Contains("UTC"), "窗口刷新显示外部更改", ref passed);
                    windowFake.Fail = true;
                    form.changeButton.PerformClick();
                    Assert(form.statusLabel.Text.Contains("模拟取消授权") && form.changeButton.Enabled && form.restoreButton.Enabled, "窗口显示拒绝原因并保持可用", ref passed);
                }
                // Corrupting the window's backup makes a new form start not ready, with change and
                // restore disabled.
                File.WriteAllText(Path.Combine(windowDir, "original-v1.json"), "{broken");
                using (MainForm form = new MainForm(new ZoneController(windowFake, new BackupStore(windowDir, "test-machine", "test-user")), null))
                {
                    form.Show();
                    Assert(!form.Ready && !form.changeButton.Enabled && !form.restoreButton.Enabled && form.statusLabel.Text.Contains("备份无法读取"), "损坏备份时窗口禁止切换", ref passed);
                }
                return passed + " tests passed; real Windows timezone was not modified.";
            }
            finally { Directory.Delete(dir, true); }
        }

        private static void Assert(bool condition, string name, ref int passed)
        {
            // Each check that holds adds one to passed; the first that fails throws and stops Run.
            if (!condition) throw new Exception("FAIL: " + name);
            passed++;
        }

        /// <summary>
        /// Passes only when action throws T or a subtype; any other exception is wrapped as the
        /// inner exception, and no exception at all also fails.
        /// </summary>
        private static void Expect<T>(Action action, string name, ref int passed) where T : Exception
        {
            try { action(); }
            catch (T) { passed++; return; }
            catch (Exception exception) { throw new Exception("FAIL: " + name, exception); }
            throw new Exception("FAIL: " + name);
        }
    }
}
