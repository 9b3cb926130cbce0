/*
 * Declares icon handling by name: listing icons, fetching one as IconRaw and converting it to a
 * FileContentResult, uploading, deleting, and building an icon path.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.DTOs;
using RENLAREL.Models;

namespace RENLAREL.Services;

public interface IIconService
{
    Task<List<Icon>> GetIcons(ConnectionCredentials connectionCredentials);

    Task<IconRaw> GetIcon(ConnectionCredentials connectionCredentials, string iconName);

    /// <summary>
    /// Takes no credentials, so it works on an IconRaw already fetched, such as the result of
    /// GetIcon.
    /// </summary>
    Task<FileContentResult> ConvertIconToFile(IconRaw icon);

    Task<ExecuteSqlCommandResult>
        UploadIcon(ConnectionCredentials connectionCredentials, UploadIconModel uploadIconModel);

    Task<ExecuteSqlCommandResult> DeleteIcon(ConnectionCredentials connectionCredentials, string iconName);

    /// <summary>
    /// Synchronous, with cache defaulting to true.
    /// </summary>
    string GetIconPath(ConnectionCredentials connectionCredentials, string iconName, bool cache = true);
}
