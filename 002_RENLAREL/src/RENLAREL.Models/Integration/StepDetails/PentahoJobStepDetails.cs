using RENLAREL.Models.Parameters;

namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Details of a step that runs a Pentaho job on Carte.
/// </summary>
public class PentahoJobStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
    public string PentahoJobPath { get; set; }
    public string DataSourceID { get; set; }
    public string DataTargetID { get; set; }
    public List<StepDetailsParameter> Parameters { get; set; } = new();

    public PentahoJobStepDetails()
    {
        this.StepTypeCode = "PentahoJob";
    }
}
