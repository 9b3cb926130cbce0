/*
 * Record of one action execution: the user, the action id, the start location, the time, the
 * execution type and its SQL text.
 */
using System;

namespace RENLAREL.Models
{
    public class ActionLogEntry
    {
        public string ExecutionUser { get; set; }
        public string ActionID { get; set; }
        public string StartLocation { get; set; }
        public DateTime ExecutionTime { get; set; }
        public string ExecutionType { get; set; }
        public string ExecutionSQL { get; set; }
    }
}
