using Azure.Storage.Blobs;
using Azure;
using RENLAREL.Models.AzureStorage;

namespace RENLAREL.Services.AzureStorage;

// This service contains the shared Azure Storage methods for both blob and container.

public class AzureStorageService : IAzureStorageService
{
    public string GetConnectionStringOrUrl(AzureStorageConnectionDetails azureStorageConnectionDetails)
    {
        ArgumentNullException.ThrowIfNull(azureStorageConnectionDetails);
        return azureStorageConnectionDetails.AuthenticationType switch
        {
            "AccessKey" => GetConnectionString(azureStorageConnectionDetails.StorageAccountName, azureStorageConnectionDetails.AccessKey),
            "SASToken" => GetSasTokenConnectionUrl(azureStorageConnectionDetails.StorageAccountName, azureStorageConnectionDetails.AccessKey),
            _ => throw new InvalidOperationException("Unsupported authentication type: " + azureStorageConnectionDetails.AuthenticationType)
        };
    }

    private static string GetConnectionString(string storageAccountName, string accessKey)
    {
        return $"DefaultEndpointsProtocol=https;AccountName={storageAccountName};AccountKey={accessKey};EndpointSuffix=core.windows.net";
    }

    private static string GetSasTokenConnectionUrl(string storageAccountName, string sasToken)
    {
        var prefix = sasToken.StartsWith('?') ? string.Empty : "?";
        return $"https://{storageAccountName}.blob.core.windows.net/{prefix}{sasToken}";
    }
}
