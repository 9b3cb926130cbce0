namespace RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;

/// <summary>
/// A file found for a file import step, and whether the step imports it.
/// </summary>
public class ImportFilePreview
{
    public string FilePath { get; set; }
    public bool IsSelected { get; set; }
}
