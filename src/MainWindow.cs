/*
 * Shows a WinForms window that loads a software catalog from the Downloader, lists its entries,
 * and saves one chosen entry to a file the user picks, with live progress. The activity token
 * source also serves as a busy flag. LoadCatalog and DownloadSelected each create it on entry,
 * return early when it already exists, and dispose and null it in their finally blocks, where Busy
 * re-enables the controls. The cancel button and the closing handler act only through that token,
 * and the Downloader is disposed once the form has closed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Cyrilia.Downloads
{
    internal sealed class MainWindow : Form
    {
        private readonly Downloader downloader;
        private readonly ListView list = new ListView();
        private readonly Label info = new Label(), status = new Label(), folder = new Label();
        private readonly Button download = new Button(), refresh = new Button(), cancel = new Button(), open = new Button();
        private readonly ProgressBar progress = new ProgressBar();
        /// <summary>
        /// activity is non-null exactly while a catalog load or download runs. savedPath holds the
        /// last successfully downloaded file and is otherwise null; the open button depends on it.
        /// </summary>
        private CancellationTokenSource activity; private string savedPath;
        public MainWindow() : this(new Downloader()) {}
        internal MainWindow(Downloader source)
        {
            downloader = source;
            Text = "云帆 · 常用下载（64位）";
            Size = new Size(880, 640); MinimumSize = new Size(670, 510); StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9f); AutoScaleMode = AutoScaleMode.Dpi;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 8 };
            // Zero marks the one stretching row, the list, which takes 100 percent of the height
            // the seven fixed rows leave.
            foreach (var h in new float[] { 42, 38, 0, 68, 32, 44, 40, 28 })
                root.RowStyles.Add(h == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, h));
            Controls.Add(root);
            root.Controls.Add(new Label { Text = "64位常用软件，一键下载", Font = new Font(Font.FontFamily, 17, FontStyle.Bold), AutoSize = true, Dock = DockStyle.Fill }, 0, 0);
            info.Text = "正在读取官网清单…"; info.Dock = DockStyle.Fill; info.ForeColor = Color.FromArgb(75, 85, 100); root.Controls.Add(info, 0, 1);
            list.Dock = DockStyle.Fill; list.View = View.Details; list.FullRowSelect = true; list.MultiSelect = false; list.HideSelection = false;
            list.Columns.Add("软件", 300); list.Columns.Add("版本", 170); list.Columns.Add("适用位数", 100); list.Columns.Add("大小", 95);
            // Download stays disabled while any operation runs, even when a row is selected.
            list.SelectedIndexChanged += delegate { var item = Selected; status.Text = item == null ? "请选择要下载的软件。" : item.description; download.Enabled = item != null && activity == null; };
            root.Controls.Add(list, 0, 2);
            status.Dock = DockStyle.Fill; status.Padding = new Padding(0, 10, 0, 0); status.AutoEllipsis = true; root.Controls.Add(status, 0, 3);
            progress.Dock = DockStyle.Fill; progress.Margin = new Padding(0, 3, 0, 7); root.Controls.Add(progress, 0, 4);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            foreach (var b in new[] { download, refresh, cancel, open }) { b.Width = 120; b.Height = 32; buttons.Controls.Add(b); }
            download.Text = "下载所选"; refresh.Text = "刷新清单"; cancel.Text = "取消下载"; open.Text = "打开下载位置";
            download.Enabled = false; cancel.Enabled = false; open.Enabled = false;
            download.Click += async delegate { try { await DownloadSelected(); } catch (Exception error) { status.Text = Error(error); } };
            refresh.Click += async delegate { try { await LoadCatalog(); } catch (Exception error) { status.Text = Error(error); } };
            cancel.Click += delegate { if (activity != null) activity.Cancel(); };
            // Explorer opens the containing folder with the saved file highlighted. The path is
            // quoted so that spaces in it survive.
            open.Click += delegate { if (savedPath != null) Process.Start("explorer.exe", "/select,\"" + savedPath + "\""); };
            root.Controls.Add(buttons, 0, 5);
            folder.Dock = DockStyle.Fill; folder.AutoEllipsis = true; folder.Text = "保存位置由下载时选择；不会自动安装，不会修改浏览器或系统设置。"; root.Controls.Add(folder, 0, 6);
            root.Controls.Add(new Label { Text = "官方直连 · 数字签名校验 · 无捆绑下载站 | Google包需客户网络可访问", ForeColor = Color.FromArgb(100, 110, 125), Dock = DockStyle.Fill, AutoEllipsis = true }, 0, 7);
            Shown += async delegate { await LoadCatalog(); };
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Closing is refused while an operation runs and the token is cancelled instead.
                // The user must close again after the finally block has cleared activity.
                if (activity != null) { e.Cancel = true; activity.Cancel(); status.Text = "正在取消操作；完成后可关闭窗口。"; }
            };
            FormClosed += delegate { downloader.Dispose(); };
        }
        /// <summary>
        /// Each list row carries its AppItem in Tag, which LoadCatalog sets.
        /// </summary>
        private AppItem Selected { get { return list.SelectedItems.Count == 0 ? null : (AppItem)list.SelectedItems[0].Tag; } }
        /// <summary>
        /// Download is re-enabled only when the window is idle and a row is selected.
        /// </summary>
        private void Busy(bool value) { refresh.Enabled = !value; list.Enabled = !value; download.Enabled = !value && Selected != null; cancel.Enabled = value; }
        private async Task LoadCatalog()
        {
            // Returns at once if another operation owns activity, so refreshes and downloads never
            // overlap.
            if (activity != null) return; activity = new CancellationTokenSource(); Busy(true); status.Text = "正在连接官网获取清单…"; info.Text = "不会下载或安装任何软件。";
            try { var data = await downloader.GetCatalog(activity.Token);
                // BeginUpdate and EndUpdate suppress redraws while the rows are rebuilt. Sizes are
                // shown in MiB: for example, 157286400 bytes gives 150.0 MB.
                list.BeginUpdate(); list.Items.Clear(); foreach (var app in data.apps) { var item = new ListViewItem(app.name) { Tag = app }; item.SubItems.Add(app.version); item.SubItems.Add("64位适用"); item.SubItems.Add((app.sizeBytes / 1048576.0).ToString("N1") + " MB"); list.Items.Add(item); } list.EndUpdate();
                // updatedAt must parse as a date-time offset. If parsing fails, control goes to
                // the catch block, which clears the list.
                info.Text = "清单核对 " + DateTimeOffset.Parse(data.updatedAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm") + " · 当前系统 " + (Environment.Is64BitOperatingSystem ? "64位" : "32位");
                status.Text = data.notices != null && data.notices.Length > 0 ? string.Join("\r\n", data.notices) : "选择所需软件；只从厂商官方服务器下载。";
            } catch (Exception error) { list.Items.Clear(); info.Text = "清单加载失败，没有使用过期或第三方地址。"; status.Text = Error(error); MessageBox.Show(this, status.Text, "清单未加载", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { activity.Dispose(); activity = null; Busy(false); }
        }
        private async Task DownloadSelected()
        {
            var app = Selected; if (app == null || activity != null) return;
            // The dialog starts in D:\ when that drive exists, and otherwise in the user's
            // Documents folder.
            string directory = Directory.Exists(@"D:\") ? @"D:\" : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            using (var dialog = new SaveFileDialog { Title = "选择安装包保存位置", FileName = app.fileName, InitialDirectory = directory, Filter = "安装包|*" + Path.GetExtension(app.fileName), OverwritePrompt = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // An existing file is refused even after the overwrite prompt is accepted, so a
                // download never replaces a file.
                if (File.Exists(dialog.FileName)) { MessageBox.Show(this, "原文件不会被覆盖，请重新下载时选择新文件名。", "文件已存在"); return; }
                activity = new CancellationTokenSource(); Busy(true); savedPath = null; open.Enabled = false;
                progress.Style = ProgressBarStyle.Continuous; progress.Value = 0; folder.Text = dialog.FileName; status.Text = "连接官方源…";
                // Progress<T> is created on the UI thread, so its callback runs there and can
                // update controls directly.
                var reporter = new Progress<DownloadProgress>(p =>
                {
                    // A negative Seconds value means the transfer has finished and signature
                    // checking has begun, so the bar switches to the indeterminate marquee style.
                    if (p.Seconds < 0) { progress.Style = ProgressBarStyle.Marquee; status.Text = "下载完成，正在校验厂商数字签名…"; }
                    else
                    {
                        // Percent uses long arithmetic and is capped at 100: for example, 52428800
                        // of 104857600 bytes gives 50. When Total is unknown, the bar stays at 0.
                        progress.Value = p.Total > 0 ? (int)Math.Min(100L, p.Received * 100L / p.Total) : 0;
                        // Speed divides the received MiB by the elapsed seconds, floored at 0.1 so
                        // that the first report cannot divide by zero.
                        status.Text = (p.Received / 1048576.0).ToString("N1") + " MB" + (p.Total > 0 ? " / " + (p.Total / 1048576.0).ToString("N1") + " MB" : "") + " · " + (p.Received / 1048576.0 / Math.Max(0.1, p.Seconds)).ToString("N1") + " MB/s";
                    }
                });
                try {
                    string publisher = await downloader.Download(app, dialog.FileName, reporter, activity.Token);
                    // savedPath is set only after Download returns. A failed or cancelled download
                    // therefore leaves it null, and the finally block resets the bar to 0.
                    savedPath = dialog.FileName; open.Enabled = true;
                    status.Text = "下载成功，数字签名已验证：" + publisher;
                    MessageBox.Show(this, "下载成功，发布者：" + publisher + "\r\n\r\n" + savedPath + "\r\n\r\n请从下载位置手动运行安装包。本工具未自动安装。", "下载完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception error) { status.Text = Error(error); MessageBox.Show(this, status.Text, "未完成下载", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { activity.Dispose(); activity = null; progress.Style = ProgressBarStyle.Continuous; progress.Value = savedPath == null ? 0 : 100; Busy(false); }
            }
        }

        /// <summary>
        /// Any OperationCanceledException gets a fixed message; every other error shows its own
        /// Message text.
        /// </summary>
        private static string Error(Exception error) { return error is OperationCanceledException ? "操作已取消或网络超时；未完成的临时文件已清理。" : error.Message; }
    }
}
