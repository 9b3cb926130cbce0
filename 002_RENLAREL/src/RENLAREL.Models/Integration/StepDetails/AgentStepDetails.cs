namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Details of a step run by an agent for a module and companies.
/// </summary>
public class AgentStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
    public string ModuleID { get; set; }
    public string[] CompanyKeys { get; set; } = Array.Empty<string>();

    public AgentStepDetails()
    {
        this.StepTypeCode = "Agent";
    }
}
