namespace RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;

/// <summary>
/// What an additional import column holds.
/// </summary>
public enum AdditionalColumnType
{
    Empty,
    FileName,
    FilePath,
    FileModificationDate,
    StaticValue
}
