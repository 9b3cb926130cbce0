/*
 * Request to verify one action against a read-only set of context payloads.
 */
using System.Collections.ObjectModel;

namespace RENLAREL.Models
{
    public class VerifyPDTAction
    {
        public string ActionId { get; set; }
        public ReadOnlyCollection<ActionContextPayload> Payloads { get; set; }
    }
}
