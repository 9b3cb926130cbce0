using RENLAREL.Models.Connectors;

namespace RENLAREL.Models.Integration.StepDetails.Etl;

/// <summary>
/// Details of an ETL step that loads a connector's data from a data source.
/// </summary>
public class EtlStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
    public string DataSourceID { get; set; }
    public ConnectorBase Connector { get; set; }

    /// <summary>
    /// First period to load: "yyyyMM" or a relative year with a month, e.g. "CurrentYear/01", "LastYear/07".
    /// </summary>
    public string PeriodStart { get; set; }

    /// <summary>
    /// Last period to load ("yyyyMM").
    /// </summary>
    public string PeriodEnd { get; set; }
    public bool UpdateCompanies { get; set; }
    public bool GenericDeleteEnabled { get; set; }
    public bool PostBulkloadEnabled { get; set; }
    public bool OnlyMasterData { get; set; }
    public bool DeltaLoadEnabled { get; set; }

    /// <summary>
    /// <see cref="PeriodStart"/> as "yyyyMM", a relative year resolved against the current year.
    /// </summary>
    public string GetFixedPeriodStart()
    {
        if (string.IsNullOrEmpty(this.PeriodStart) || !this.PeriodStart.Contains('/'))
        {
            return this.PeriodStart;
        }

        string[] parts = this.PeriodStart.Split('/');
        int yearsAgo = parts[0] switch
        {
            "CurrentYear" => 0,
            "LastYear" => 1,
            "TwoYearsAgo" => 2,
            "ThreeYearsAgo" => 3,
            _ => throw new FormatException($"Unknown relative period start '{this.PeriodStart}'.")
        };

        return $"{DateTime.Now.Year - yearsAgo:0000}{parts[1]}";
    }
}
