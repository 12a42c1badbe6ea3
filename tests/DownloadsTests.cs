/*
 * Exercises the download feature end to end: the main window's catalogue list and status text, a
 * full download with progress reports, and opening the saved file's location. It also covers the
 * URL, vendor and catalogue rules in Policy, and the refusal paths of Download and Verify. Window
 * tests read and set MainWindow's private fields by reflection and pump Windows Forms messages
 * until background work ends, so they depend on those field names. Each download test writes into
 * its own new temporary folder, so a directory listing shows exactly what the code left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Cyrilia.Downloads.Tests
{
    // Run under stubs/run: the catalogue, the installers and the signature check come from its stand-ins.
    public class DownloadsTests
    {
        /// <summary>
        /// Records every report under a lock, since Report is called directly from the download's
        /// continuations. Then lets a test act on each report, as the cancellation test does.
        /// </summary>
        private sealed class Reports : List<DownloadProgress>, IProgress<DownloadProgress>
        {
            public Action<DownloadProgress> Then = p => { };
            public void Report(DownloadProgress p) { lock (this) Add(p); Then(p); }
        }
        /// <summary>
        /// GetField returns null for an unknown or renamed field, so a wrong name fails with
        /// NullReferenceException rather than with an assertion.
        /// </summary>
        private static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }
        private static string NewFolder() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName; }
        /// <summary>
        /// Processes pending form messages every 20 ms until done holds or 30 seconds pass. A
        /// timeout does not fail by itself; the assertions after it do.
        /// </summary>
        private static void Pump(Func<bool> done) { for (var end = DateTime.Now.AddSeconds(30); !done() && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents(); }
        /// <summary>
        /// Single throws if the catalogue has no entry, or several entries, with the id, so each
        /// test gets exactly one app.
        /// </summary>
        private static async Task<AppItem> App(string id) { using (var d = new Downloader()) return (await d.GetCatalog(CancellationToken.None)).apps.Single(a => a.id == id); }

        [Fact]
        public void WindowListsCatalogueAndDescribesPickedApp()
        {
            using (var window = new MainWindow())
            {
                window.Show();
                var list = Field<ListView>(window, "list"); var status = Field<Label>(window, "status");
                // A null activity source means no catalogue load is running, and the item count
                // rules out reading the list before it is filled.
                Pump(() => Field<CancellationTokenSource>(window, "activity") == null && list.Items.Count > 0);
                Assert.Equal("云帆 · 常用下载（64位）", window.Text);
                var first = list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
                // The size column must show one decimal place in MB, e.g. 12.3 MB; the exact
                // number is not checked.
                Assert.Equal(new[] { "Google Chrome", "131.0.6778.86", "64位适用" }, first.Take(3)); Assert.Matches(@"^\d+\.\d MB$", first[3]);
                Assert.Equal(3, list.Items.Count);
                Assert.StartsWith("此为替身清单", status.Text);
                Assert.Contains("当前系统 64位", Field<Label>(window, "info").Text);
                // DoEvents lets the selection event run first. Selecting the second row must then
                // show that app's description and enable downloading.
                list.Items[1].Selected = true; Application.DoEvents();
                Assert.Equal("腾讯 QQ 64 位安装包。", status.Text);
                Assert.True(Field<Button>(window, "download").Enabled);
            }
        }

        [Fact]
        public async Task DownloadSavesInstallerThroughRedirectAndNamesPublisher()
        {
            string folder = NewFolder(), path = Path.Combine(folder, "vc_redist.x64.exe"); var reports = new Reports();
            using (var downloader = new Downloader())
                Assert.Equal("Microsoft Corporation", await downloader.Download(await App("vc-redist"), path, reports, CancellationToken.None));
            long size = new FileInfo(path).Length;
            // Only the final file remains, which shows the .part file was moved rather than left
            // behind.
            Assert.Equal(new[] { path }, Directory.GetFiles(folder));
            // The last report carries the negative Seconds sent after the transfer. The one before
            // it holds the final byte count, which must equal both the file size and the
            // Content-Length total.
            Assert.True(reports[reports.Count - 1].Seconds < 0);
            Assert.Equal(size, reports[reports.Count - 2].Received); Assert.Equal(size, reports[reports.Count - 2].Total);
        }

        [Fact]
        public void OpenLocationSelectsSavedFileInExplorer()
        {
            string folder = NewFolder(), shown = Path.Combine(folder, "shown");
            // The fake explorer.exe is a shell script that writes its arguments to the shown file.
            // Putting its folder first on PATH makes the window's launch of explorer run it.
            File.WriteAllText(Path.Combine(folder, "explorer.exe"), "#!/bin/sh\necho \"$@\" > " + shown + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + folder + "/explorer.exe").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
            using (var window = new MainWindow())
            {
                window.Show(); Pump(() => Field<CancellationTokenSource>(window, "activity") == null);
                // savedPath is set directly and the button is enabled by hand, so no download is
                // needed. The path contains a space, to check that it reaches explorer intact
                // after the select switch.
                typeof(MainWindow).GetField("savedPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, "/tmp/a b.exe");
                var open = Field<Button>(window, "open"); open.Enabled = true; open.PerformClick();
                // Waits until the script has written something, since the process runs
                // independently of the click.
                Pump(() => File.Exists(shown) && new FileInfo(shown).Length > 0);
                Assert.Equal("/select,/tmp/a b.exe", File.ReadAllText(shown).Trim());
            }
        }

        /// <summary>
        /// Every case must be refused. They cover a non-default port, plain http, user info, a
        /// fragment, an installer on a host not allowed for installers, an allowed host used as the
        /// prefix of another domain, and a relative URL.
        /// </summary>
        [Theory]
        [InlineData("https://zenbetix.com:8443/downloads/common-software.json", true)]
        [InlineData("http://zenbetix.com/downloads/common-software.json", true)]
        [InlineData("https://dl.google.com/chrome.exe", true)]
        [InlineData("https://user@dl.google.com/chrome.exe", false)]
        [InlineData("https://dl.google.com/chrome.exe#x", false)]
        [InlineData("https://zenbetix.com/chrome.exe", false)]
        [InlineData("https://dl.google.com.evil.cn/chrome.exe", false)]
        [InlineData("/chrome.exe", false)]
        public void CheckUrlRefusesAnythingButOfficialHttpsHosts(string url, bool catalog)
        {
            Assert.Throws<InvalidDataException>(() => Policy.CheckUrl(url, catalog));
        }

        [Fact]
        public void VendorFollowsIdAndRefusesUnknownIds()
        {
            // Ids map to vendors, and several ids may share one vendor.
            Assert.Equal(new[] { "Tencent", "Google", "Microsoft", "Microsoft" }, new[] { "wechat-x64", "chrome", "webview2", "net48" }.Select(Policy.Vendor));
            // Null, unknown ids, lookalike ids and an id differing only in case are all refused.
            foreach (var id in new[] { null, "firefox", "chromium", "qq_x64", "Chrome" }) Assert.Throws<InvalidDataException>(() => Policy.Vendor(id));
        }

        [Fact]
        public void ParseRefusesCatalogueBreakingAnyRule()
        {
            // Parse accepts single-quoted JSON. The valid document is checked first, so each
            // failure below comes from its single edit.
            string entry = "{'id':'qq','name':'QQ','version':'9','arch':'x64','publisher':'Tencent','url':'https://dldir1.qq.com/qq.exe','fileName':'qq.exe','description':'','sizeBytes':60000}";
            string json = "{'schemaVersion':1,'updatedAt':'2026-12-01T08:00:00Z','apps':[" + entry + "]}";
            Assert.Equal("QQ", Policy.Parse(json).apps[0].name);
            // Each variant breaks one rule: the schema version, an unparseable timestamp, a
            // publisher that doesn't match the id's vendor, an unknown arch, a non-exe file name,
            // too small a size, a host that isn't allowed, a duplicate entry, an empty app list, a
            // null description, or input enlarged by 512000 spaces.
            foreach (var broken in new[] { json.Replace("'schemaVersion':1", "'schemaVersion':2"), json.Replace("2026-12-01T08:00:00Z", "soon"),
                json.Replace("'publisher':'Tencent'", "'publisher':'Google'"), json.Replace("'arch':'x64'", "'arch':'any'"),
                json.Replace("qq.exe'", "qq.zip'"), json.Replace("60000", "1000"), json.Replace("https://dldir1.qq.com/", "https://qq.com/"),
                json.Replace(entry, entry + "," + entry), json.Replace(entry, ""), json.Replace("'description':''", "'description':null"),
                json + new string(' ', 512000) })
                Assert.Throws<InvalidDataException>(() => Policy.Parse(broken));
        }

        [Fact]
        public async Task DownloadRefusesRedirectOffListAndAnotherVendorsSignature()
        {
            string folder = NewFolder(); var qq = await App("qq");
            // The first item must be refused when its redirect leaves the allowed hosts. The
            // second pairs an id with another vendor's installer, so the signer check fails.
            var offList = new AppItem { id = "vc-redist", url = "https://aka.ms/unknown-link" };
            var otherVendor = new AppItem { id = "chrome", url = qq.url };
            using (var downloader = new Downloader())
                foreach (var app in new[] { offList, otherVendor })
                    await Assert.ThrowsAsync<InvalidDataException>(() => downloader.Download(app, Path.Combine(folder, "a.exe"), new Reports(), CancellationToken.None));
            // Neither failure may leave a temporary or final file.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public async Task VerifyRefusesUnsignedAndTamperedFiles()
        {
            string path = Path.Combine(NewFolder(), "qq.exe");
            using (var downloader = new Downloader()) await downloader.Download(await App("qq"), path, new Reports(), CancellationToken.None);
            Assert.StartsWith("Tencent ", Downloader.Verify(path, "Tencent"));
            Assert.Throws<InvalidDataException>(() => Downloader.Verify(path, "Microsoft"));
            // Flipping one bit in the middle of the file must break the signature. The runtime's
            // own core library file is also expected to be refused.
            var bytes = File.ReadAllBytes(path); bytes[bytes.Length / 2] ^= 1; File.WriteAllBytes(path, bytes);
            Assert.Throws<InvalidDataException>(() => Downloader.Verify(path, "Tencent"));
            Assert.Throws<InvalidDataException>(() => Downloader.Verify(typeof(object).Assembly.Location, "Microsoft"));
        }

        [Fact]
        public async Task CancelledDownloadLeavesNoFile()
        {
            string folder = NewFolder(); var chrome = await App("chrome");
            // Then cancels on the first report, so the next read or write sees a cancelled token.
            // ThrowsAnyAsync also accepts TaskCanceledException and other subclasses.
            var cancel = new CancellationTokenSource(); var reports = new Reports { Then = p => cancel.Cancel() };
            using (var downloader = new Downloader())
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => downloader.Download(chrome, Path.Combine(folder, "chrome.exe"), reports, cancel.Token));
            Assert.Empty(Directory.GetFiles(folder));
            // Fewer than five reports shows that the loop stopped soon after the cancel instead of
            // finishing.
            Assert.True(reports.Count < 5);
        }
    }
}
