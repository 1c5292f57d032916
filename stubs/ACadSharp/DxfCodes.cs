// Part of the ACadSharp stand-in (see Model.cs): DXF group codes, their value types, and the
// text encodings that DXF files use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ACadSharp.IO
{
    internal enum DxfValueType { String, Double, Int16, Int32, Int64, Bool, Binary }

    internal readonly struct DxfPair
    {
        public int Code { get; }
        public string Value { get; }
        public DxfPair(int code, string value) { Code = code; Value = value; }

        public double AsDouble => double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        public long AsLong => long.TryParse(Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : (long)AsDouble;
        public int AsInt => (int)AsLong;
    }

    internal static class DxfCodes
    {
        public const string BinarySentinel = "AutoCAD Binary DXF\r\n\u001a\0";

        /// <summary>The value type of a group code, as the DXF reference assigns them.</summary>
        public static DxfValueType TypeOf(int code)
        {
            if (code >= 10 && code <= 59 || code >= 110 && code <= 149 || code >= 210 && code <= 239
                || code >= 460 && code <= 469 || code >= 1010 && code <= 1059) return DxfValueType.Double;
            if (code >= 60 && code <= 79 || code >= 170 && code <= 179 || code >= 270 && code <= 289
                || code >= 370 && code <= 389 || code >= 400 && code <= 409 || code >= 1060 && code <= 1070) return DxfValueType.Int16;
            if (code >= 90 && code <= 99 || code >= 420 && code <= 429 || code >= 440 && code <= 459 || code == 1071) return DxfValueType.Int32;
            if (code >= 160 && code <= 169) return DxfValueType.Int64;
            if (code >= 290 && code <= 299) return DxfValueType.Bool;
            if (code >= 310 && code <= 319 || code == 1004) return DxfValueType.Binary;
            return DxfValueType.String;
        }

        /// <summary>UTF-8 from R2007 (AC1021) on; before that the $DWGCODEPAGE, such as ANSI_936.</summary>
        public static Encoding EncodingFor(string acadVer, string codePage)
        {
            if (string.CompareOrdinal(acadVer ?? "", "AC1021") >= 0) return new UTF8Encoding(false);
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var m = Regex.Match(codePage ?? "", @"(\d+)");
            try { return m.Success ? Encoding.GetEncoding(int.Parse(m.Value)) : Encoding.GetEncoding(1252); }
            catch { return Encoding.GetEncoding(1252); }
        }

        /// <summary>Turns \U+XXXX escapes back into characters.</summary>
        public static string Unescape(string s) =>
            s.Contains("\\U+") ? Regex.Replace(s, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString()) : s;

        /// <summary>Writes characters the code page cannot hold as \U+XXXX escapes.</summary>
        public static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                sb.Append(c < 128 ? c.ToString() : $"\\U+{(int)c:X4}");
            return sb.ToString();
        }

        public static string Format(double d) => d.ToString("R", CultureInfo.InvariantCulture);

        internal static readonly Encoding Latin1 = Encoding.Latin1;
    }
}
