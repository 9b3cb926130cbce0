namespace RENLAREL.Controllers;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.DTOs;
using RENLAREL.Extensions;
using RENLAREL.Filters.Action;
using RENLAREL.Models;
using RENLAREL.Services;
using System.Collections.Generic;
using System.Threading.Tasks;
using Attributes.Authorize;

/// <summary>
/// Handles routing for icon requests.
/// </summary>
[PreventNullOrEmptyArguments]
public class IconController : RENLARELController
{
    /// <summary>
    /// Checked by the validator in UploadIcon together with the size limit.
    /// </summary>
    private readonly string[] AllowedIconExtensions = [".svg", ".png", ".jpg", ".jpeg"];

    /// <summary>
    /// The Icon Cache in seconds.
    /// </summary>
    private const int IconCacheAgeSeconds = 1 * 60 * 60 * 24; // 24hrs

    private const int MaxIconSizeInKiloBytes = 10;
    /// <summary>
    /// 10 KB is 10 * 1024 = 10240 bytes.
    /// </summary>
    private const long MaxIconSizeInBytes = MaxIconSizeInKiloBytes * 1024;

    private readonly IIconService _iconService;

    private readonly IFileValidatorService _fileValidatorService;

    /// <summary>
    /// Initializes a new instance of the <see cref="IconController"/> class.
    /// </summary>
    /// <param name="responseService">The <see cref="IResponseService"/>.</param>
    /// <param name="iconService">The <see cref="IIconService"/>.</param>
    /// <param name="fileValidatorService">The <see cref="IFileValidatorService"/>.</param>
    public IconController(IResponseService responseService, IIconService iconService, IFileValidatorService fileValidatorService)
        : base(responseService)
    {
        _iconService = iconService;
        _fileValidatorService = fileValidatorService;
    }

    /// <summary>
    /// Gets a list of icon info objects.
    /// </summary>
    /// <param name="server">The server name.</param>
    /// <param name="cluster">The cluster name.</param>
    /// <returns>List of icons <see cref="ActionResult{T}"/>.</returns>
    [HttpGet]
    [AllowAnonymous]
    [Route("{server}/{cluster}")]
    public async Task<ActionResult<IEnumerable<DTOs.Icon>>> GetIcons(string server, string cluster)
    {
        // The anonymous read actions pass an empty string as the third argument. The upload and
        // delete actions use the two-argument overload.
        var connectionCredentials = GetConnectionCredentials(server, cluster, string.Empty);

        return await _iconService.GetIcons(connectionCredentials);
    }

    /// <summary>
    /// Gets an icon by name as <see cref="IActionResult"/>.
    /// </summary>
    /// <param name="server">The server name.</param>
    /// <param name="cluster">The cluster name.</param>
    /// <param name="iconName">The icon name.</param>
    /// <param name="cache">True, if cache is desired. Otherwise false.</param>
    /// <returns>The icon as content result <see cref="ActionResult"/>.</returns>
    [HttpGet]
    [Route("{server}/{cluster}/{iconName}")]
    [AllowAnonymous]
    public async Task<ActionResult> GetIcon(string server, string cluster, string iconName, [FromQuery] bool cache = true)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster, string.Empty);

        var icon = await _iconService.GetIcon(connectionCredentials, iconName);

        // A missing icon returns 404 before any conversion.
        if (icon == null)
        {
            return NotFound();
        }

        var fileIcon = await _iconService.ConvertIconToFile(icon);

        if (cache)
        {
            // The max-age is 60 * 60 * 24 = 86400 seconds, so clients and shared caches may keep
            // showing a replaced or deleted icon for up to a day. Callers can pass cache=false to
            // omit the header.
            Response.Headers["Cache-Control"] = $"public,max-age={IconCacheAgeSeconds}";
        }

        return File(fileIcon.FileContents, fileIcon.ContentType);
    }

    /// <summary>
    /// Upload an icon.
    /// </summary>
    /// <remarks>
    /// If an icon with the same name already exists, the definition will be overridden.
    /// </remarks>
    /// <param name="server">The server name.</param>
    /// <param name="cluster">The cluster name.</param>
    /// <param name="uploadIconModel">The icon.</param>
    /// <returns>The task.</returns>
    [HttpPost]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}")]
    public async Task<IActionResult> UploadIcon(string server, string cluster, [FromForm] UploadIconModel uploadIconModel)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);

        // Validation runs before anything is stored. A failing file returns 400 and UploadIcon is
        // never called.
        bool isFileValid = _fileValidatorService.ValidateFile(uploadIconModel.IconFile, AllowedIconExtensions, MaxIconSizeInBytes);
        if (!isFileValid)
        {
            return BadRequest("File validation failed: check icon file restrictions before uploading.");
        }

        await _iconService.UploadIcon(connectionCredentials, uploadIconModel);

        return Ok();
    }

    /// <summary>
    /// Delete an icon. The icon will be removed from all <see cref="Production.FormPart"/> icon references, i.e., <see cref="Production.FormPart.GlyphName"/>.
    /// </summary>
    /// <param name="server">The server name.</param>
    /// <param name="cluster">The cluster name.</param>
    /// <param name="iconName">The icon name.</param>
    /// <returns>The task.</returns>
    [HttpDelete]
    [RequiresDatabaseAdministratorRight]
    [Route("{server}/{cluster}/{iconName}")]
    public async Task<IActionResult> DeleteIcon(string server, string cluster, string iconName)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);

        await _iconService.DeleteIcon(connectionCredentials, iconName);

        // 204 is returned without checking whether the icon existed.
        return NoContent();
    }
}
