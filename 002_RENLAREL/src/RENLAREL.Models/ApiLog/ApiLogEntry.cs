namespace RENLAREL.Models.ApiLog;

/// <summary>
/// A call of the REST API (system.spGET_APILog).
/// </summary>
public class ApiLogEntry
{
    public DateTime LogTime { get; set; }
    public string Username { get; set; }
    public string HttpMethod { get; set; }
    public string Route { get; set; }
    public int StatusCode { get; set; }
    public long DurationMs { get; set; }
}
