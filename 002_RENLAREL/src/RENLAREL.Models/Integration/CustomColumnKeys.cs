namespace RENLAREL.Models.Integration;

/// <summary>
/// Names of the constant columns added to extracted data.
/// </summary>
public class CustomColumnKeys
{
    public const string DATASOURCEKEY = "DataSourceID";

    public const string COMPANY = "CompanyID";
}
