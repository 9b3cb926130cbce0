namespace RENLAREL.Controllers;

using System.Threading.Tasks;
using Filters.Action;
using Microsoft.AspNetCore.Mvc;
using Attributes.Authorize;
using Services;
using Services.Emails;

/// <summary>
/// Provides access to email settings and methods for email notifications.
/// </summary>
public class EmailController : RENLARELController
{
    private readonly IEmailService _emailService;

    /// <summary>
    /// Initializes a new instance of the <see cref="EmailController"/> class.
    /// </summary>
    /// <param name="responseService">The <see cref="Services.IResponseService"/>.</param>
    /// <param name="emailService">The <see cref="IEmailService"/>.</param>
    public EmailController(IResponseService responseService, IEmailService emailService)
        : base(responseService)
    {
        _emailService = emailService;
    }

    /// <summary>
    /// Gets the email attachment file size limit.
    /// </summary>
    /// <param name="server">The server name.</param>
    /// <param name="cluster">The cluster name.</param>
    /// <returns>The limit in bytes.</returns>
    [HttpGet]
    [PreventNullOrEmptyArguments]
    [RequiresIntegrationRight]
    [Route("{server}/{cluster}/attachment-file-size-limit")]
    public async Task<ActionResult<long>> GetAttachmentFileSizeLimit(string server, string cluster)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);
        // The result is returned as-is, so any value the service yields becomes the response body.
        var result = await _emailService.GetAttachmentFileSizeLimit(connectionCredentials);
        return result;
    }

    /// <summary>
    /// Gets the find path for RENLAREL data folder.
    /// </summary>
    /// <returns>The found path for the RENLAREL data folder.</returns>
    [HttpGet]
    [Route("renlarel-file-attachment-path/prefix")]
    public ActionResult<string> GetRenlarelFileAttachmentPrefixPath()
    {
        // Takes no server or cluster, so no connection credentials are built for this lookup.
        var result = _emailService.GetRenlarelFileAttachmentPrefixPath();
        return result;
    }

    /// <summary>
    /// Validates the RENLAREL attachment file path against any file path.
    /// </summary>
    /// <param name="filePath">Attachment file path.</param>
    /// <returns>True, if RENLAREL attachment file path is prefixed to find path.</returns>
    [HttpPost]
    [Route("renlarel-file-attachment-path/validate")]
    public ActionResult<bool> IsRenlarelFileAttachmentPathValid([FromQuery] string filePath)
    {
        // filePath comes from the query string even though the verb is POST.
        var result = _emailService.IsRenlarelFileAttachmentPrefixPathValid(filePath);
        return result;
    }
}
