/*
 * Flags that choose which object kinds an export includes: actions, connectors, modules.
 */
namespace RENLAREL.Models
{
    public class ExportRenlarelObjects
    {
        public bool ExportActions { get; set; }
        public bool ExportConnectors { get; set; }
        public bool ExportModules { get; set; }
    }
}
