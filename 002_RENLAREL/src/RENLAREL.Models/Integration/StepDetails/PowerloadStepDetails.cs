namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Details of a step that recalculates (powerloads) a cluster, a factory or a product line.
/// </summary>
public class PowerloadStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
    public string Cluster { get; set; }
    public string Factory { get; set; }
    public string ProductLine { get; set; }

    public PowerloadStepDetails()
    {
        this.StepTypeCode = "Powerload";
    }
}
