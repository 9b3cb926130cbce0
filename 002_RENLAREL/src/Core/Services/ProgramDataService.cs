/*
 * Resolves the program data folder and the per-server, per-cluster folders beneath it, creating
 * folders when they are requested. Other methods browse, read and download files under a server
 * and cluster folder. Each of these first passes the caller's relative path through one check that
 * rejects anything outside that folder. Browsing returns a recursive metadata tree. Reading
 * returns text or bytes. Downloading returns either one file's bytes or a ZIP built in a temporary
 * file that is deleted after it is read.
 */
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Integration.FileExplorer;
using System.IO.Abstractions;
using System.IO.Compression;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;

namespace RENLAREL.Services;

public class ProgramDataService : IProgramDataService
{
    private const string RepositoryFolder = "Repository";
    private const string SharedFolder = "Shared";

    private readonly IWebHostEnvironment _hostingEnv;
    private readonly IAppInfoService _appInfoService;
    private readonly IFileSystem _fileSystem;
    private readonly CoreSettings _coreSettings;
    private readonly string SharedRepositoryFolder = Path.Combine(SharedFolder, "Repository");

    public ProgramDataService(IWebHostEnvironment hostingEnvm, IAppInfoService appInfoService, IFileSystem fileSystem, IOptionsSnapshot<CoreSettings> coreSettings)
    {
        _hostingEnv = hostingEnvm;
        _appInfoService = appInfoService;
        _fileSystem = fileSystem;
        _coreSettings = coreSettings.Value;
    }

    /// <summary>
    /// On Azure the base is the current working directory. In development the base is always a
    /// "Development" folder under a vendor folder in common application data. Other environments
    /// use the configured ProgramDataPath when it is set; otherwise they use the configured
    /// ServiceName, or "RENLAREL" when that is empty.
    /// </summary>
    public string? GetProgramDataPath()
    {
        string basePath;

        if (_appInfoService.IsHostedOnAzure())
        {
            basePath = Directory.GetCurrentDirectory();
        }
        else
        {
            var isDev = _hostingEnv.IsDevelopment();
            var serviceName = isDev ? "Development" : !string.IsNullOrEmpty(_coreSettings.ServiceName) ? _coreSettings.ServiceName : "RENLAREL";

            var commonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            basePath = !string.IsNullOrEmpty(_coreSettings.ProgramDataPath) && !isDev ? _coreSettings.ProgramDataPath : Path.Combine(commonAppDataFolder, "Zenrevex Software", serviceName);
        }

        return basePath;
    }

    public string? GetRENLARELLicenseFilePath()
    {
        var programDataPath = GetProgramDataPath();

        if (string.IsNullOrEmpty(programDataPath))
        {
            return null;
        }

        return Path.Combine(programDataPath, "RENLAREL.lic");
    }

    public string? GetRepositoryPath(string server, string cluster)
    {
        return GetProgramDataSubPath(server, cluster, RepositoryFolder);
    }

    public string? GetStagingPath(string server, string cluster)
    {
        return GetProgramDataSubPath(server, cluster, _coreSettings.StagingFolderName);
    }

    public string? GetSharedRepositoryPath()
    {
        return GetProgramDataSubPath("", "", SharedRepositoryFolder);
    }

    /// <summary>
    /// Path.Combine drops empty server and cluster values, which is how the shared repository
    /// resolves to &lt;base&gt;/Shared/Repository. The folder is created if missing, so callers can
    /// write into it right away.
    /// </summary>
    private string? GetProgramDataSubPath(string server, string cluster, string subPath)
    {
        var programDataPath = GetProgramDataPath();

        if (string.IsNullOrEmpty(programDataPath))
        {
            return null;
        }

        var dataPathToCreate = Path.Combine(programDataPath, server, cluster, subPath);

        if (!Directory.Exists(dataPathToCreate))
        {
            new DirectoryInfo(dataPathToCreate).Create();
        }

        return dataPathToCreate;
    }

    /// <summary>
    /// Builds the server and cluster folder that all file access in this class is confined to.
    /// </summary>
    private string? GetProgramDataClusterPath(string server, string cluster)
    {
        var programDataPath = GetProgramDataPath();

        if (string.IsNullOrEmpty(programDataPath))
        {
            return null;
        }

        var dataPathToCreate = Path.Combine(programDataPath, server, cluster);

        if (!Directory.Exists(dataPathToCreate))
        {
            new DirectoryInfo(dataPathToCreate).Create();
        }

        return dataPathToCreate;
    }

    public FileMetadata[] GetDatabaseFiles(string server, string cluster, string path)
    {
        var fullPath = GetProgramDataClusterFilePath(server, cluster, path);
        var files = ProcessFoldersAndFiles(fullPath);

        return files;
    }

    /// <summary>
    /// At every level directories are listed before files. Each directory is walked recursively, so
    /// one call reads the whole subtree.
    /// </summary>
    private static FileMetadata[] ProcessFoldersAndFiles(string path)
    {
        var subDirectories = Directory.GetDirectories(path).Select(ProcessDirectory);
        var files = Directory.GetFiles(path).Select(ProcessFile);
        var items = subDirectories.Concat(files).ToArray();
        return items;
    }

    /// <summary>
    /// HasSubDirectories is true only when the folder holds at least one subdirectory. A folder
    /// with only files reports false but still lists them in Items.
    /// </summary>
    static FileMetadata ProcessDirectory(string targetDirectory)
    {
        var directoryInfo = new DirectoryInfo(targetDirectory);
        var subDirectories = Directory.GetDirectories(targetDirectory).Select(ProcessDirectory).ToArray();
        var files = Directory.GetFiles(targetDirectory).Select(ProcessFile);
        var items = subDirectories.Concat(files).ToArray();

        return new FileMetadata
        {
            Name = directoryInfo.Name,
            HasSubDirectories = subDirectories.Length > 0,
            IsDirectory = true,
            Items = items,
            DateModified = directoryInfo.LastWriteTimeUtc
        };
    }

    static FileMetadata ProcessFile(string path)
    {
        var fileInfo = new FileInfo(path);

        return new FileMetadata
        {
            IsDirectory = false,
            HasSubDirectories = false,
            Name = fileInfo.Name,
            Size = fileInfo.Length,
            DateModified = fileInfo.LastWriteTimeUtc,
            Extension = fileInfo.Extension
        };
    }

    /// <summary>
    /// Each requested name is resolved here only for its check, so a name such as "../other" throws
    /// before anything is read. A single entry that is a file is returned as raw bytes. Several
    /// entries, or one directory, are packed into a ZIP.
    /// </summary>
    public byte[] DownloadDatabaseFiles(string server, string cluster, string path, List<string> files)
    {
        var fullPath = GetProgramDataClusterFilePath(server, cluster, path);

        foreach (var file in files)
        {
            GetProgramDataClusterFilePath(server, cluster, Path.Combine(path ?? string.Empty, file));
        }

        if (files.Count == 1 && !IsDirectory(Path.Combine(fullPath, files[0])))
        {
            return _fileSystem.File.ReadAllBytes(Path.Combine(fullPath, files[0]));
        }

        return GetZipArchive(fullPath, files);
    }

    public FileMetadata GetFileContent(string server, string cluster, string path)
    {
        var fullPath = GetProgramDataClusterFilePath(server, cluster, path);

        var metadata = ProcessFile(fullPath);
        metadata.Content = _fileSystem.File.ReadAllText(fullPath);

        return metadata;
    }

    public byte[] GetBinaryFileContent(string server, string cluster, string path)
    {
        var fullPath = GetProgramDataClusterFilePath(server, cluster, path);

        return _fileSystem.File.ReadAllBytes(fullPath);
    }

    /// <summary>
    /// An empty path means the cluster folder itself. Take C:\Data\S1\C1 as the cluster folder:
    /// "logs\..\a.txt" normalizes to C:\Data\S1\C1\a.txt and passes, while "..\C2\a.txt" becomes
    /// C:\Data\S1\C2\a.txt and throws. Appending the separator before StartsWith stops a sibling
    /// such as C:\Data\S1\C10 from matching.
    /// </summary>
    private string GetProgramDataClusterFilePath(string server, string cluster, string path)
    {
        var programDataClusterPath = GetProgramDataClusterPath(server, cluster);
        var combinedPath = string.IsNullOrEmpty(path) ? programDataClusterPath : Path.Combine(programDataClusterPath, path);

        /*
        GetFullPath normalizes paths with the following rules:
        1. Removes redundant path delimiters
        2. Resolves each '.' current directory segment
        3. Resolves each '..' parent directory segment
        */
        var fullPath = Path.GetFullPath(combinedPath);
        var basePath = Path.TrimEndingDirectorySeparator(programDataClusterPath);

        // Prevents unauthorized directory traversal attacks by ensuring the final path is within the trusted base directory
        if (!fullPath.Equals(basePath, StringComparison.OrdinalIgnoreCase)
            && !fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("You don't have access to this path.");
        }

        return fullPath;
    }

    void AddFileToArchive(ZipArchive archive, string targetPath, string relativePath, string fileName)
    {
        using var sourceStream = _fileSystem.File.OpenRead(Path.Combine(targetPath, fileName));

        // The entry name includes the relative path, so a file in subfolder logs is stored under
        // logs inside the archive.
        var fileInArchive = archive.CreateEntry(Path.Combine(relativePath, fileName), CompressionLevel.Fastest);
        using var entryStream = fileInArchive.Open();
        sourceStream.CopyTo(entryStream);
    }

    /// <summary>
    /// Path.GetFileName accepts both bare names, as passed for the top level, and full paths, as
    /// EnumerateFileSystemEntries returns for subfolders. Directories recurse with their name added
    /// to the relative path. An empty directory adds no entry.
    /// </summary>
    void AddDirectoryContentToArchive(ZipArchive archive, string fullPath, string relativePath, IEnumerable<string> filePaths)
    {
        foreach (var filePath in filePaths)
        {
            var fileName = Path.GetFileName(filePath);

            var innerFullPath = Path.Combine(fullPath, fileName);

            if (IsDirectory(innerFullPath))
            {
                var innerRelativePath = Path.Combine(relativePath, fileName);
                var innerTargetPaths = _fileSystem.Directory.EnumerateFileSystemEntries(innerFullPath);

                AddDirectoryContentToArchive(archive, innerFullPath, innerRelativePath, innerTargetPaths);
                continue;
            }

            AddFileToArchive(archive, fullPath, relativePath, fileName);
        }
    }

    bool IsDirectory(string filePath)
    {
        return _fileSystem.File.GetAttributes(filePath).HasFlag(FileAttributes.Directory);
    }

    /// <summary>
    /// The archive is written to a randomly named file in the target folder and is disposed at the
    /// end of the using block, which completes it, before its bytes are read. Only the listed names
    /// are archived, so this temporary ZIP is never added to itself.
    /// </summary>
    byte[] GetZipArchive(string targetPath, IEnumerable<string> files)
    {
        var zipName = Path.GetRandomFileName() + ".zip";
        var zipFullPath = Path.Combine(targetPath, zipName);

        using (var archive = ZipFile.Open(zipFullPath, ZipArchiveMode.Create))
        {
            AddDirectoryContentToArchive(archive, targetPath, "", files);
        }

        var result = _fileSystem.File.ReadAllBytes(zipFullPath);
        _fileSystem.File.Delete(zipFullPath);

        return result;
    }
}
