/*
 * Writes license text to a new temporary file with a .lic extension and returns the file's path.
 * The empty file that GetTempFileName creates is renamed, not copied. Each call registers its own
 * process-exit handler, which deletes the file and swallows any failure, so exit is never
 * interrupted.
 */
using System;
using System.IO;

namespace LemonTree.Automation
{
    public static class TempLicenseFile
    {
        public static string Create(string content)
        {
            var tempFile = Path.GetTempFileName();
            var tempFilePath = Path.ChangeExtension(tempFile, ".lic");
            File.Move(tempFile, tempFilePath);

            File.WriteAllText(tempFilePath, content);

            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try
                {
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                }
                catch
                {
                }
            };

            return tempFilePath;
        }
    }
}
