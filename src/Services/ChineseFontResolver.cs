/*
 * Supplies PdfSharpCore with a single font file for every family and style request, so that
 * embedded text uses a font carrying Chinese glyphs. ResolveTypeface answers every request with
 * the face name SimHei, and PdfSharpCore then asks GetFont for that face's bytes. GetFont gets
 * them from GetSimHei. GetSimHei searches the application's fonts folder first and the system font
 * folder second, and caches the first file it reads for later calls.
 */
using System;
using System.IO;
using System.Linq;
using PdfSharpCore.Fonts;

namespace CadConverter.Services
{
    /// <summary>
    /// PDFsharpCore 中文字体解析器（单例）。
    /// 用于解决 PDF 中文文本显示为小黑方块/方格的问题：PDFsharpCore 默认使用 WinAnsiEncoding，
    /// 仅支持 199 个西欧字符，不包含中文。有了 IFontResolver 后，PDFsharpCore 使用 Identity-H 编码，
    /// 将 Unicode 码点直接映射为字形 ID，从而正确显示中文。
    /// </summary>
    internal sealed class ChineseFontResolver : IFontResolver
    {
        /// <summary>单例实例（PDFsharpCore 的 GlobalFontSettings.FontResolver 要求此类型实例）。</summary>
        public static readonly ChineseFontResolver Instance = new ChineseFontResolver();

        /// <summary>
        /// Cached font file contents. They stay null until a search succeeds, so a failed search
        /// runs again on the next call.
        /// </summary>
        private byte[]? _simHeiBytes;
        /// <summary>
        /// Guards the search and the cache write, so that concurrent first calls read the font file
        /// only once.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>解析器需提供的默认字体名；需与 ResolveTypeface 返回的 FaceName 一致。</summary>
        public string DefaultFontName => "SimHei";

        /// <summary>
        /// 将请求的字体（如 "Arial"、"SimHei"）映射为解析器支持的字体，并返回字体描述。
        /// 所有字形均需完整支持中文，故统一映射到同一份中文字体文件。
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // Family name and style flags are ignored, so Arial bold and SimHei regular map to the
            // same face. Bold and italic requests therefore get the regular glyphs.
            return new FontResolverInfo("SimHei");
        }

        /// <summary>
        /// 根据字体名返回该字体的 OpenType 字节。
        /// 优先从应用程序 fonts 目录加载 SimHei.ttf，回退到系统字体目录。
        /// </summary>
        public byte[]? GetFont(string faceName)
        {
            if (string.Equals(faceName, "SimHei", StringComparison.OrdinalIgnoreCase))
            {
                byte[]? bytes = GetSimHei();
                if (bytes != null) return bytes;
            }
            // Reached for any face name other than SimHei, or when no font file could be found.
            // The caller receives the exception.
            throw new InvalidOperationException(
                "无法加载中文字体文件（SimHei.ttf）。请在系统或应用fonts目录中提供中文字体。");
        }

        private byte[]? GetSimHei()
        {
            if (_simHeiBytes != null) return _simHeiBytes;
            lock (_lock)
            {
                // Checked again inside the lock because another thread may have filled the cache
                // while this one waited.
                if (_simHeiBytes != null) return _simHeiBytes;
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fonts");
                if (Directory.Exists(dir))
                {
                    // 优先：直接匹配 simhei.ttf
                    string? path = Directory.GetFiles(dir, "simhei.ttf", SearchOption.AllDirectories).FirstOrDefault();
                    // 回退：任意 TTF 字体，优先以 sim 开头的文件
                    if (path == null)
                    {
                        var all = Directory.GetFiles(dir, "*.ttf", SearchOption.AllDirectories);
                        // Sorts names that start with sim (any case) ahead of the rest. For
                        // example, arial.ttf and simkai.ttf yield simkai.ttf. OrderBy is stable,
                        // so ties keep the order GetFiles returned.
                        path = all.OrderBy(p => Path.GetFileName(p).StartsWith("sim", StringComparison.OrdinalIgnoreCase) ? 0 : 1).FirstOrDefault();
                    }
                    if (path != null)
                    {
                        _simHeiBytes = File.ReadAllBytes(path);
                        return _simHeiBytes;
                    }
                }
                // 回退：系统字体目录中优先常见 TTF
                try
                {
                    string sysFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                    if (Directory.Exists(sysFonts))
                    {
                        // Tried in this order; the first existing file with a .ttf extension is
                        // read and cached.
                        foreach (string name in new[] { "simhei.ttf", "simkai.ttf", "msyh.ttf", "msyh.ttc", "youyuan.ttf" })
                        {
                            string p = Path.Combine(sysFonts, name);
                            if (File.Exists(p) && Path.GetExtension(p).Equals(".ttf", StringComparison.OrdinalIgnoreCase))
                            {
                                _simHeiBytes = File.ReadAllBytes(p);
                                return _simHeiBytes;
                            }
                        }
                    }
                }
                catch { }
            }
            return null;
        }
    }
}
