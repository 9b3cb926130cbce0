using System.Diagnostics;
using System.Text;
using RENLAREL.Helpers;
using RENLAREL.Models;
using RENLAREL.Models.Integration.StepDetails.DatevImportStepDetails;
using RENLAREL.Services.AzureStorage;

namespace RENLAREL.Services.Integration.DataSources
{
    /// <summary>
    /// DATEV data for the DatevImport step: runs DATEV's KRExport.exe (DATEV direct) to export the Mandantenliste
    /// and the data of each company, and reads the exported files from the staging folder, a local folder or Azure storage.
    /// </summary>
    public class DatevDirectService : IDatevDirectService
    {
        public const string MandantenlisteFileName = "Mandantenliste.csv";
        private const string DatevEnvironmentVariable = "DATEVPP";
        private const string KrExportFile = "KrExport.exe";
        private static readonly char Separator = Path.DirectorySeparatorChar;
        private static readonly string[] DatevPaths =
        {
            $"PROGRAMM{Separator}RWAPPLIC{Separator}{KrExportFile}",
            $"PROGRAMM{Separator}RWEPLZ{Separator}{KrExportFile}",
            $"PROGRAMM{Separator}KAREWE{Separator}{KrExportFile}"
        };
        private static readonly string[] ProgramPaths = { "", $"Program Files{Separator}", $"Program Files (x86){Separator}" };

        private readonly ISystemProcessService _systemProcessService;
        private readonly IAzureStorageService _azureStorageService;
        private readonly IAzureBlobStorageService _azureBlobStorageService;
        private readonly IAzureFileStorageService _azureFileStorageService;

        public DatevDirectService(ISystemProcessService systemProcessService, IAzureStorageService azureStorageService,
            IAzureBlobStorageService azureBlobStorageService, IAzureFileStorageService azureFileStorageService)
        {
            _systemProcessService = systemProcessService;
            _azureStorageService = azureStorageService;
            _azureBlobStorageService = azureBlobStorageService;
            _azureFileStorageService = azureFileStorageService;
        }

        public string SearchKrExportPath()
        {
            var datevPath = Environment.GetEnvironmentVariable(DatevEnvironmentVariable);
            if (datevPath != null && DatevPaths.Any(p => File.Exists($"{datevPath}{Separator}{p}")))
            {
                return $"%{DatevEnvironmentVariable}%{Separator}{DatevPaths.First(p => File.Exists($"{datevPath}{Separator}{p}"))}";
            }

            foreach (var drive in DriveInfo.GetDrives())
            {
                foreach (var path in ProgramPaths.SelectMany(programPath => DatevPaths.Select(p => $"{drive.Name}{programPath}DATEV{Separator}{p}")))
                {
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
            }

            return $"%{DatevEnvironmentVariable}%{Separator}{DatevPaths[0]}";
        }

        public string GetExportMandantenlisteCommand(string exportPath, string dataPath)
        {
            var sb = new StringBuilder();
            sb.Append(" -DatenkategorieId:39");
            sb.Append(" -Format:\"Mandantenliste\"");
            sb.Append(" -Formatversion:\"1\"");
            sb.AppendFormat(" -Zieldatenpfad:\"{0}\"", exportPath);
            sb.AppendFormat(" -Zieldatei:\"{0}\"", MandantenlisteFileName);
            AppendCommonParameters(sb, dataPath);
            return sb.ToString();
        }

        public string GetCompanyExecutionCommand(DatevImportStepDetails.DatevExportFormat exportFormat, MandantenlisteCompany company,
            string dataPath, string exportPath, string year)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(" -Berater:{0}", company.AdvisorNo);
            sb.AppendFormat(" -Mandant:{0}", company.ClientNo);
            sb.AppendFormat(" -WJBeginn:{0}", year);
            sb.AppendFormat(" -DatenkategorieId:{0}", (int)exportFormat);
            sb.AppendFormat(" -Format:\"RENLAREL-{0}\"", exportFormat);
            sb.Append(" -Formatversion:\"1\"");
            sb.AppendFormat(" -Zieldatenpfad:\"{0}\"", exportPath);
            sb.AppendFormat(" -Zieldatei:\"{0}\"", GetCompanyFileName(exportFormat, company, year));
            AppendCommonParameters(sb, dataPath);
            return sb.ToString();
        }

        /// <summary>
        /// Name of the file that KRExport writes for a company, format and year.
        /// </summary>
        public static string GetCompanyFileName(DatevImportStepDetails.DatevExportFormat exportFormat, MandantenlisteCompany company, string year)
        {
            return $"{company.AdvisorNo}_{company.ClientNo}_{exportFormat}_{year}.csv";
        }

        public async Task<IEnumerable<MandantenlisteCompany>> GetCompaniesFromMandantenlisteFile(ConnectionCredentials connectionCredentials,
            DatevImportStepDetails details, CancellationToken cancellationToken)
        {
            var filePath = GetMandantenlisteFilePath(connectionCredentials, details);

            if (details.DatevSourceType == "DatevDirect")
            {
                Directory.CreateDirectory(details.StagingFolderPath);
                await ExecuteExportMandantenlisteFile(details.KrExportPath, details.StagingFolderPath, string.Empty, cancellationToken);
            }

            await VerifyMandantenlisteFile(details, filePath);

            var companies = new List<MandantenlisteCompany>();
            using var reader = await GetStreamReaderToFile(details, filePath);

            // the first line is the header
            await reader.ReadLineAsync(cancellationToken);
            string line;
            while ((line = await reader.ReadLineAsync(cancellationToken)) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var row = line.Split(';').Select(value => value.Trim().Trim('"')).ToArray();
                companies.Add(new MandantenlisteCompany
                {
                    AdvisorNo = row.ElementAtOrDefault(0),
                    ClientNo = row.ElementAtOrDefault(1),
                    Year = row.ElementAtOrDefault(2),
                    ClientName = row.ElementAtOrDefault(3)
                });
            }

            return companies;
        }

        public string GetMandantenlisteFilePath(ConnectionCredentials connectionCredentials, DatevImportStepDetails stepDetails)
        {
            return stepDetails.DatevSourceType switch
            {
                "DatevDirect" => Path.Combine(stepDetails.StagingFolderPath, MandantenlisteFileName),
                "AzureStorage" => string.IsNullOrEmpty(stepDetails.AzureStorageConnectionDetails?.Subfolder)
                    ? MandantenlisteFileName
                    : $"{stepDetails.AzureStorageConnectionDetails.Subfolder.TrimEnd('/')}/{MandantenlisteFileName}",
                _ => Path.Combine(stepDetails.PathToFiles, MandantenlisteFileName)
            };
        }

        public async Task VerifyMandantenlisteFile(DatevImportStepDetails stepDetails, string mandantenlisteFilePath)
        {
            if (stepDetails.DatevSourceType == "AzureStorage")
            {
                // the download fails with the storage's message when the file is missing
                using var reader = await GetStreamReaderToFile(stepDetails, mandantenlisteFilePath);
                return;
            }

            if (!File.Exists(mandantenlisteFilePath))
            {
                var message = $"{MandantenlisteFileName} not found in \"{Path.GetDirectoryName(mandantenlisteFilePath)}\".";
                if (stepDetails.DatevSourceType == "DatevDirect")
                {
                    message += $"\n{await GetProtocolFileLog(mandantenlisteFilePath)}";
                }

                throw new FileNotFoundException(message, mandantenlisteFilePath);
            }
        }

        public async Task<StreamReader> GetStreamReaderToFile(DatevImportStepDetails stepDetails, string filePath)
        {
            if (stepDetails.DatevSourceType != "AzureStorage")
            {
                return new StreamReader(filePath, Encoding.UTF8);
            }

            var azure = stepDetails.AzureStorageConnectionDetails;
            var connectionString = _azureStorageService.GetConnectionStringOrUrl(azure);

            if (azure.AzureStorageType == "BlobStorage")
            {
                var containerClient = _azureBlobStorageService.GetBlobContainerClient(azure.ContainerName, connectionString, azure.AuthenticationType);
                var stream = await _azureBlobStorageService.DownloadFileFromBlobStorage(_azureBlobStorageService.GetBlobClient(containerClient, filePath));
                stream.Position = 0;
                return new StreamReader(stream, Encoding.UTF8);
            }

            return new StreamReader(await _azureFileStorageService.DownloadFileFromFileStorage(azure.ShareName, filePath, connectionString), Encoding.UTF8);
        }

        public async Task DeleteAzureSourceFiles(DatevImportStepDetails stepDetails)
        {
            var azure = stepDetails.AzureStorageConnectionDetails;
            var connectionString = _azureStorageService.GetConnectionStringOrUrl(azure);

            if (azure.AzureStorageType == "BlobStorage")
            {
                var containerClient = _azureBlobStorageService.GetBlobContainerClient(azure.ContainerName, connectionString, azure.AuthenticationType);
                await foreach (var blob in _azureBlobStorageService.ListAllFilesOfBlobContainer(azure.ContainerName, connectionString, azure.AuthenticationType, azure.Subfolder))
                {
                    await containerClient.DeleteBlobIfExistsAsync(blob.Name);
                }

                return;
            }

            foreach (var file in await _azureFileStorageService.ListAllFilesOfFileShare(azure.ShareName, connectionString, azure.Subfolder))
            {
                await _azureFileStorageService.RemoveFileFromFileStorage(azure.ShareName, file, connectionString);
            }
        }

        /// <summary>
        /// The first and last financial year to export; both default to the current year.
        /// </summary>
        public (string, string) VerifyExtractionPeriod(DatevImportStepDetails stepDetails)
        {
            var currentYear = DateTime.Now.Year.ToString();
            var start = string.IsNullOrWhiteSpace(stepDetails.PeriodStart) ? currentYear : stepDetails.PeriodStart.Trim();
            var end = string.IsNullOrWhiteSpace(stepDetails.PeriodEnd) ? currentYear : stepDetails.PeriodEnd.Trim();

            if (!int.TryParse(start, out var startYear) || !int.TryParse(end, out var endYear))
            {
                throw new ArgumentException($"The extraction period '{start}' - '{end}' is not a range of years.");
            }

            if (startYear > endYear)
            {
                throw new ArgumentException($"The extraction period starts ({start}) after it ends ({end}).");
            }

            return (start, end);
        }

        public async Task<bool> ExecuteExportMandantenlisteFile(string krExportPath, string exportPath, string dataPath, CancellationToken cancellationToken)
        {
            var exitCode = await _systemProcessService.RunProcess(
                EnvironmentHelper.ExpandSystemEnvironmentVariables(krExportPath),
                GetExportMandantenlisteCommand(exportPath, dataPath),
                cancellationToken);

            return exitCode == 0;
        }

        /// <summary>
        /// The newest KRExport protocol (KRExportProtokoll*.txt) beside the given file.
        /// </summary>
        public async Task<string> GetProtocolFileLog(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return string.Empty;
            }

            var protocolFile = new DirectoryInfo(directory).GetFiles("KRExportProtokoll*.txt")
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault();

            return protocolFile == null ? string.Empty : await File.ReadAllTextAsync(protocolFile.FullName);
        }

        private static void AppendCommonParameters(StringBuilder sb, string dataPath)
        {
            sb.Append(" -StatusmeldungenUnterdruecken:ja");
            sb.Append(" -Zeichensatz:\"Unicode (UTF-8)\"");
            if (!string.IsNullOrWhiteSpace(dataPath) && dataPath != "n/a")
            {
                sb.AppendFormat(" -Datenpfad:\"{0}\"", dataPath);
            }
        }
    }
}
