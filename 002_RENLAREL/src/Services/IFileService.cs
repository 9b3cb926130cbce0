/*
 * Declares file storage operations reached through ConnectionCredentials under two address
 * schemes. Planning files sit under a factory, product line and product; other files sit under a
 * resource, category and profile, with an optional object kind. Reads return a listing, one file's
 * content, raw bytes or a FileContentResult, while writes and deletes return
 * ExecuteSqlCommandResult.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.DTOs.Planning;
using RENLAREL.Models;

namespace RENLAREL.Services;

public interface IFileService
{
    Task<GetStoredProcedureResult<IReadOnlyCollection<PlanningFile>>> GetFileList(
        ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, string filePath);

    Task<GetStoredProcedureResult<PlanningFileContent>> GetFile(ConnectionCredentials connectionCredentials,
        string factoryId, string productLineId, string productId, string fileId);

    Task<byte[]> GetFileBody(ConnectionCredentials connectionCredentials, string factoryId, string productLineId,
        string productId, string fileId);

    /// <summary>
    /// The only member that takes a plain path and no credentials.
    /// </summary>
    Task<byte[]> GetLocalFileBody(string pathToFile);

    Task<FileContentResult> GetFileContent(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, string fileId);

    /// <summary>
    /// filePath defaults to empty, and customFileName and customFileID default to null; UploadFile
    /// has several overloads, so the argument types decide which one binds.
    /// </summary>
    Task<ExecuteSqlCommandResult> UploadFile(
        ConnectionCredentials connectionCredentials,
        string factoryId,
        string productLineId,
        string productId,
        UploadFileModel uploadProductFileModel,
        string filePath = "",
        string? customFileName = null,
        string? customFileID = null
    );

    /// <summary>
    /// Takes only the model, with no separate factory, product line or product ids.
    /// </summary>
    Task<ExecuteSqlCommandResult> UploadFile(ConnectionCredentials connectionCredentials, UploadFileModel model);

    /// <summary>
    /// Takes a fileId and fileName with a path instead of an UploadFileModel.
    /// </summary>
    Task<ExecuteSqlCommandResult> UploadFile(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, string fileId, string fileName, string filePath);

    /// <summary>
    /// Takes a PlanningFileContent, the type GetFile returns, so a fetched file can be passed back
    /// in.
    /// </summary>
    Task<ExecuteSqlCommandResult> UploadFile(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, PlanningFileContent file, string filePath);

    Task<ExecuteSqlCommandResult> UploadDirectory(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, string name, string filePath);

    Task<ExecuteSqlCommandResult> DeleteFile(ConnectionCredentials connectionCredentials, string factoryId,
        string productLineId, string productId, string fileId, string filePath);

    /// <summary>
    /// objectKind defaults to null here and in the matching DeleteFile, but the matching UploadFile
    /// requires it.
    /// </summary>
    Task<FileContentResult> GetFileContent(ConnectionCredentials connectionCredentials, string resource,
        string categoryName, string profileName, string fileName, string objectKind = null);

    /// <summary>
    /// Requires a comment and a file name as well as the model; filePath defaults to empty.
    /// </summary>
    Task<ExecuteSqlCommandResult> UploadFile(ConnectionCredentials connectionCredentials, string resource,
        string categoryName, string profileName, UploadFileModel uploadFileModel, string comment, string fileName,
        string objectKind, string filePath = "");

    Task<ExecuteSqlCommandResult> DeleteFile(ConnectionCredentials connectionCredentials, string resource,
        string categoryName, string profileName, string fileName, string comment, string objectKind = null);
}
