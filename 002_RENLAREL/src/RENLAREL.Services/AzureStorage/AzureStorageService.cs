/*
 * Turns stored connection details into the string the storage clients take. For AccessKey this is
 * an account connection string, with an endpoint override when a storage URL is set. For SASToken
 * it is a service URL carrying the token as its query. Any other authentication type throws.
 */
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
            "AccessKey" => GetConnectionString(azureStorageConnectionDetails.StorageAccountName, azureStorageConnectionDetails.AccessKey) + GetEndpoint(azureStorageConnectionDetails),
            "SASToken" => GetSasTokenConnectionUrl(azureStorageConnectionDetails.StorageAccountName, azureStorageConnectionDetails.AccessKey, azureStorageConnectionDetails.StorageUrl),
            _ => throw new InvalidOperationException("Unsupported authentication type: " + azureStorageConnectionDetails.AuthenticationType)
        };
    }

    private static string GetConnectionString(string storageAccountName, string accessKey)
    {
        return $"DefaultEndpointsProtocol=https;AccountName={storageAccountName};AccountKey={accessKey};EndpointSuffix=core.windows.net";
    }

    // A storage URL the user enters (e.g. an emulator's) stands for the Azure address of the blob or file service.
    private static string GetEndpoint(AzureStorageConnectionDetails details)
    {
        // With a URL set, FileStorage appends ";FileEndpoint=<url>" and every other storage type
        // appends ";BlobEndpoint=<url>". An empty URL appends nothing.
        return string.IsNullOrEmpty(details.StorageUrl) ? "" : $";{(details.AzureStorageType == "FileStorage" ? "FileEndpoint" : "BlobEndpoint")}={details.StorageUrl}";
    }

    private static string GetSasTokenConnectionUrl(string storageAccountName, string sasToken, string storageUrl)
    {
        // A token "sv=x" becomes ".../?sv=x", while "?sv=x" is kept as is, so there is exactly one
        // "?".
        var prefix = sasToken.StartsWith('?') ? string.Empty : "?";
        // Without a URL the account's blob endpoint is used. A trailing slash is trimmed so the
        // result never contains "//?".
        var serviceUrl = string.IsNullOrEmpty(storageUrl) ? $"https://{storageAccountName}.blob.core.windows.net" : storageUrl.TrimEnd('/');
        return $"{serviceUrl}/{prefix}{sasToken}";
    }
}
