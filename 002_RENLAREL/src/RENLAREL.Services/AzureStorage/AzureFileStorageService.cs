/*
 * Works with an Azure file share through a connection string: it opens a file as a read stream,
 * deletes a file if present, reads file properties and lists file paths. Listing starts at the
 * share root, or at root entries matching a subfolder. It descends through directories with
 * GetAllFilesOfDirectory, which recurses and builds each path by joining directory and entry
 * names.
 */
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;

namespace RENLAREL.Services.AzureStorage;

public class AzureFileStorageService : IAzureFileStorageService
{
    public Task<Stream> DownloadFileFromFileStorage(string shareName, string filePath, string connectionString)
    {
        var shareFileClient = new ShareFileClient(connectionString, shareName, filePath);
        // The returned stream reads from the share; the caller is responsible for disposing it.
        return shareFileClient.OpenReadAsync();
    }

    public async Task RemoveFileFromFileStorage(string shareName, string filePath, string connectionString)
    {
        var shareFileClient = new ShareFileClient(connectionString, shareName, filePath);
        // A file that does not exist is not an error here.
        await shareFileClient.DeleteIfExistsAsync();
    }

    public async Task<List<string>> ListAllFilesOfFileShare(string shareName, string connectionString, string? subfolder)
    {
        var shareClient = GetShareClient(shareName, connectionString);
        var rootDirectoryClient = shareClient.GetRootDirectoryClient();
        // The string overload filters root entries by name prefix, so subfolder "in" also yields
        // entries such as "inbox".
        var fileItems = string.IsNullOrEmpty(subfolder) ? rootDirectoryClient.GetFilesAndDirectoriesAsync() : rootDirectoryClient.GetFilesAndDirectoriesAsync(subfolder);

        var allFilePaths = new List<string>();
        await foreach (var item in fileItems)
        {
            // Of the prefix matches, a directory is walked only if its name equals subfolder
            // ignoring case, so "inbox" is skipped. Root-level files are added only when no
            // subfolder is given.
            if (item.IsDirectory && (string.IsNullOrEmpty(subfolder) || string.Equals(item.Name, subfolder, StringComparison.OrdinalIgnoreCase)))
            {
                // Paths come back relative to the share root, such as "in/a.csv".
                allFilePaths.AddRange(await GetAllFilesOfDirectory(shareName, item.Name, connectionString));
            }
            else
            {
                if(string.IsNullOrEmpty(subfolder)) allFilePaths.Add(item.Name);
            }
        }

        return allFilePaths;
    }

    public ShareFileProperties GetFileProperties(string shareName, string filePath, string connectionString)
    {
        var shareFileClient = new ShareFileClient(connectionString, shareName, filePath);
        // A synchronous call that blocks the thread until the service answers.
        var fileProperties = shareFileClient.GetProperties();
        return fileProperties.Value;
    }

    private async Task<List<string>> GetAllFilesOfDirectory(string shareName, string directoryPath, string connectionString)
    {
        var directoryClient = new ShareDirectoryClient(connectionString, shareName, directoryPath);
        var fileItems = directoryClient.GetFilesAndDirectoriesAsync();

        var allFiles = new List<string>();
        await foreach (var item in fileItems)
        {
            if (item.IsDirectory)
            {
                // Path.Combine uses the host's separator, so "in" and "x" give "in/x" on Linux and
                // "in\x" on Windows.
                var subdirectoryPath = Path.Combine(directoryPath, item.Name);
                allFiles.AddRange(await GetAllFilesOfDirectory(shareName, subdirectoryPath, connectionString));
            }
            else
            {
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
}
