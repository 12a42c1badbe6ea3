/*
 * Fetches the software catalogue and installers over HTTP, following redirects by hand so that
 * Policy.CheckUrl vets every URL. An installer is accepted only after Windows trusts its
 * Authenticode signature and the signer's name matches the vendor that Policy.Vendor gives for the
 * app's id. GetCatalog and Download both go through Get. Download streams into a uniquely named
 * temporary file, closes it, runs Verify off the calling thread and only then moves the file into
 * place. One HttpClient is shared by all calls and released by Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.Downloads
{
    internal sealed class Downloader : IDisposable
    {
        // Redirects are followed by Get, not by the handler, so every hop passes Policy.CheckUrl.
        // The timeout turns a stalled request into OperationCanceledException, which MainWindow.Error expects.
        private readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(60) };

        public async Task<Catalog> GetCatalog(CancellationToken token)
        {
            // catalog is true, so CheckUrl applies the catalogue rules. ResponseContentRead
            // buffers the whole body before Parse sees it, and the response is disposed once
            // parsing ends.
            using (var response = await Get(Policy.CatalogUrl, true, HttpCompletionOption.ResponseContentRead, token))
                return Policy.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Streams the installer to a temporary file beside path, checks the vendor's signature and only then
        /// moves it to path. Returns the verified publisher's name; on any failure no file is left behind.
        /// </summary>
        public async Task<string> Download(AppItem app, string path, IProgress<DownloadProgress> progress, CancellationToken token)
        {
            // The 32-digit GUID makes the temporary name unique. CreateNew below throws rather
            // than reuse an existing file, so two downloads to the same path never share one.
            string vendor = Policy.Vendor(app.id), temp = path + "." + Guid.NewGuid().ToString("N") + ".part";
            // The finally deletes the temporary file after any exception, including cancellation
            // and a failed Move. After a successful Move the temporary name no longer exists, so
            // nothing is deleted.
            try
            {
                var clock = Stopwatch.StartNew();
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // instead of held in memory. Installers are checked under the non-catalogue
                // CheckUrl rules.
                using (var response = await Get(app.url, false, HttpCompletionOption.ResponseHeadersRead, token))
                using (var input = await response.Content.ReadAsStreamAsync())
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    // Total is 0 when the server sends no Content-Length. Received counts the
                    // bytes written so far.
                    long total = response.Content.Headers.ContentLength ?? 0, received = 0; var buffer = new byte[81920]; int count;
                    while ((count = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, count, token); received += count;
                        // Each chunk yields one report with the running byte count and the seconds
                        // since the request began, e.g. two full 81920-byte reads give Received
                        // 163840.
                        progress.Report(new DownloadProgress { Received = received, Total = total, Seconds = clock.Elapsed.TotalSeconds });
                    }
                }
                // A negative Seconds marks that the transfer is over. It is sent after the using
                // blocks have closed the file, so the last byte-count report comes just before it.
                progress.Report(new DownloadProgress { Seconds = -1 });
                // Verify runs on the thread pool because the signature check blocks. The file is
                // already closed, which matters because it was opened with FileShare.None. The
                // token only keeps the check from starting.
                string publisher = await Task.Run(() => Verify(temp, vendor), token);
                File.Move(temp, path); // File.Move never replaces an existing file.
                return publisher;
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        private async Task<HttpResponseMessage> Get(string url, bool catalog, HttpCompletionOption option, CancellationToken token)
        {
            // The first URL is vetted before any request is sent.
            var uri = Policy.CheckUrl(url, catalog);
            // hops counts the redirects followed. A 3xx seen at hops 5 throws, so at most five
            // redirects and six requests happen.
            for (int hops = 0; ; hops++)
            {
                var response = await http.GetAsync(uri, option, token); int code = (int)response.StatusCode;
                // Success responses go to the caller, who owns and disposes them.
                if (code >= 200 && code < 300) return response;
                // Every other response is disposed here, before the method either throws or
                // follows the redirect.
                var location = response.Headers.Location; response.Dispose();
                // 1xx, 4xx and 5xx codes, a 3xx without Location, or too many hops all end in the
                // same error.
                if (code < 300 || code > 399 || location == null || hops == 5) throw new HttpRequestException("官方服务器返回错误（HTTP " + code + "）。");
                uri = Policy.CheckUrl(new Uri(uri, location).AbsoluteUri, catalog);
            }
        }

        /// <summary>
        /// Windows must trust the file's Authenticode signature, and the signer's common name must begin with
        /// the vendor and a space, e.g. "Google LLC" for Google.
        /// </summary>
        internal static string Verify(string file, string vendor)
        {
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // Both blocks are unmanaged memory that WinVerifyTrust reads through pointers. They
            // must stay allocated until the call returns, and the finally frees them.
            IntPtr name = Marshal.StringToHGlobalUni(file), info = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
            int result;
            try
            {
                // fDeleteOld is false because the memory is freshly allocated and holds no earlier
                // structure.
                Marshal.StructureToPtr(new WintrustFileInfo { cbStruct = Marshal.SizeOf(typeof(WintrustFileInfo)), pcwszFilePath = name }, info, false);
                // No UI is shown, and the union is read as a file description; all other fields
                // stay zero.
                var data = new WintrustData { cbStruct = Marshal.SizeOf(typeof(WintrustData)), dwUIChoice = 2 /* WTD_UI_NONE */, dwUnionChoice = 1 /* WTD_CHOICE_FILE */, pFile = info };
                result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            }
            finally { Marshal.FreeHGlobal(info); Marshal.FreeHGlobal(name); }
            // Any nonzero status rejects the file, and the caller's finally then deletes it.
            if (result != 0) throw new InvalidDataException("安装包没有有效的厂商数字签名，已删除。");
            // The signer comes from the certificate embedded in the file, using its simple subject
            // name rather than the issuer's.
            string signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file)).GetNameInfo(X509NameType.SimpleName, false);
            // The trailing space stops a vendor from matching a longer word: vendor Acme accepts
            // Acme Inc but not Acmeware Inc.
            if (signer == null || !signer.StartsWith(vendor + " ", StringComparison.Ordinal)) throw new InvalidDataException("数字签名发布者不是 " + vendor + "，已删除。");
            return signer;
        }

        /// <summary>
        /// After Dispose the shared client can no longer send, so GetCatalog and Download must not
        /// be called again.
        /// </summary>
        public void Dispose() { http.Dispose(); }

        /// <summary>
        /// Field order and types must mirror the native WINTRUST_FILE_INFO, and cbStruct tells the
        /// API the managed size. Reordering the fields breaks the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WintrustFileInfo { public int cbStruct; public IntPtr pcwszFilePath, hFile, pgKnownSubject; }
        /// <summary>
        /// Mirrors the native WINTRUST_DATA in order. pFile holds the union member that
        /// dwUnionChoice selects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WintrustData
        {
            public int cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData; public int dwUIChoice, fdwRevocationChecks, dwUnionChoice;
            public IntPtr pFile; public int dwStateAction; public IntPtr hWVTStateData, pwszURLReference; public int dwProvFlags, dwUIContext;
            public IntPtr pSignatureSettings;
        }
        /// <summary>
        /// Returns 0 when the file's signature is trusted; any other value is a failure or error
        /// code.
        /// </summary>
        [DllImport("wintrust.dll")] private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WintrustData data);
    }
}
