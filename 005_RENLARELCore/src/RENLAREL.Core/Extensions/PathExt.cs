using System;
using System.IO;

namespace RENLAREL.Core.Extensions
{
    public static class  PathExt
    {
        /// <summary>
        /// Get absolute path for a given relative path
        /// </summary>
        /// <param name="relativePath">relative path e.g ..\..\path\file.cs</param>
        /// <returns> a complete path string</returns>

        public static string GetAbsolutePath(string relativePath)
        {
            // Relative input resolves against the current working directory, e.g. ..\a from C:\x\y
            // gives C:\x\a.
            return Path.GetFullPath(new Uri(Path.GetFullPath(relativePath)).LocalPath);
        }
    }
}
