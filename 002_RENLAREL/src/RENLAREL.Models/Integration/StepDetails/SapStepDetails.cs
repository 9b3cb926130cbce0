using RENLAREL.Models.Integration.Sap;

namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Details of a step that extracts a SAP table into a target table.
/// </summary>
public class SapStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
    public string DataSourceID { get; set; }
    public string SourceTable { get; set; }
    public string TargetTable { get; set; }
    public string ControlQuery { get; set; }
    public string FilterExpr { get; set; }
    public string PreSql { get; set; }
    public string PostSql { get; set; }
    public int ChunkSize { get; set; }
    public bool TruncateTargetTable { get; set; }
    public SapExtractionTable SapExtractionTable { get; set; }

    public SapStepDetails()
    {
        this.StepTypeCode = "Sap";
    }
}
