using RENLAREL.Models;
using RENLAREL.Models.DatabaseSettings;
using Format = RENLAREL.Models.Planning.Format;

namespace RENLAREL.Services;

/// <summary>
/// The cluster's cell formats (colours, number format, alignment, font style and borders used in product data tables).
/// </summary>
public class FormatService : IFormatService
{
    private readonly IClusterConnector _clusterConnector;

    public FormatService(IClusterConnector clusterConnector)
    {
        this._clusterConnector = clusterConnector;
    }

    public async Task<GetStoredProcedureResult<IReadOnlyCollection<Format>>> GetFormats(ConnectionCredentials connectionCredentials)
    {
        return await _clusterConnector.GetCollection<Format>(connectionCredentials, "sx_pf_GET_Formats", new { });
    }

    public async Task<ExecuteSqlCommandResult> UpdateFormat(ConnectionCredentials connectionCredentials, Format format)
    {
        return await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_POST_Format",
            new
            {
                format.FormatID,
                format.FontColor,
                format.BackgroundColor,
                format.ValueFormat,
                format.AlignmentHorizontal,
                format.AlignmentVertical,
                format.Bold,
                format.Italic,
                format.TextUnderlined,
                format.BorderToNext,
                format.BorderToPrevious
            });
    }

    public async IAsyncEnumerable<ExecuteSqlCommandResult> UpdateFormats(ConnectionCredentials connectionCredentials,
        IEnumerable<Format> formats)
    {
        foreach (var format in formats)
        {
            yield return await UpdateFormat(connectionCredentials, format);
        }
    }

    public async Task<ExecuteSqlCommandResult> CopyFormat(ConnectionCredentials connectionCredentials, CopyModel copyModel)
    {
        return await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_COPY_Format",
            new { SourceFormatID = copyModel.SourceItemId, TargetFormatID = copyModel.TargetItemId });
    }

    public async Task<ExecuteSqlCommandResult> MoveFormat(ConnectionCredentials connectionCredentials,
        MoveFormatModel moveFormatModel)
    {
        return await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_MOVE_Format",
            new { moveFormatModel.SourceFormatID, moveFormatModel.TargetFormatID });
    }

    public async Task<ExecuteSqlCommandResult> DeleteFormat(ConnectionCredentials connectionCredentials, string formatId)
    {
        return await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_DELETE_Format", new { FormatID = formatId });
    }
}
