namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Details of a pipeline step; the step type code selects the step processor, the validator and the details type.
/// </summary>
public interface IStepDetails
{
    /// <summary>
    /// Key of the step type, e.g. "EtlSql", "FileImport", "Sap".
    /// </summary>
    string StepTypeCode { get; set; }
}
