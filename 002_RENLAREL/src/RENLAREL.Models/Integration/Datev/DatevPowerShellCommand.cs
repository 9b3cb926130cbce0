using RENLAREL.Models.Result;

namespace RENLAREL.Models.Integration.Datev;

/// <summary>
/// A KrExport call for one template, company and financial year.
/// </summary>
public class DatevPowerShellCommand : PowerShellCommand
{
    public DatevProcessExecutionDetails ExecutionDetails { get; set; }
}
