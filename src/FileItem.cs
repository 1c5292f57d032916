/*
 * Plain mutable record for one queued file: its path, display name and size text, a page range
 * that defaults to 1, a status label and progress.
 */
using System.Runtime.CompilerServices;

namespace CadConverter
{
    public class FileItem
    {
        public string FilePath { get; set; } = "";
        public string FileName { get; set; } = "";
        public string FileSize { get; set; } = "";
        public int PageCount { get; set; } = 1;
        public int StartPage { get; set; } = 1;
        public int EndPage { get; set; } = 1;
        public string Status { get; set; } = "等待中";
        public int Progress { get; set; } = 0;
    }
}
