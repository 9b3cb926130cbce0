using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Models.Integration.StepDetails.ContainerStepDetails;

/// <summary>
/// Details of a step that runs a container in Azure Container Instances.
/// </summary>
public class ContainerStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
    public string ResourceGroupName { get; set; }
    public AzureContainerConfig ContainerConfig { get; set; }
    public AzureContainerAuthentication Authentication { get; set; }
    public AzureContainerTargetStorage TargetStorage { get; set; }
    public AzureContainerNetworkSettings NetworkSettings { get; set; }

    public ContainerStepDetails()
    {
        this.StepTypeCode = "Container";
    }
}
