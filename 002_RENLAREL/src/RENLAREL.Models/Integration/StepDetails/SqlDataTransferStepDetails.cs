namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Details of a step that copies the result of a SQL query from one data source into a table of another.
/// </summary>
public class SqlDataTransferStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
    public string SourceDataSourceID { get; set; }
    public string TargetDataSourceID { get; set; }
    public string Sql { get; set; }
    public string TargetTable { get; set; }
    public string PreSql { get; set; }
    public string PostSql { get; set; }

    public SqlDataTransferStepDetails()
    {
        this.StepTypeCode = "SqlDataTransfer";
    }
}
