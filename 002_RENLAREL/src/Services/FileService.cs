using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using RENLAREL.DTOs.Planning;
using RENLAREL.Extensions;
using RENLAREL.Models;

namespace RENLAREL.Services;

/// <summary>
/// Files and directories stored in the cluster database for a planning object (a product, or the cluster itself when
/// factory, product line and product are empty). A directory is a file without extension and body; paths end with '/'.
/// </summary>
public class FileService : IFileService
{
    private readonly IClusterConnector _clusterConnector;
    private readonly FileExtensionContentTypeProvider _contentTypeProvider = new();

    public FileService(IClusterConnector clusterConnector)
    {
        _clusterConnector = clusterConnector;
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<PlanningFile>>> GetFileList(
        ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string productId,
        string filePath)
    {
        return await _clusterConnector.GetCollection<PlanningFile>(connectionCredentials, "sx_pf_GET_Files", new
        {
            FactoryID = factoryId ?? string.Empty,
            ProductLineID = productLineId ?? string.Empty,
            ProductID = productId ?? string.Empty,
            FilePath = filePath ?? string.Empty
        });
    }

    public async Task<GetStoredProcedureResult<PlanningFileContent>> GetFile(ConnectionCredentials connectionCredentials,
        string factoryId, string productLineId, string productId, string fileId)
    {
        return await _clusterConnector.Get<PlanningFileContent>(connectionCredentials, "sx_pf_GET_File", new
        {
            FactoryID = factoryId ?? string.Empty,
            ProductLineID = productLineId ?? string.Empty,
            ProductID = productId ?? string.Empty,
            FileID = fileId ?? string.Empty
        });
    }

    public async Task<byte[]> GetFileBody(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, string fileId)
    {
        var file = await GetFile(connectionCredentials, factoryId, productLineId, productId, fileId).ToData();
        return file?.FileBody;
    }

    public async Task<byte[]> GetLocalFileBody(string pathToFile)
    {
        return File.Exists(pathToFile) ? await File.ReadAllBytesAsync(pathToFile) : null;
    }

    public async Task<FileContentResult> GetFileContent(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, string fileId)
    {
        var file = await GetFile(connectionCredentials, factoryId, productLineId, productId, fileId).ToData();
        if (file?.FileBody == null)
        {
            return null;
        }

        var fileName = string.IsNullOrEmpty(file.FileNameWithExtension) ? file.FileName : file.FileNameWithExtension;
        if (!_contentTypeProvider.TryGetContentType(fileName ?? string.Empty, out var contentType))
        {
            contentType = "application/octet-stream";
        }

        return new FileContentResult(file.FileBody, contentType) { FileDownloadName = fileName };
    }

    public async Task<FileContentResult> GetFileContent(ConnectionCredentials connectionCredentials, string resource,
        string categoryName, string profileName, string fileName, string objectKind = null)
    {
        return await GetFileContent(connectionCredentials, resource, categoryName, profileName, objectKind ?? fileName);
    }

    public async Task<ExecuteSqlCommandResult> UploadFile(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, UploadFileModel uploadProductFileModel, string filePath = "",
        string customFileName = null, string customFileID = null)
    {
        var formFile = uploadProductFileModel.File;
        await using var stream = new MemoryStream();
        await formFile.CopyToAsync(stream);

        return await PostFile(connectionCredentials, factoryId, productLineId, productId, customFileID,
            customFileName ?? Path.GetFileNameWithoutExtension(formFile.FileName), Path.GetExtension(formFile.FileName),
            filePath, stream.ToArray());
    }

    public async Task<ExecuteSqlCommandResult> UploadFile(ConnectionCredentials connectionCredentials, UploadFileModel model)
    {
        return await UploadFile(connectionCredentials, string.Empty, string.Empty, string.Empty, model);
    }

    public async Task<ExecuteSqlCommandResult> UploadFile(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, string fileId, string fileName, string filePath)
    {
        // Renames or moves a stored file: given as NULL, extension and body stay as stored.
        return await PostFile(connectionCredentials, factoryId, productLineId, productId, fileId, fileName, null,
            filePath, null);
    }

    public async Task<ExecuteSqlCommandResult> UploadFile(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, PlanningFileContent file, string filePath)
    {
        // A copy: a new file with the name, extension and body of the given one.
        return await PostFile(connectionCredentials, factoryId, productLineId, productId, null, file.FileName,
            file.FileExtension, filePath, file.FileBody);
    }

    public async Task<ExecuteSqlCommandResult> UploadFile(ConnectionCredentials connectionCredentials, string resource,
        string categoryName, string profileName, UploadFileModel uploadFileModel, string comment, string fileName,
        string objectKind, string filePath = "")
    {
        // A file of a fixed kind (e.g. the cluster logo) replaces the one stored before under the same ID.
        var formFile = uploadFileModel.File;
        await using var stream = new MemoryStream();
        await formFile.CopyToAsync(stream);

        return await PostFile(connectionCredentials, resource, categoryName, profileName, objectKind, fileName,
            Path.GetExtension(formFile.FileName), filePath, stream.ToArray(), comment);
    }

    public async Task<ExecuteSqlCommandResult> UploadDirectory(ConnectionCredentials connectionCredentials,
        string factoryId, string productLineId, string productId, string name, string filePath)
    {
        return await PostFile(connectionCredentials, factoryId, productLineId, productId, null, name, string.Empty,
            filePath, null);
    }

    public async Task<ExecuteSqlCommandResult> DeleteFile(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, string fileId, string filePath)
    {
        // Without a file ID, everything stored under the path (a directory's content) is deleted.
        return await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_DELETE_File", new
        {
            FactoryID = factoryId ?? string.Empty,
            ProductLineID = productLineId ?? string.Empty,
            ProductID = productId ?? string.Empty,
            FileID = fileId,
            FilePath = fileId == null ? filePath ?? string.Empty : null
        });
    }

    public async Task<ExecuteSqlCommandResult> DeleteFile(ConnectionCredentials connectionCredentials, string resource,
        string categoryName, string profileName, string fileName, string comment, string objectKind = null)
    {
        return await DeleteFile(connectionCredentials, resource, categoryName, profileName, objectKind ?? fileName, null);
    }

    private async Task<ExecuteSqlCommandResult> PostFile(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, string fileId, string fileName, string fileExtension, string filePath,
        byte[] fileBody, string comment = null)
    {
        return await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_POST_File",
            new
            {
                FactoryID = factoryId ?? string.Empty,
                ProductLineID = productLineId ?? string.Empty,
                ProductID = productId ?? string.Empty,
                FileID = fileId,
                FileName = fileName,
                FileExtension = fileExtension,
                FilePath = string.IsNullOrEmpty(filePath) ? "/" : filePath,
                FileBody = fileBody,
                Comment = comment
            },
            new[] { SqlCommandOutputParams.OutputID });
    }
}
