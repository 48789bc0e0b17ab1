/*
 * Strips the last extension from a file name, e.g. "pkg_1.0.0.zip" becomes "pkg_1.0.0".
 */
using System;
using System.IO;

namespace CalbeTor.Domain.Infrastructure
{
    public static class Extensions
    {
        public static string GetFileNameNoExtension(this FileInfo fi)
        {
            // ChangeExtension with an empty extension leaves a trailing dot ("pkg_1.0.0."), which
            // TrimEnd removes.
            return Path.ChangeExtension(fi.Name, string.Empty)
                .TrimEnd('.');
        }

    }
}
