using System.Runtime.InteropServices;

namespace RENLAREL.WPF.Utils
{
    /// <summary>
    /// The Windows shell's ShellLink COM class; cast to <see cref="IShellLink"/> to set it up
    /// and to System.Runtime.InteropServices.ComTypes.IPersistFile to save it.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    public class ShellLink
    {
    }
}
