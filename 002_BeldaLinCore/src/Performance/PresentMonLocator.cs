/*
 * Finds the capture executable only in a tools/PresentMon folder under a given base directory, or
 * under the application base directory when none is given. When the file is absent it throws
 * FileNotFoundException naming the expected path.
 */
using System.IO;

namespace BeldaLin.Core.Performance
{
    /// <summary>
    /// Implementace hledání PresentMon CLI v produkčním prostředí.
    /// </summary>
    public sealed class PresentMonLocator : IPresentMonLocator
    {
        public const string ExeFileName = "PresentMon-2.6.0-x64.exe";

        private readonly string _toolsDir;

        public PresentMonLocator(string? baseDirectory = null)
        {
            string baseDir = string.IsNullOrWhiteSpace(baseDirectory)
                ? System.AppContext.BaseDirectory!
                : baseDirectory!;
            _toolsDir = Path.Combine(baseDir, "tools", "PresentMon");
        }

        public string Locate()
        {
            string fullPath = Path.Combine(_toolsDir, ExeFileName);
            if (!File.Exists(fullPath))
            {
                // Start catches this and adds the message to its not-found error text.
                throw new FileNotFoundException($"{ExeFileName} is not in {_toolsDir}.", fullPath);
            }
            return fullPath;
        }
    }
}
