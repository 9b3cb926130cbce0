namespace RENLAREL.Models.AzureStorage;

/// <summary>
/// How to reach an Azure blob container or file share.
/// </summary>
public class AzureStorageConnectionDetails
{
    /// <summary>
    /// "BlobStorage" or "FileStorage".
    /// </summary>
    public string AzureStorageType { get; set; }

    /// <summary>
    /// "AccessKey" (account name and key) or a sign-in through the storage URL.
    /// </summary>
    public string AuthenticationType { get; set; }
    public string StorageAccountName { get; set; }
    public string AccessKey { get; set; }
    public string StorageUrl { get; set; }
    public string ContainerName { get; set; }
    public string ShareName { get; set; }
    public string Subfolder { get; set; }
}
