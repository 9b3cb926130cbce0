namespace RENLAREL.Models.Integration.StepDetails.ContainerStepDetails;

/// <summary>
/// The Azure file share mounted into the container.
/// </summary>
public class AzureContainerTargetStorage
{
    public string AzureStorageDataSourceId { get; set; }
    public string VolumeName { get; set; }
    public string ShareName { get; set; }
}
