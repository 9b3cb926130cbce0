namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// What to delete from the integration tables before a load.
/// </summary>
public class DeleteIntegrationValuesModel
{
    public string Solution { get; set; }
    public string Module { get; set; }
    public string CompanyKeys { get; set; }
    public string PeriodFrom { get; set; }
    public string PeriodTo { get; set; }
    public string ExecutionID { get; set; }
    public bool MasterDataOnly { get; set; }
    public bool IsDeltaloadBool { get; set; }
    public PipelineStep PipelineStep { get; set; }
}
