/*
 * Builds a fixed-size window of cards placed by absolute coordinates, fills the zone list from the
 * system zones on load, and then asks the controller for its initial state. Each button goes
 * through Run, which calls one controller operation, redraws the labels from the returned state
 * and writes either the success text or the exception message to the status line. Run also appends
 * the controller's log warning whenever one is set. With a preview path, the window captures its
 * client area to a PNG after it is first shown and then closes itself.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows.Forms;

namespace TimeZoneHelper
{
    /// <summary>
    /// The main window: shows the current zone and the saved original, and switches, restores and
    /// refreshes through the controller. Every result and error goes to the status line, never to
    /// a modal box, so the self-test can drive the window.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly ZoneController controller;
        private readonly string previewPath;
        internal readonly Label zoneLabel, autoLabel, originalLabel, statusLabel;
        internal readonly ComboBox zoneList = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        internal readonly CheckBox daylightBox = new CheckBox { Text = "关闭夏令时" };
        internal readonly Button changeButton = new Button { Text = "切换时区", Enabled = false };
        internal readonly Button restoreButton = new Button { Text = "恢复原时区", Enabled = false };
        internal readonly Button refreshButton = new Button { Text = "刷新" };

        /// <summary>True once the window has loaded the current zone and the backup.</summary>
        public bool Ready { get; private set; }

        public MainForm(ZoneController zoneController, string preview)
        {
            controller = zoneController;
            previewPath = preview;
            Text = "时区助手";
            Font = new Font("Microsoft YaHei UI", 9F);
            BackColor = Color.FromArgb(243, 246, 250);
            ClientSize = new Size(600, 500);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            // Cards stack downwards with a 12-pixel gap, each top being the previous top plus its
            // height plus 12: 12+96+12=120, 120+100+12=232, 232+96+12=340. The last card ends at
            // 404, so the refresh button at 416 sits just below it.
            Card current = AddCard("当前时区", 12, 96);
            zoneLabel = AddLabel(current, 34, 36);
            autoLabel = AddLabel(current, 70, 20);
            Card change = AddCard("切换到", 120, 100);
            // Child coordinates are relative to the card; a width of 544 leaves 16 pixels on each
            // side of the 576-wide card.
            zoneList.SetBounds(16, 34, 544, 24);
            daylightBox.SetBounds(16, 66, 360, 24);
            changeButton.SetBounds(440, 62, 120, 30);
            change.Controls.AddRange(new Control[] { zoneList, daylightBox, changeButton });
            Card original = AddCard("原时区（第一次更改前保存）", 232, 96);
            originalLabel = AddLabel(original, 34, 52);
            originalLabel.Width = 400;
            restoreButton.SetBounds(440, 50, 120, 30);
            original.Controls.Add(restoreButton);
            Card folder = AddCard("备份与操作记录位置", 340, 64);
            // The folder path is written once here and never updated afterwards.
            AddLabel(folder, 34, 20).Text = controller.DirectoryPath;
            refreshButton.SetBounds(12, 416, 100, 30);
            statusLabel = new Label { ForeColor = Color.FromArgb(40, 60, 90) };
            statusLabel.SetBounds(124, 412, 464, 80);
            Controls.AddRange(new Control[] { refreshButton, statusLabel });

            // The cast reads the current selection at click time; a null selection throws inside
            // Run and ends up on the status line.
            changeButton.Click += delegate { Run(() => controller.Change(((ZoneItem)zoneList.SelectedItem).Zone.Id, daylightBox.Checked), "切换成功，已回读验证。"); };
            restoreButton.Click += delegate { Run(controller.Restore, "已恢复原时区，已回读验证。"); };
            refreshButton.Click += delegate { Run(controller.Read, "已刷新。"); };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Items are added before Initialize so that ShowState can find and select the current
            // zone in the list.
            foreach (TimeZoneInfo zone in TimeZoneInfo.GetSystemTimeZones()) zoneList.Items.Add(new ZoneItem { Zone = zone });
            try
            {
                ShowState(controller.Initialize());
                Ready = true;
                statusLabel.Text = "就绪。";
            }
            // A corrupt or foreign backup, or an unreadable zone, keeps switching and restoring off.
            catch (Exception exception) { statusLabel.Text = exception.Message; }
            // Ready stays false when Initialize threw, so both buttons remain off while refresh
            // stays usable.
            changeButton.Enabled = restoreButton.Enabled = Ready;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (previewPath == null) return;
            // DrawToBitmap paints no child controls under Mono, so the preview copies the screen.
            Refresh();
            // Processing pending messages lets the repainted controls reach the screen before
            // CopyFromScreen reads it.
            Application.DoEvents();
            // The client area in screen coordinates keeps the title bar and border out of the
            // capture.
            Rectangle area = RectangleToScreen(ClientRectangle);
            using (Bitmap image = new Bitmap(area.Width, area.Height))
            {
                using (Graphics graphics = Graphics.FromImage(image)) graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
                image.Save(previewPath, ImageFormat.Png);
            }
            Close();
        }

        /// <summary>
        /// The labels are redrawn only when the operation returns; after a failure they keep the
        /// last state shown.
        /// </summary>
        private void Run(Func<ZoneState> operation, string done)
        {
            try
            {
                ShowState(operation());
                statusLabel.Text = done;
            }
            catch (Exception exception) { statusLabel.Text = "操作未完成：" + exception.Message; }
            // The warning is checked after either outcome, so a logging problem shows up even when
            // the operation succeeded.
            if (controller.LogWarning != null) statusLabel.Text += Environment.NewLine + controller.LogWarning;
        }

        private void ShowState(ZoneState state)
        {
            zoneLabel.Text = Describe(state.Id, state.DaylightDisabled);
            // Start value 4 is a disabled tzautoupdate service; anything else runs it.
            autoLabel.Text = "自动设置时区：" + (state.AutoZoneStart == 4 ? "已关闭" : state.AutoZoneStart == -1 ? "未找到" : "已开启，可能覆盖手动更改");
            // Without a matching id the list keeps its previous selection.
            foreach (ZoneItem item in zoneList.Items)
                if (item.Zone.Id == state.Id) zoneList.SelectedItem = item;
            daylightBox.Checked = state.DaylightDisabled;
            Original saved = controller.Original;
            // With no saved original the label keeps its previous text. SavedAt is parsed with the
            // invariant culture and shown in its stored offset as a date and 24-hour time.
            if (saved != null)
                originalLabel.Text = Describe(saved.Id, saved.DaylightDisabled) + Environment.NewLine + "保存于 " +
                    DateTimeOffset.Parse(saved.SavedAt, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss");
        }

        private static string Describe(string id, bool daylightDisabled)
        {
            // FindSystemTimeZoneById throws for an unknown id, which the catch in Run or OnLoad
            // turns into status text.
            return TimeZoneInfo.FindSystemTimeZoneById(id).DisplayName + "（" + id + "）" + Environment.NewLine + "夏令时：" + (daylightDisabled ? "已关闭" : "自动调整");
        }

        private Card AddCard(string title, int top, int height)
        {
            Card card = new Card();
            card.SetBounds(12, top, 576, height);
            // The heading takes the top 20 pixels from 10, so card content starts at 34.
            Label heading = AddLabel(card, 10, 20);
            heading.Text = title;
            heading.Font = new Font(Font, FontStyle.Bold);
            Controls.Add(card);
            return card;
        }

        private static Label AddLabel(Control parent, int top, int height)
        {
            Label label = new Label();
            // The width leaves 16 pixels on each side (576-32=544), so the parent must already
            // have its final width, as AddCard ensures by sizing the card first.
            label.SetBounds(16, top, parent.Width - 32, height);
            parent.Controls.Add(label);
            return label;
        }
    }
}
