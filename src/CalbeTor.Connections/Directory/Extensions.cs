/*
 * Moves a file without overwriting anything: the given path is used if it is free, otherwise
 * name(2).ext, name(3).ext and so on. For example, if report.txt and report(2).txt both exist, the
 * file becomes report(3).txt.
 */
using System.IO;

namespace CalbeTor.Connections.Directory
{
    public static class Extensions
    {
        public static void SafeMoveTo(this FileInfo self, string destinationFilePath)
        {
            string nextFreeFilename = GetNextFreeFile(destinationFilePath, 1);
            self.MoveTo(nextFreeFilename);
        }

        private static string GetNextFreeFile(string filepath, int count)
        {
            FileInfo file = new FileInfo(filepath);
            string name = filepath;
            if (count > 1)
            {
                name = Path.Combine(file.DirectoryName, $"{Path.GetFileNameWithoutExtension(file.Name)}({count}){file.Extension}");
            }

            if (File.Exists(name))
            {
                return GetNextFreeFile(filepath, count + 1);
            }

            return name;
        }
    }
}
