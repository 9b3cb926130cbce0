/*
 * Resolves a relative path against the current directory and normalizes it through a file URI.
 */
using System;
using System.IO;

namespace RENLAREL.Core.Extensions
{
    public static class PathExt
    {
        public static string GetAbsolutePath(string relativePath)
        {
           return Path.GetFullPath(new Uri(Path.GetFullPath(relativePath)).LocalPath);
        }
    }
}
