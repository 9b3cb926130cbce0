using RENLAREL.Models.Integration.StepDetails.Etl;

namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Details of an ETL step run by a Pentaho job.
/// </summary>
public class EtlPentahoStepDetails : EtlStepDetails
{
    public EtlPentahoStepDetails()
    {
        this.StepTypeCode = "EtlPentaho";
    }
}
