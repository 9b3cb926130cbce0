/*
 * Reads integration files from the repository: a shared skeleton job from the shared repository's
 * Integration folder, and transformation files given by path. Both are returned as text with a
 * leading XML declaration removed. Folder paths come from the program data service, so asking for
 * them also creates the repository folders beneath the program data folder.
 */
using RENLAREL.Exceptions;
using System.IO.Abstractions;

namespace RENLAREL.Services;

public class RepositoryConnector : IRepositoryConnector
{
    private const string INTEGRATION_FOLDER = "Integration";
    private const string SKELETON_JOB = "Skeleton.kjb";

    private readonly IProgramDataService _programDataService;
    private readonly IFileSystem _fileSystem;

    /// <summary>
    /// If the program data path cannot be resolved, the constructor only logs an error. It does not
    /// throw, and the object is still built.
    /// </summary>
    public RepositoryConnector
    (
        IFileSystem fileSystem,
        IProgramDataService programDataService
    )
    {
        _programDataService = programDataService;
        _fileSystem = fileSystem;

        var programDataPath = _programDataService.GetProgramDataPath();

        if (programDataPath is null)
        {
            Serilog.Log.Error("Cannot retrieve the path to the program data folder.");
            return;
        }
    }

    public string GetSharedSkeletonJob()
    {
        string sharedIntegrationFolderPath = GetSharedIntegrationFolderPath();
        string skeletonJobContent = GetSkeletonJobContent(sharedIntegrationFolderPath);
        return skeletonJobContent;
    }

    public string GetTransformationContent(string transformation)
    {
        string transformationContent = string.Empty;
        if (_fileSystem.File.Exists(transformation))
        {
            transformationContent = _fileSystem.File.ReadAllText(transformation);
            if (transformationContent.StartsWith("<?xml"))
            {
                // Only this exact declaration, double-quoted with "UTF-8", is removed. Content
                // that starts with "<?xml" in any other form is returned unchanged.
                transformationContent = transformationContent.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
            }
        }
        else
        {
            throw new RenlarelException("Transformation could not be found.");
        }

        return transformationContent;
    }

    public string GetIntegrationFolderPath(string server, string cluster)
    {
        // GetRepositoryPath creates the per-cluster Repository folder, but not the Integration
        // subfolder.
        return _fileSystem.Path.Combine(_programDataService.GetRepositoryPath(server, cluster), INTEGRATION_FOLDER);
    }

    public string GetSharedIntegrationFolderPath()
    {
        string sharedRepositoryPath = _programDataService.GetSharedRepositoryPath();
        string sharedIntegrationFolderPath = _fileSystem.Path.Combine(sharedRepositoryPath, INTEGRATION_FOLDER);
        return sharedIntegrationFolderPath;
    }

    private string GetSkeletonJobContent(string skeletonJobFilePath)
    {
        // Searches only the top level of the folder for the skeleton job's file name. When nothing
        // matches, RenlarelException is raised below.
        string[] skeletonFiles = _fileSystem.Directory.GetFiles(skeletonJobFilePath, SKELETON_JOB);
        string skeletonJobContent;

        if (skeletonFiles.Length > 0 && _fileSystem.File.Exists(skeletonFiles[0]))
        {
            skeletonJobContent = _fileSystem.File.ReadAllText(skeletonFiles[0]);

            if (skeletonJobContent.StartsWith("<?xml"))
            {
                skeletonJobContent = skeletonJobContent.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
            }
        }
        else
        {
            throw new RenlarelException("Skeleton job could not be found.");
        }

        return skeletonJobContent;
    }
}
