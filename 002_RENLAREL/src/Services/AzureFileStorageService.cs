/*
 * Reads Azure File Storage shares using a connection string. It opens a file as a stream, reads a
 * file's properties, and flattens a share, or one top-level directory of it, into a list of file
 * paths. ListAllFilesOfFileShare scans the share root and hands each matching directory to
 * GetAllFilesOfDirectory. That method recurses depth-first and builds every path by joining the
 * parent directory with the item name.
 */
using Azure.Storage.Files.Shares;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace RENLAREL.Services
{
    public class AzureFileStorageService : IAzureFileStorageService
    {
        public Task<Stream> DownloadFileFromFileStorage(string shareName, string filePath, string connectionString)
        {
            var fileClient = new ShareFileClient(connectionString, shareName, filePath);
            // The returned stream reads from the service as it is consumed, and the caller owns
            // it.
            return fileClient.OpenReadAsync();
        }

        public async Task<List<string>> ListAllFilesOfFileShare(string shareName, string connectionString, string subfolder)
        {
            var shareClient = GetShareClient(shareName, connectionString);
            var directoryClient = shareClient.GetRootDirectoryClient();

            // With a subfolder, the argument acts as a name-prefix filter on the root, so "in"
            // returns both "in" and "inbox".
            var items = string.IsNullOrEmpty(subfolder) ? 
                        directoryClient.GetFilesAndDirectoriesAsync() : 
                        directoryClient.GetFilesAndDirectoriesAsync(subfolder);

            var allFilePaths = new List<string>();

            await foreach (var item in items)
            {
                // Because the prefix filter can return siblings such as "inbox", a directory is
                // kept only when its name equals subfolder, ignoring case. With no subfolder,
                // every root directory is descended.
                if (item.IsDirectory && (string.IsNullOrEmpty(subfolder) || string.Equals(item.Name, subfolder, StringComparison.OrdinalIgnoreCase)))
                {
                    allFilePaths.AddRange(await GetAllFilesOfDirectory(shareName, item.Name, connectionString));
                }
                else if (string.IsNullOrEmpty(subfolder))
                {
                    allFilePaths.Add(item.Name);
                }
            }

            return allFilePaths;
        }

        public ShareFileProperties GetFileProperties(string shareName, string filePath, string connectionString)
        {
            var fileClient = new ShareFileClient(connectionString, shareName, filePath);
            var properties = fileClient.GetProperties();
            return properties.Value;
        }

        #region Private Members

        /// <summary>
        /// directoryPath is relative to the share root, and so is every returned path; an empty
        /// directory adds nothing.
        /// </summary>
        private async Task<List<string>> GetAllFilesOfDirectory(string shareName, string directoryPath, string connectionString)
        {
            var directoryClient = new ShareDirectoryClient(connectionString, shareName, directoryPath);
            var items = directoryClient.GetFilesAndDirectoriesAsync();

            var allFiles = new List<string>();

            await foreach (var item in items)
            {
                // When it is a directory we need to look inside to get its contents.
                if (item.IsDirectory)
                {
                    // Path.Combine uses the platform separator, so "a" and "b" give "a\b" on
                    // Windows and "a/b" on Linux.
                    string subDirPath = Path.Combine(directoryPath, item.Name);
                    allFiles.AddRange(await GetAllFilesOfDirectory(shareName, subDirPath, connectionString));
                }
                // Otherwise we simply add the file to the list
                else
                {
                    // Generate the complete path of the file (directoryPath + filename)
                    var filePath = Path.Combine(directoryPath, item.Name);
                    allFiles.Add(filePath);
                }
            }

            return allFiles;
        }

        private ShareClient GetShareClient(string shareName, string connectionString)
        {
            return new ShareClient(connectionString, shareName);
        }        

        #endregion


    }
}
