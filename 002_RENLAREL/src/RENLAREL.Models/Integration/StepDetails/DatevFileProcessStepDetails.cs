using RENLAREL.Models.Integration.StepDetails.Etl;

namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Details of a step that loads exported DATEV files.
/// </summary>
public class DatevFileProcessStepDetails : EtlStepDetails
{
    /// <summary>
    /// First and last date of the data ("yyyyMMdd").
    /// </summary>
    public string StartDate { get; set; }
    public string EndDate { get; set; }
    public bool QueryKostDb { get; set; }
    public bool SkipHeaderRow { get; set; }

    public DatevFileProcessStepDetails()
    {
        this.StepTypeCode = "DatevFileProcess";
    }
}
