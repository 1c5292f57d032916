/*
 * Settings for one conversion: file name template, integer progress callback, and output format,
 * colours, paper size, target version, page splitting and image quality, with defaults such as pdf
 * and A4.
 */
namespace CadConverter.Services
{
    public class ConvertOptions
    {
        public string FileNameTemplate { get; set; }
        public System.Action<int> ProgressCallback { get; set; }
        public string OutputFormat { get; set; } = "pdf";
        public string LineColor { get; set; } = "彩色";
        public string BgColor { get; set; } = "白色";
        public string PaperSize { get; set; } = "A4";
        public string TargetVersion { get; set; } = "R2018-R2022";
        public bool SplitPages { get; set; } = true;
        public string ImageQuality { get; set; } = "普通";
    }
}
