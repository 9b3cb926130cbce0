/*
 * Bundle of actions, connectors and modules exported together with license key, version and
 * database name metadata.
 */
using System.Collections.Generic;
using RENLAREL.Models.Connectors.ContentServer;
using RENLAREL.Models.Modules.ContentServer;

namespace RENLAREL.Models
{
    public class ContentServerExport
    {
        public string RENLARELLicenseKey { get; set; }
        public string RENLARELVersion { get; set; }
        public string DBVersion { get; set; }
        public string DBName { get; set; }

        public List<BaseAction> Actions { get; set; }

        public List<ContentServerConnector> Connectors { get; set; }

        public List<ContentServerModule> Modules { get; set; }
        /// <summary>
        /// Starts all three lists empty, so items can be added and the lists serialized without
        /// null checks.
        /// </summary>
        public ContentServerExport()
        {
            Actions = new List<BaseAction>();
            Connectors = new();
            Modules = new();
        }
    }
}
