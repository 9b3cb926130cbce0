/*
 * Gives the program access to Azure Blob Storage. It builds a container client either from an
 * account connection string or from a container URL with Azure AD credentials, lists the blobs in
 * a container or under a virtual folder, and downloads a blob's content or reads its properties.
 * GetBlobContainerClient yields the container client that GetBlobClient turns into the BlobClient
 * that the download and properties methods take. Storage failures are logged through Serilog and
 * rethrown as a plain Exception that names the blob and container, so the original
 * RequestFailedException appears only in the log.
 */
using Azure;
using Azure.Identity;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Serilog;
using System;
using System.IO;
using System.Threading.Tasks;

namespace RENLAREL.Services
{
    public class AzureBlobStorageService : IAzureBlobStorageService
    {
        /// <summary>
        /// Listing is lazy: the returned AsyncPageable contacts the service only as the caller
        /// enumerates it, so authentication errors or a missing container surface during
        /// enumeration, not here.
        /// </summary>
        public AsyncPageable<BlobItem> ListAllFilesOfBlobContainer(string containerName, string connectionStringOrUrl, string authenticationType, string subfolder)
        {
            var blobContainerClient = GetBlobContainerClient(containerName, connectionStringOrUrl, authenticationType);

            // The trailing slash makes subfolder "reports" match "reports/a.csv" but not
            // "reports2/a.csv". The listing is flat, so blobs in deeper folders under the prefix
            // are included too.
            return string.IsNullOrEmpty(subfolder) ? 
                   blobContainerClient.GetBlobsAsync() : 
                   blobContainerClient.GetBlobsAsync(prefix: subfolder + "/");
        }

        public async Task<MemoryStream> DownloadFileFromBlobStorage(BlobClient blobClient)
        {
            try
            {
                // The whole blob is held in memory, and the caller owns the returned stream.
                var memoryStream = new MemoryStream();
                await blobClient.DownloadToAsync(memoryStream);
                // Rewinds after the download has written to the stream; without this, the caller's
                // first read would start at the end and get nothing.
                memoryStream.Position = 0;
                return memoryStream;
            }
            catch (RequestFailedException ex)
            {
                // Only the SDK's service-error type is caught here; other exceptions, such as
                // cancellation, propagate unchanged.
                Log.Error(ex, "Error when downloading the file {FileName} from Azure BlobStorage container {ContainerName}:", blobClient.Name, blobClient.BlobContainerName);
                throw new Exception($"Error when downloading the file {blobClient.Name} from Azure BlobStorage container {blobClient.BlobContainerName}.");
            }
        }

        public async Task<BlobProperties> GetBlobProperties(BlobClient blobClient)
        {
            try
            {
                // The Response wrapper is unwrapped through Value to give the BlobProperties
                // alone.
                var properties = await blobClient.GetPropertiesAsync();
                return properties.Value;
            }
            catch (RequestFailedException ex)
            {
                Log.Error(ex, "Error when retrieving the properties of the file {FileName} from Azure BlobStorage container {ContainerName}:", blobClient.Name, blobClient.BlobContainerName);
                throw new Exception($"Error when retrieving the properties of the file {blobClient.Name} from Azure BlobStorage container {blobClient.BlobContainerName}.");
            }
        }

        public BlobClient GetBlobClient(BlobContainerClient blobContainerClient, string fileName)
        {
            try
            {
                // Building a BlobClient makes no network call, so a missing blob is detected only
                // later, by the download or properties methods.
                var blobClient = blobContainerClient.GetBlobClient(fileName);
                return blobClient;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error when creating the blob client for the file {FileName} and container {ContainerName}: ", fileName, blobContainerClient.Name);
                throw new Exception($"Error when creating the blob client for the file {fileName} and container {blobContainerClient.Name}.");
            }
        }

        #region Private Members

        private BlobServiceClient GetBlobServiceClient(string connectionString)
        {
            return new BlobServiceClient(connectionString);
        }

        public BlobContainerClient GetBlobContainerClient(string containerName, string connectionStringOrUrl, string authenticationType)
        {
            // The comparison with "AccessKey" is case-sensitive, so any other value, including
            // null, takes the Azure AD path below.
            if (authenticationType == "AccessKey")
            {
                // Connection string
                var blobServiceClient = GetBlobServiceClient(connectionStringOrUrl);
                // Here connectionStringOrUrl must be a full account connection string, such as the
                // one AzureStorageService builds.
                return blobServiceClient.GetBlobContainerClient(containerName);
            }

            // Else, Azure AD SSO                
            var blobContainerUrl = new Uri(connectionStringOrUrl + "/" + containerName);
            // Here connectionStringOrUrl is the account URL, and the container name is appended
            // after a slash. DefaultAzureCredential resolves an identity from the environment when
            // the first request is made.
            return new BlobContainerClient(blobContainerUrl, new DefaultAzureCredential());
        }

        #endregion

    }
}
