/*
 * Checks a downloaded software catalog before it is used. Parse deserializes the JSON into Catalog
 * and AppItem objects, then checks the header fields and every entry. It requires each entry's
 * publisher to equal the one its id prefix maps to, and each download URL to pass CheckUrl against
 * a fixed host list. Any failure throws InvalidDataException, so callers get either a fully
 * checked Catalog or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Cyrilia.Downloads
{
    internal static class Policy
    {
        public const string CatalogUrl = "https://zenbetix.com/downloads/common-software.json";
        /// <summary>
        /// Hosts match exactly, ignoring case, so a subdomain of a listed host is rejected.
        /// </summary>
        static readonly HashSet<string> Hosts = new HashSet<string>(new[] {
            "qqdl.gtimg.cn","dldir1.qq.com","dldir1v6.qq.com","aka.ms","go.microsoft.com",
            "download.microsoft.com","download.visualstudio.microsoft.com",
            "msedge.sf.dl.delivery.mp.microsoft.com","dl.google.com"}, StringComparer.OrdinalIgnoreCase);

        public static Uri CheckUrl(string value, bool catalog)
        {
            Uri u;
            if (!Uri.TryCreate(value, UriKind.Absolute, out u) || u.Scheme != "https" || u.Port != 443 ||
                u.UserInfo.Length > 0 || u.Fragment.Length > 0 || (catalog
                ? !string.Equals(u.Host, "zenbetix.com", StringComparison.OrdinalIgnoreCase)
                : !Hosts.Contains(u.Host)))
                throw new InvalidDataException("下载地址不在官方来源白名单内，已拒绝。");
            return u;
        }

        public static string Vendor(string id)
        {
            if (id == null) throw new InvalidDataException("缺少软件编号。");
            // Each id is a fixed prefix plus optional lowercase dash segments: "chrome-beta"
            // matches the second pattern, while "Chrome" or "chrome_x" reaches the final throw.
            if (Regex.IsMatch(id, @"^(qq|wechat)(-[a-z0-9]+)*$")) return "Tencent";
            if (Regex.IsMatch(id, @"^chrome(-[a-z0-9]+)*$")) return "Google";
            if (Regex.IsMatch(id, @"^(vc|webview2|net48)(-[a-z0-9]+)*$")) return "Microsoft";
            throw new InvalidDataException("不支持的软件编号。");
        }

        public static Catalog Parse(string json)
        {
            // The length is capped before deserializing, and the serializer uses the same cap plus
            // a nesting limit of 12.
            if (json == null || json.Length > 512000) throw new InvalidDataException("下载清单过大。");
            var serializer = new JavaScriptSerializer { MaxJsonLength = 512000, RecursionLimit = 12 };
            var c = serializer.Deserialize<Catalog>(json);
            DateTimeOffset at;
            // updatedAt only has to parse as a date; the parsed value is discarded.
            if (c == null || c.schemaVersion != 1 || c.apps == null || c.apps.Length < 1 || c.apps.Length > 30 || !DateTimeOffset.TryParse(c.updatedAt, out at))
                throw new InvalidDataException("下载清单格式错误。");
            // A repeated id makes Add return false and fails the entry; a null id reaches Vendor
            // and throws there.
            var ids = new HashSet<string>();
            foreach (var a in c.apps)
            {
                // The arch "any" is allowed only for the exact ids webview2 and net48. The file
                // name can't contain path separators, and the size must lie between 50,000 and
                // 2,000,000,000 bytes.
                if (a == null || !ids.Add(a.id) || Vendor(a.id) != a.publisher
                    || string.IsNullOrWhiteSpace(a.name) || a.name.Length > 80
                    || string.IsNullOrWhiteSpace(a.version) || a.version.Length > 80
                    || a.description == null || a.description.Length > 500
                    || !(a.arch == "x64" || (a.arch == "any" && new[] { "webview2", "net48" }.Contains(a.id)))
                    || a.fileName == null || !Regex.IsMatch(a.fileName, @"^[a-zA-Z0-9_.-]+\.(exe|msi)$")
                    || a.sizeBytes < 50000 || a.sizeBytes > 2000000000L)
                    throw new InvalidDataException("下载清单包含无效条目。");
                // The returned Uri is discarded; only the throw matters here.
                CheckUrl(a.url, false);
            }
            return c;
        }
    }

    /// <summary>
    /// The property names are the JSON keys that the serializer binds to.
    /// </summary>
    internal sealed class AppItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string version { get; set; }
        public string arch { get; set; }
        public string url { get; set; }
        public string fileName { get; set; }
        public string publisher { get; set; }
        public string description { get; set; }
        public long sizeBytes { get; set; }
    }

    internal sealed class Catalog
    {
        public int schemaVersion { get; set; }
        public string updatedAt { get; set; }
        public string[] notices { get; set; }
        public AppItem[] apps { get; set; }
    }

    internal sealed class DownloadProgress
    {
        public long Received, Total;
        public double Seconds;
    }
}
