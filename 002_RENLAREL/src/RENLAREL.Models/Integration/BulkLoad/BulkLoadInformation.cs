using System.Text;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;

namespace RENLAREL.Models.Integration.BulkLoad;

/// <summary>
/// A file to bulk load into a table, with the options to read it.
/// </summary>
public class BulkLoadInformation
{
    public string SourceFileName { get; set; }
    public string FilePath { get; set; }
    public DateTime FileModificationDate { get; set; }
    public StreamReader StreamReader { get; set; }
    public Encoding Encoding { get; set; }
    public string FieldSeparator { get; set; }
    public string Enclosure { get; set; }
    public string GroupSeparator { get; set; }
    public string DecimalSeparator { get; set; }
    public string XlsSheetName { get; set; }
    public bool FilesHaveHeaderRow { get; set; }
    public int SkipFirstRows { get; set; }
    public int SourceFileColumnCount { get; set; }
    public int CommitBatchSize { get; set; }
    public int Timeout { get; set; }
    public string TargetTableConnectionString { get; set; }
    public string TargetTableName { get; set; }
    public List<FileImportColumn> AdditionalColumns { get; set; } = new();

    /// <summary>
    /// Indexes of the file columns that are not imported.
    /// </summary>
    public List<int> DeselectedColumns { get; set; } = new();
}
