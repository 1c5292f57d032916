/*
 * Outcome of one conversion: a success flag plus message and output path, both strings starting
 * empty.
 */
namespace CadConverter.Services
{
    public class ConvertResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public string OutputPath { get; set; } = "";
    }
}
