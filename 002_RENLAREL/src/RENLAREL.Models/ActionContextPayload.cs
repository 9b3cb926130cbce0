/*
 * Context sent with an action request: level and area strings, the planning and action metadata
 * contexts, and the changed PDT cell.
 */
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.PDT;

namespace RENLAREL.Models
{
    public class ActionContextPayload
    {
        public string Level { get; set; }
        public string Area { get; set; }
        public PlanningContext PlanningContext { get; set; }
        public ActionContext ActionMetadataContext { get; set; }
        public PDTChangedCell PDTCell { get; set; }
    }
}
