/*
 * Carries context data that step validators compare against, such as known data source IDs and
 * connectors.
 */
using RENLAREL.Models.Connectors;
namespace RENLAREL.Validators
{
    public class ValidationPayload
    {
        public IEnumerable<string> DataSourceIds { get; set; }
        public IEnumerable<Connector> Connectors { get; set; }
        public bool UseConnectorsFromDatabase { get; set; }

        /// <summary>
        /// Both lists start empty rather than null.
        /// </summary>
        public ValidationPayload()
        {
            DataSourceIds = new List<string>();
            Connectors = new List<Connector>();
        }
    }
}
