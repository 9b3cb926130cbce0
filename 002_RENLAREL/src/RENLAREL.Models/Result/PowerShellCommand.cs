namespace RENLAREL.Models.Result;

/// <summary>
/// An executable or script and its arguments.
/// </summary>
public class PowerShellCommand
{
    public string Command { get; set; }
    public string Parameters { get; set; }
}
