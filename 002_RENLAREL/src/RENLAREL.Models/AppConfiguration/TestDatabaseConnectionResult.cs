namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// Connection test of one user to one database, step by step.
/// </summary>
public class TestDatabaseConnectionResult
{
    public string DatabaseServer { get; set; }
    public string FullDatabaseServerName { get; set; }
    public string Database { get; set; }
    public string UserName { get; set; }
    public TestConnectionStep DatabaseAccessibility { get; set; }
    public TestConnectionStep UserExists { get; set; }
    public TestConnectionStep UserRoles { get; set; }
    public TestConnectionStep DatabaseVersion { get; set; }
    public TestConnectionStep SchedulerOwnerServer { get; set; }
    public TestConnectionStep TestResult { get; set; }
}
