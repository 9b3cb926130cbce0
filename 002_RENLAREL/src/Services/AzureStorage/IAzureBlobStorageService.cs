/*
 * Declares Azure Blob Storage access. A container client is built from a container name, a
 * connection string or URL and an authentication type. Blob clients come from that container
 * client, and the download and properties calls take those blob clients. Listing, which can be
 * limited to a subfolder, and connection testing take the same three container arguments.
 */
using Azure.Storage.Blobs;
using System.Threading.Tasks;
using System.IO;
using Azure.Storage.Blobs.Models;
using Azure;

namespace RENLAREL.Services.AzureStorage
{
	public interface IAzureBlobStorageService
	{
		AsyncPageable<BlobItem> ListAllFilesOfBlobContainer(string containerName, string connectionStringOrUrl, string authenticationType, string subfolder);
		Task<MemoryStream> DownloadFileFromBlobStorage(BlobClient blobClient);
		Task<BlobProperties> GetBlobProperties(BlobClient blobClient);
		BlobContainerClient GetBlobContainerClient(string containerName, string connectionStringOrUrl, string authenticationType);
		Task<bool> TestConnection(string containerName, string connectionStringOrUrl, string authenticationType);
		BlobClient GetBlobClient(BlobContainerClient blobContainerClient, string fileName);
	}
}
