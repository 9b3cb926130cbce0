/*
 * Declares Azure file share operations, each addressed by share name and connection string:
 * listing files under a subfolder, downloading a file as a stream, removing a file, and reading
 * file properties, which is the only synchronous call.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Azure.Storage.Files.Shares.Models;

namespace RENLAREL.Services.AzureStorage
{
	public interface IAzureFileStorageService
	{
		Task<Stream> DownloadFileFromFileStorage(string shareName, string filePath, string connectionString);
		Task<List<string>> ListAllFilesOfFileShare(string shareName, string connectionString, string subfolder);
		ShareFileProperties GetFileProperties(string shareName, string filePath, string connectionString);
		Task RemoveFileFromFileStorage(string shareName, string filePath, string connectionString);
	}
}
