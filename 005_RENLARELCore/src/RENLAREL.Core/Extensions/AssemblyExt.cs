/*
 * Opens an embedded resource by prefixing the file name with the assembly's simple name, so
 * assembly Foo and file a.json look up Foo.a.json.
 */
using System.IO;
using System.Reflection;

namespace RENLAREL.Core.Extensions
{
    public static class AssemblyExt
    {
        public static Stream GetStream(this Assembly assembly, string fileName)
        {
            var assemblyName = assembly.FullName?.Split(',')[0];
            var resource = assemblyName + "." + fileName;
            return assembly.GetManifestResourceStream(resource);
        }
    }
}
