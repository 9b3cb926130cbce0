/*
 * Description of an action to execute: id, name, filter and reload flags, the apply field, whether
 * action SQL, list SQL and an apply value are defined, and the layout options.
 */
using System.Collections.Generic;

namespace RENLAREL.Models
{
    public class ExecuteActionData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool UseCellValueAsFilter { get; set; }
        public bool ReloadListAfterChangingFilter { get; set; }
        public string ApplyFromField { get; set; }

        public bool IsActionSqlDefined { get; set; }
        public bool IsListSqlDefined { get; set; }
        public bool IsApplyValueDefined { get; set; }


        public IReadOnlyCollection<LayoutOption> LayoutOptions { get; set; }

        /// <summary>
        /// Starts with an empty array, so LayoutOptions is not null unless a caller assigns null.
        /// </summary>
        public ExecuteActionData()
        {
            LayoutOptions = System.Array.Empty<LayoutOption>();
        }
    }
}
