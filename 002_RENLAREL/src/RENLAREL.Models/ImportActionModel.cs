/*
 * Request body that holds the actions to import.
 */
using System.Collections.Generic;

namespace RENLAREL.Models
{
    public class ImportActionModel
    {
        public IEnumerable<ImportAction> Actions { get; set; }
    }
}
