namespace RENLAREL.Models;

/// <summary>
/// Output parameters a command can ask for; the name is the parameter name (@OutputID).
/// </summary>
public enum SqlCommandOutputParams
{
    OutputID
}
