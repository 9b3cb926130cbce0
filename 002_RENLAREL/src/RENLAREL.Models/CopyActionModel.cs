/*
 * Request naming the action to copy from and the action to copy to.
 */
namespace RENLAREL.Models
{
    public class CopyActionModel
    {
        public string SourceActionID { get; set; }
        public string TargetActionID { get; set; }
    }
}
