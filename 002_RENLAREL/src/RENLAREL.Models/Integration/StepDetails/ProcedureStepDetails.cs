using RENLAREL.Models.Parameters;

namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Details of a step that runs a stored procedure with parameters.
/// </summary>
public class ProcedureStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
    public string ProcedureName { get; set; }
    public string DataSourceID { get; set; }
    public List<StepDetailsParameter> Parameters { get; set; } = new();

    public ProcedureStepDetails()
    {
        this.StepTypeCode = "Procedure";
    }
}
