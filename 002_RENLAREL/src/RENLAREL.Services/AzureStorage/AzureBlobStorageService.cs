/*
 * Builds Azure blob container and blob clients, either from an access-key connection string or
 * from a SAS URL, and uses them. It lists blobs, downloads a blob into memory, reads blob
 * properties and checks whether a container exists. Listing and connection testing go through
 * GetBlobContainerClient, while download and property reads take a BlobClient the caller has
 * already made. Request failures on download and property reads are logged through Serilog and
 * rethrown as RenlarelException naming the blob and container.
 */
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using RENLAREL.Exceptions;
using RENLAREL.Models.AzureStorage;
using Serilog;

namespace RENLAREL.Services.AzureStorage;

public class AzureBlobStorageService : IAzureBlobStorageService
{
    public AsyncPageable<BlobItem> ListAllFilesOfBlobContainer(string containerName, string connectionStringOrUrl, string authenticationType, string? subfolder)
    {
        var blobContainerClient = GetBlobContainerClient(containerName, connectionStringOrUrl, authenticationType);
        // The trailing "/" makes subfolder "in" match "in/a.csv" but not "inbox/a.csv". The
        // pageable is lazy, so requests and their failures happen only when the caller enumerates
        // it.
        return string.IsNullOrEmpty(subfolder) ? blobContainerClient.GetBlobsAsync() : blobContainerClient.GetBlobsAsync(prefix: subfolder + "/");
    }

    public async Task<MemoryStream> DownloadFileFromBlobStorage(BlobClient blobClient)
    {
        try
        {
            var memoryStream = new MemoryStream();
            await blobClient.DownloadToAsync(memoryStream);
            // Rewinds the stream after the download has written to it, so the caller reads from
            // the first byte.
            memoryStream.Position = 0;
            return memoryStream;
        }
        catch (RequestFailedException exception)
        {
            Log.Error(exception, "Error when downloading the file {FileName} from Azure BlobStorage container {ContainerName}:", blobClient.Name, blobClient.BlobContainerName);
            throw new RenlarelException($"Error when downloading the file {blobClient.Name} from Azure BlobStorage container {blobClient.BlobContainerName}.");
        }
    }

    public async Task<BlobProperties> GetBlobProperties(BlobClient blobClient)
    {
        try
        {
            var blobProperties = await blobClient.GetPropertiesAsync();
            return blobProperties.Value;
        }
        catch (RequestFailedException exception)
        {
            Log.Error(exception, "Error when retrieving the properties of the file {FileName} from Azure BlobStorage container {ContainerName}:", blobClient.Name, blobClient.BlobContainerName);
            throw new RenlarelException($"Error when retrieving the properties of the file {blobClient.Name} from Azure BlobStorage container {blobClient.BlobContainerName}.");
        }
    }

    public BlobClient GetBlobClient(BlobContainerClient blobContainerClient, string fileName)
    {
        try
        {
            // Only builds a client for the name; the service is not contacted here.
            var blobClient = blobContainerClient.GetBlobClient(fileName);
            return blobClient;
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Error when creating the blob client for the file {FileName} and container {ContainerName}: ", fileName, blobContainerClient.Name);
            throw new RenlarelException($"Error when creating the blob client for the file {fileName} and container {blobContainerClient.Name}.");
        }
    }

    public BlobContainerClient GetBlobContainerClient(string containerName, string connectionStringOrUrl, string authenticationType)
    {
        // The comparison is exact and case-sensitive. Any other value, including "SASToken", takes
        // the SAS path below, where the string must be a full URI.
        if (authenticationType == "AccessKey")
        {
            var blobServiceClient = new BlobServiceClient(connectionStringOrUrl);
            return blobServiceClient.GetBlobContainerClient(containerName);
        }

        // for SAS token authentication
        var sasUri = new Uri(connectionStringOrUrl ?? "");
        // The SAS token sits in the URI query, so the client needs no other credential.
        var sasBlobServiceClient = new BlobServiceClient(sasUri);
        return sasBlobServiceClient.GetBlobContainerClient(containerName);
    }

    public async Task<bool> TestConnection(string containerName, string connectionStringOrUrl, string authenticationType)
    {
        var containerClient = GetBlobContainerClient(containerName, connectionStringOrUrl, authenticationType);
        // No exception is caught here, so request failures reach the caller instead of returning
        // false.
        var containerExists = await containerClient.ExistsAsync();
        return containerExists.Value;
    }
}
