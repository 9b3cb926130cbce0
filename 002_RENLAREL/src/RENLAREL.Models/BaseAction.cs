/*
 * Stored definition of an action: id, order and active flag, required write rights, a condition,
 * list SQL with its layout, action SQL, the apply-from field, and flags for filtering, saving and
 * reloading around the action.
 */
namespace RENLAREL.Models
{
    public class BaseAction
    {
        public string ActionID { get; set; }
        public long OrderIndex { get; set; }
        public bool Active { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool RequiresClusterWriteRights { get; set; }
        public bool RequiresWriteRights { get; set; }
        public string Condition { get; set; }
        public string ListSQL { get; set; }
        /// <summary>
        /// Raw layout string. Action and ImportAction hide it with a property computed from
        /// LayoutOptions.
        /// </summary>
        public string ListLayout { get; set; }
        public bool SetCellValueAsFilter { get; set; }
        public bool ReloadListAfterChangingFilter { get; set; }
        public string ActionSQL { get; set; }
        public string ApplyFromField { get; set; }
        public bool SaveBeforeAction { get; set; }
        public bool SaveAfterAction { get; set; }
        public bool ReloadTreeAfterAction { get; set; }
        public bool ReloadDetailsAfterAction { get; set; }
    }
}
