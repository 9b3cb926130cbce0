namespace RENLAREL.Models.Integration.StepDetails.Etl;

/// <summary>
/// Details of an ETL step that extracts a connector's data with SQL.
/// </summary>
public class EtlSqlStepDetails : EtlStepDetails
{
    /// <summary>
    /// Which companies get data providing after the load: "No", "AllCompanies" or "SelectedCompanies".
    /// </summary>
    public string ExecuteDataProviding { get; set; }

    public EtlSqlStepDetails()
    {
        this.StepTypeCode = "EtlSql";
    }
}
