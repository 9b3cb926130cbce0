namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Details of a step whose type this version does not support.
/// </summary>
public class NotSupportedStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
}
