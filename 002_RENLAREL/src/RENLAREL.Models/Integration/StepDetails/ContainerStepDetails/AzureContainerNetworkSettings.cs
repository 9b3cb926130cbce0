namespace RENLAREL.Models.Integration.StepDetails.ContainerStepDetails;

/// <summary>
/// The virtual network and subnet the container group joins.
/// </summary>
public class AzureContainerNetworkSettings
{
    public string VNetName { get; set; }
    public string SubnetName { get; set; }
}
