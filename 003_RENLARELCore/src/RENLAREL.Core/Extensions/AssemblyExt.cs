/*
 * Opens an embedded resource whose name is the assembly's simple name followed by the file name.
 */
using System.IO;
using System.Reflection;

namespace RENLAREL.Core.Extensions
{
    public static class AssemblyExt
    {
        public static Stream GetStream(this Assembly assembly, string fileName)
        {
            // Takes the text before the first comma of FullName.
            string assemblyName = assembly.FullName!.Split(',')[0];

            string fullFileName = $"{assemblyName}.{fileName}";
            return assembly.GetManifestResourceStream(fullFileName)!;
        }
    }
}
