namespace RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;

/// <summary>
/// A column of an imported file, or an additional column, and the target column it goes to.
/// </summary>
public class FileImportColumn
{
    public int Index { get; set; }
    public bool ColumnSelected { get; set; }
    public bool IsAdditionalColumn { get; set; }
    public string TargetColumnName { get; set; }
    public string TargetDataType { get; set; }
    public AdditionalColumnType AdditionalColumnType { get; set; }

    /// <summary>
    /// Value of an additional column of type <see cref="AdditionalColumnType.StaticValue"/>.
    /// </summary>
    public string StaticValue { get; set; }
}
