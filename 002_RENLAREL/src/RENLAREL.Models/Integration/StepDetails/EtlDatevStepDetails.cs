using RENLAREL.Models.Integration.StepDetails.Etl;

namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Details of an ETL step that extracts DATEV data with KrExport.
/// </summary>
public class EtlDatevStepDetails : EtlStepDetails
{
    /// <summary>
    /// First and last date of the data ("yyyyMMdd").
    /// </summary>
    public string StartDate { get; set; }
    public string EndDate { get; set; }
    public bool SkipDirectExecution { get; set; }
    public bool CopyKostDb { get; set; }

    public EtlDatevStepDetails()
    {
        this.StepTypeCode = "EtlDatev";
    }
}
