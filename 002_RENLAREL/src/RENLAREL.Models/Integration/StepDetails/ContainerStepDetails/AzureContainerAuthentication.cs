namespace RENLAREL.Models.Integration.StepDetails.ContainerStepDetails;

/// <summary>
/// How the container group signs in to Azure.
/// </summary>
public class AzureContainerAuthentication
{
    public string ManagedIdentityName { get; set; }
}
