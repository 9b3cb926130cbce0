using RENLAREL.Models.AzureStorage;
using RENLAREL.Models.Integration.StepDetails;

namespace RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;

/// <summary>
/// Details of a step that imports CSV or Excel files from a folder or an Azure storage into a table.
/// </summary>
public class FileImportStepDetails : IStepDetails
{
    public string StepTypeCode { get; set; }
    public string DataSourceID { get; set; }
    public string TableName { get; set; }
    public string PreSql { get; set; }
    public string PostSql { get; set; }
    public bool TruncateTargetTable { get; set; }

    /// <summary>
    /// True: the files are read from <see cref="FolderPath"/>; false: from <see cref="AzureStorageConnectionDetails"/>.
    /// </summary>
    public bool IsLocalFileSystem { get; set; }
    public string FolderPath { get; set; }

    /// <summary>
    /// File name or pattern of the files to import.
    /// </summary>
    public string FileName { get; set; }
    public bool IncludeSubdirectories { get; set; }
    public AzureStorageConnectionDetails AzureStorageConnectionDetails { get; set; }

    /// <summary>
    /// Name of the text encoding, e.g. "UTF-8".
    /// </summary>
    public string Encoding { get; set; }
    public string FieldSeparator { get; set; }
    public string Enclosure { get; set; }
    public string GroupSeparator { get; set; }
    public string DecimalSeparator { get; set; }
    public string XlsSheetName { get; set; }
    public bool FilesHaveHeaderRow { get; set; }
    public int SkipFirstRows { get; set; }
    public List<FileImportColumn> FileImportColumns { get; set; } = new();
    public bool ArchiveProcessedFiles { get; set; }
    public bool AddTimestampToArchivedFiles { get; set; }
    public string ArchiveFolderPath { get; set; }

    public FileImportStepDetails()
    {
        this.StepTypeCode = "FileImport";
    }
}
