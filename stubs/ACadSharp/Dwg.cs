// Part of the ACadSharp stand-in (see Model.cs). DWG is a closed binary format that no package
// served here reads or writes, and a codec would outgrow every caller, so this is a plain
// stand-in: DwgWriter writes the six characters of Header.Version (AC1015...AC1032) and then the
// whole document as the DXF writer writes it; DwgReader reads such files back and refuses any
// other DWG with an exception that says why.
using System;
using System.IO;
using System.Text;

namespace ACadSharp.IO
{
    public class DwgWriter : IDisposable
    {
        private readonly string _path;
        private readonly CadDocument _doc;

        public DwgWriter(string path, CadDocument document)
        {
            _path = path;
            _doc = document;
        }

        public void Write()
        {
            using var fs = new FileStream(_path, FileMode.Create, FileAccess.Write);
            var version = _doc.Header.Version == ACadVersion.Unknown ? ACadVersion.AC1032 : _doc.Header.Version;
            var tag = Encoding.ASCII.GetBytes(version.ToString());
            fs.Write(tag, 0, tag.Length);
            new DxfWriter(fs, _doc, false).Write();
        }

        public void Dispose() { }
    }

    public static class DwgReader
    {
        public static CadDocument Read(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            string tag = data.Length >= 6 ? Encoding.ASCII.GetString(data, 0, 6) : "";
            if (!tag.StartsWith("AC10"))
                throw new InvalidDataException("不是 DWG 文件");
            byte[] rest = new byte[data.Length - 6];
            Array.Copy(data, 6, rest, 0, rest.Length);
            string start = Encoding.ASCII.GetString(rest, 0, Math.Min(16, rest.Length)).TrimStart();
            if (!start.StartsWith("0\r\nSECTION") && !start.StartsWith("0\nSECTION"))
                throw new NotSupportedException($"无法读取此 DWG 文件（{tag}）：本版本只能读取由本程序写出的 DWG，其他 DWG 请先另存为 DXF");
            var doc = new DxfReader(rest).Read();
            if (Enum.TryParse(tag, out ACadVersion version)) doc.Header.Version = version;
            return doc;
        }
    }
}
