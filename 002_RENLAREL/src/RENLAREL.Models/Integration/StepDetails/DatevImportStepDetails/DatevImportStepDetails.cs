using RENLAREL.Models.AzureStorage;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Models.Integration.StepDetails.DatevImportStepDetails;

/// <summary>
/// Details of a step that imports DATEV data from files, Azure storage or DATEV directly.
/// </summary>
public class DatevImportStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
    public string DataSourceID { get; set; }

    /// <summary>
    /// "LocaleFileSystem", "AzureStorage" or "DatevDirect".
    /// </summary>
    public string DatevSourceType { get; set; }
    public string[] SelectedCompanies { get; set; } = Array.Empty<string>();
    public string PathToFiles { get; set; }
    public string StagingFolderPath { get; set; }
    public string KrExportPath { get; set; }
    public AzureStorageConnectionDetails AzureStorageConnectionDetails { get; set; }

    /// <summary>
    /// First and last financial year to export (e.g. "2024"); empty = the current year.
    /// </summary>
    public string PeriodStart { get; set; }
    public string PeriodEnd { get; set; }

    public DatevImportStepDetails()
    {
        this.StepTypeCode = "DatevImport";
    }

    /// <summary>
    /// Export formats of DATEV data; the value is the KRExport data category (DatenkategorieId).
    /// </summary>
    public enum DatevExportFormat
    {
        Mandantendaten = 33
    }
}
