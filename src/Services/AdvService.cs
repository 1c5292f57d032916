/*
 * Fetches ad entries and two link addresses from the same server AuthService uses, through its
 * request helper and shared HTTP client, and keeps downloaded ad images in a per-user disk cache.
 * Every public method turns any failure, including a non-success status, into null instead of
 * throwing, so callers need only a null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace CadConverter.Services
{
    /// <summary>一条广告：图片地址与点击后打开的链接。</summary>
    public class AdvItem
    {
        public string Adv_url { get; set; } = "";
        public string Target_url { get; set; } = "";
    }

    /// <summary>
    /// 广告位、软件定制与问题反馈链接，与 AuthService 使用同一服务器。
    /// </summary>
    public static class AdvService
    {
        private static readonly string CacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadConverter", "adv_cache");

        /// <summary>
        /// Both arguments are escaped before they go into the query string.
        /// </summary>
        public static async Task<List<AdvItem>?> GetAdvListAsync(string software, string position)
        {
            try
            {
                return await AuthService.GetJsonAsync<List<AdvItem>>(
                    $"/api/v1/adv/list/?software={Uri.EscapeDataString(software)}&position={Uri.EscapeDataString(position)}");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 图片按地址的摘要缓存在本地；缓存未超过 maxAge 时直接返回，否则重新下载。失败时返回 null。
        /// </summary>
        public static async Task<string?> GetCachedAdImagePathAsync(string url, TimeSpan maxAge)
        {
            try
            {
                // The cache name is the hex SHA-256 of the full URL plus the extension of its
                // path, so one address always maps to one file; an image URL ending in .png with
                // any query becomes the hash followed by .png.
                string path = Path.Combine(CacheDir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))) + Path.GetExtension(new Uri(url).AbsolutePath));
                // Freshness is judged by the file's last write time against local time, and a
                // stale file is overwritten by the new download.
                if (File.Exists(path) && DateTime.Now - File.GetLastWriteTime(path) < maxAge) return path;
                byte[] data = await AuthService.Http.GetByteArrayAsync(url);
                // The directory is created only once a download has succeeded.
                Directory.CreateDirectory(CacheDir);
                await File.WriteAllBytesAsync(path, data);
                return path;
            }
            catch
            {
                return null;
            }
        }

        public static Task<string?> GetCustomUrlAsync() =>
            AuthService.GetUrlAsync($"/api/v1/adv/custom_url/?software={AuthService.SoftwareNumber}");

        public static Task<string?> GetFeedbackUrlAsync() =>
            AuthService.GetUrlAsync($"/api/v1/adv/feedback_url/?software={AuthService.SoftwareNumber}");
    }
}
