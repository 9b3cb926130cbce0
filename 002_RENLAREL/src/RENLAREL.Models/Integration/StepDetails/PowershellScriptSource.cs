namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Where the script of a PowerShell step comes from.
/// </summary>
public enum PowershellScriptSource
{
    ServerFileSystem,
    Editor,
    CustomScript
}
