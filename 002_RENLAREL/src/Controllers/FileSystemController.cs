using RENLAREL.Models;
using RENLAREL.Services;
using RENLAREL.Services.Integration.DataSources;
using Microsoft.AspNetCore.Mvc;

namespace RENLAREL.Controllers;
using JetBrains.Annotations;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using Filters.Action;

/// <summary>
/// Provides access to file system paths.
/// </summary>
[UsedImplicitly]
public class FileSystemController : RENLARELController
{
    private readonly IFileSystemService _fileSystemService;

    private readonly IProgramDataService _programDataService;

    private readonly IDatevDirectService _datevDirectService;


    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemController"/> class.
    /// </summary>
    /// <param name="responseService">The <see cref="IResponseService"/>.</param>
    /// <param name="fileSystemService">The <see cref="IFileSystemService"/>.</param>
    /// <param name="programDataService">The <see cref="IProgramDataService"/>.</param>
    /// <param name="datevDirectService">The <see cref="IDatevDirectService"/>.</param>
    public FileSystemController(IResponseService responseService, IFileSystemService fileSystemService, IProgramDataService programDataService, IDatevDirectService datevDirectService)
        : base(responseService)
    {
        _fileSystemService = fileSystemService;
        _programDataService = programDataService;
        _datevDirectService = datevDirectService;
    }


    /// <summary>
    /// Gets the DATEV KR export path.
    /// </summary>
    /// <returns>The KR export path if set.</returns>
    [HttpGet]
    [Route("kr-export-path")]
    public IActionResult GetKrExportPath()
    {
        // Wrapped in 200 OK whatever the service returns, including when no path is set.
        var path = _datevDirectService.SearchKrExportPath();
        return Ok(path);
    }

    /// <summary>
    /// Gets the staging path in Program Data.
    /// </summary>
    /// <returns>Staging path in program data.</returns>
    [HttpGet]
    [Route("staging-path/{server}/{cluster}")]
    [RequiresDesignerIntegrationRight]
    [PreventNullOrEmptyArguments]
    public IActionResult GetStagingPath(string server, string cluster)
    {
        // Unlike most actions, server and cluster go straight to the service without
        // GetConnectionCredentials.
        var path = _programDataService.GetStagingPath(server, cluster);
        return Ok(path);
    }


    /// <summary>
    /// Validates the existence of filepath against any file path.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    /// <returns>True, if the file path exists.</returns>
    [HttpPost]
    [Route("file/exists")]
    public ActionResult<bool> FilePathExists([FromQuery] string? filePath)
    {
        // filePath may be null here. Handling it is left to the service.
        var result = _fileSystemService.FilePathExists(filePath);
        return result;
    }
}
