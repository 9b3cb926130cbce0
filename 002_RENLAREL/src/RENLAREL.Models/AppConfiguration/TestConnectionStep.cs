namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// One step of a connection test and its outcome.
/// </summary>
public class TestConnectionStep
{
    public string Server { get; set; }
    public string Cluster { get; set; }
    public bool IsFinished { get; set; }
    public bool IsSuccessful { get; set; }
    public string ErrorMessage { get; set; }
    public string InfoMessage { get; set; }
    public string Details { get; set; }
}
