namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// Options of the ETL (Pentaho) integration.
/// </summary>
public class ETLOptions
{
    public string CarteServiceURL { get; set; }
}
