using RENLAREL.Models.Parameters;

namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Details of a step that runs a PowerShell script.
/// </summary>
public class PowerShellScriptStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
    public string PathOfScriptFile { get; set; }
    public string PowershellScriptContent { get; set; }
    public string PowershellVersion { get; set; }
    public PowershellScriptSource PowershellScriptSource { get; set; }
    public List<StepDetailsParameter> Parameters { get; set; } = new();

    public PowerShellScriptStepDetails()
    {
        this.StepTypeCode = "PowerShellScript";
    }
}
