// Stand-in for updater.exe, the program that UpdateService.StartUpdate hands the update to and
// that nothing provides. Run as `updater --url U --hash H --dir D --exe E --pid P`: it waits for
// process P to end, downloads the package from U, refuses it when its SHA-256 differs from H,
// unpacks it into D and starts E there.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace Updater
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
            foreach (var name in new[] { "url", "hash", "dir", "exe" })
            {
                if (!options.ContainsKey(name)) { Console.Error.WriteLine($"缺少参数 --{name}"); return 1; }
            }

            if (options.TryGetValue("pid", out var pidText) && int.TryParse(pidText, out int pid))
            {
                try { Process.GetProcessById(pid).WaitForExit(60000); }
                catch (ArgumentException) { }
            }

            string package = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                using (var http = new HttpClient())
                    File.WriteAllBytes(package, http.GetByteArrayAsync(options["url"]).GetAwaiter().GetResult());

                string actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package)));
                if (!actual.Equals(options["hash"], StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine($"更新包校验失败：SHA-256 为 {actual}，应为 {options["hash"]}");
                    return 2;
                }

                Directory.CreateDirectory(options["dir"]);
                ZipFile.ExtractToDirectory(package, options["dir"], overwriteFiles: true);
                Console.WriteLine("更新完成：" + options["dir"]);

                string exe = Path.Combine(options["dir"], options["exe"]);
                if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = options["dir"] });
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("更新失败：" + ex.Message);
                return 3;
            }
            finally
            {
                try { File.Delete(package); } catch { }
            }
        }
    }
}
