/*
 * Request to run an action: its context payload, data keyed by string, the action itself and its
 * id.
 */
using System.Collections.Generic;

namespace RENLAREL.Models
{
    public class ExecuteActionModel
    {
        public ActionContextPayload ContextPayload { get; set; }

        public IDictionary<string, object> Data { get; set; }
        public Action Action { get; set; }
        public string ActionId { get; set; }
    }
}
