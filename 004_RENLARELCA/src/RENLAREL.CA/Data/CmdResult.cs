/*
 * Command outcome: Status, successful by default, plus captured standard output.
 */
namespace RENLAREL.CA.Data
{
    public class CmdResult
    {
        public Status Status { get;  set; } = new Status();
        public string StandardOutput { get; set; } = string.Empty;
    }
}
