namespace RENLAREL.Models.Integration.StepDetails.ContainerStepDetails;

/// <summary>
/// The container to run: registry, image, resources and start command.
/// </summary>
public class AzureContainerConfig
{
    public string AzureContainerRegistryServer { get; set; }
    public string ImageName { get; set; }
    public string ContainerGroupName { get; set; }
    public string ContainerName { get; set; }
    public double NumberOfProcessors { get; set; }
    public double MemoryInGB { get; set; }

    /// <summary>
    /// Startup command, its parts separated by commas.
    /// </summary>
    public string StartupCommand { get; set; }
}
