namespace RENLAREL.DTOs.Integration.DataSource;

/// <summary>
/// A DATEV client (advisor, client and year) and the state of its export.
/// </summary>
public class DatevClientExecutionDTO
{
    public int Id { get; set; }
    public string AdvisorNo { get; set; }
    public string ClientNo { get; set; }
    public string ClientName { get; set; }
    public string Year { get; set; }
    public string Script { get; set; }
    public string ProcessingTime { get; set; }
    public DatevClientExecutionStatus Status { get; set; }

    /// <summary>
    /// "AdvisorNo_ClientNo", the start of the IDs of the client's companies.
    /// </summary>
    public string CompanyID => $"{this.AdvisorNo}_{this.ClientNo}";
}
