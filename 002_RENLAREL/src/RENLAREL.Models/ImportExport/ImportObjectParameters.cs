namespace RENLAREL.Models.ImportExport;

/// <summary>
/// Variables an import script gets.
/// </summary>
public enum ImportObjectParameters
{
    Username,
    FactoryID,
    ProductLineID,
    ProductID,
    TabID,
    ListID,
    FormatID,
    ModuleID,
    PipelineID,
    SourceSystemID,
    SourceSystemType
}
