/*
 * Declares two ways to back up the same ExportRenlarelObjects selection: returned to the caller as
 * a FileContentResult, or sent to the content server with no return value.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Models;

namespace RENLAREL.Services;

public interface IBackupService
{
    Task<FileContentResult> CreateBackupToJsonFile(
        ConnectionCredentials connectionCredentials,
        ExportRenlarelObjects exportRenlarelObjects);


    Task UploadObjectsToContentServer(
        ConnectionCredentials connectionCredentials,
        ExportRenlarelObjects exportRenlarelObjects);
}
