/*
 * Locates the KrExport.exe program, builds its command-line arguments, and runs it to export a
 * client list and per-client detail CSV files into the folder formed from ExportPath and
 * DataSourceID. SearchKrExportPath picks the executable path, and RunGetClientsScript writes
 * Mandantenliste.csv. GetClientDTOs reads that list through FetchClientsFromMandantenListe, and
 * ProcessClient runs one detail export per client. GetCompanies parses a client's detail file, and
 * UpdateCompaniesFile merges custom values, fills names, removes duplicates and writes
 * Companies.txt. The detail file name "{AdvisorNo}_{ClientNo}_Mandantendaten_{Year}.csv" is built
 * separately in GetClientsDetailsScriptParameters, GetCompanies and MandantenFileExists, so all
 * three must stay identical.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RENLAREL.DTOs.Integration.DataSource;
using RENLAREL.Extensions;
using RENLAREL.Helpers;
using RENLAREL.Models;
using RENLAREL.Models.Integration.Companies;
using RENLAREL.Models.Integration.Companies.CompanyCustomValues;
using RENLAREL.Models.Integration.DataSource;
using RENLAREL.Services.Integration.Companies;

namespace RENLAREL.Services.Integration.DataSources
{
    public class KrExportService : IKrExportService
    {
        private readonly IFileSystem _fileSystem;
        private readonly ISystemProcessService _systemProcessService;
        private readonly IWindowsService _windowsService;
        private readonly ICompanyService _companyService;
        
        /// <summary>
        /// Passed to the exporter as -Zieldatei and read back by FetchClientsFromMandantenListe, so
        /// both sides agree on the name only through this field.
        /// </summary>
        private readonly string _mandantenlisteFile = "Mandantenliste.csv";
        /// <summary>
        /// Semicolon-separated output written by SaveCompanies inside the data source folder.
        /// </summary>
        private readonly string _companiesFile = "Companies.txt";
        private static readonly char _directorySeparatorChar = Path.DirectorySeparatorChar;
        private readonly string _datevFolder = "DATEV";
        /// <summary>
        /// Static because the _datevPaths instance initializer uses it, and a field initializer
        /// cannot read another instance field.
        /// </summary>
        private static string _krExportFile = "KrExport.exe";
        private readonly string _datevEnvironmentVariable = "DATEVPP";

        /// <summary>
        /// Tried in this order, and the first existing one wins in SearchKrExportPath; index 0 is
        /// also the fallback when nothing is found.
        /// </summary>
        private readonly string[] _datevPaths =
        {
            string.Concat("PROGRAMM", _directorySeparatorChar, "RWAPPLIC", _directorySeparatorChar, _krExportFile),
            string.Concat("PROGRAMM", _directorySeparatorChar, "RWEPLZ", _directorySeparatorChar, _krExportFile),
            string.Concat("PROGRAMM", _directorySeparatorChar, "KAREWE", _directorySeparatorChar, _krExportFile)
        };

        /// <summary>
        /// Inserted between the drive and _datevFolder; the empty entry means the folder sits
        /// directly under the drive root.
        /// </summary>
        private readonly string[] _programPaths =
        {
            "", 
            string.Concat("Program Files", _directorySeparatorChar),
            string.Concat("Program Files (x86)", _directorySeparatorChar)
        };


        /// <summary>
        /// All file, process, service-user and company access goes through these dependencies,
        /// except the calls that use the static File and Directory classes directly.
        /// </summary>
        public KrExportService(
            IFileSystem fileSystem,
            ISystemProcessService systemProcessService,
            IWindowsService windowsService,
            ICompanyService companyService
        )
        {
            _fileSystem = fileSystem;
            _systemProcessService = systemProcessService;
            _windowsService = windowsService;
            _companyService = companyService;
        }

        /// <summary>
        /// Wires default implementations for callers without dependency injection; the null
        /// arguments go straight to those constructors.
        /// </summary>
        public KrExportService() : this(new FileSystem(), new SystemProcessService(), new WindowsService(null), new CompanyService(null))
        { }

        /// <summary>
        /// Returns the first existing executable, in this order: under the machine-level DATEVPP
        /// folder, then every drive × program prefix × relative path. If neither search finds it,
        /// it returns an unchecked placeholder path. Results from the first and last branches keep
        /// the %DATEVPP% placeholder unexpanded.
        /// </summary>
        public string SearchKrExportPath()
        {
            // EnvironmentVariableTarget.Machine reads only the machine-scoped value; a user or
            // process variable of the same name is ignored.
            var wellKnownPowershellPath = Environment.GetEnvironmentVariable(_datevEnvironmentVariable, EnvironmentVariableTarget.Machine);

            if (wellKnownPowershellPath is not null)
            {
                foreach (var relativePath in _datevPaths)
                {
                    string absolutePath = $"{wellKnownPowershellPath}{_directorySeparatorChar}{relativePath}";
                    if (_fileSystem.File.Exists(absolutePath))
                    {
                        // Returns the placeholder form rather than absolutePath, so callers must
                        // expand it with EnvironmentHelper.ExpandSystemEnvironmentVariables before
                        // running it, as RunGetClientsScript and ProcessClient do.
                        return $"%{_datevEnvironmentVariable}%{_directorySeparatorChar}{relativePath}";
                    }
                }
            }

            // The drive loop is outermost, so an earlier drive wins even when a later drive holds
            // a path listed earlier in _datevPaths.
            IDriveInfo[] drives = _fileSystem.DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                foreach (var progPath in _programPaths)
                {
                    foreach (var datevPath in _datevPaths)
                    {
                        // The drive's string form is concatenated directly, so it must already end
                        // with a separator. For a drive written as C:\ with "Program Files\" this
                        // gives C:\Program Files\DATEV\PROGRAMM\RWAPPLIC\KrExport.exe on Windows.
                        string path = $"{drive}{progPath}{_datevFolder}{_directorySeparatorChar}{datevPath}";
                        if (_fileSystem.File.Exists(path))
                        {
                            return path;
                        }
                    }
                }
            }

            // Returned without checking the file, so a non-empty result does not prove the
            // executable exists.
            return $"%{_datevEnvironmentVariable}%{_directorySeparatorChar}{_datevPaths[0]}";
        }

        /// <summary>
        /// Every argument starts with a space, so the string can be appended directly after the
        /// quoted executable path in GetClientsScript or passed alone to RunProcess.
        /// </summary>
        public string GetClientsScriptParameters(string exportPath, string dataPath)
        {
            // dataPath must not be null, because Trim would throw. A blank value or exactly "n/a"
            // omits -Datenpfad; the "n/a" check is case-sensitive and untrimmed, so " n/a" is
            // still passed on.
            var isDatapathSpecified = dataPath.Trim() != "" && dataPath != "n/a";

            StringBuilder sb = new StringBuilder();
            // The client-list export uses category 39 with the Mandantenliste format, and
            // GetClientsDetailsScriptParameters uses 33 with its own format.
            sb.AppendFormat(" -DatenkategorieId:{0}", 39);
            sb.AppendFormat(" -Format:\"{0}\"", "Mandantenliste");
            sb.AppendFormat(" -Formatversion:\"{0}\"", "1");
            sb.AppendFormat(" -Zieldatenpfad:\"{0}\"", exportPath);
            // FetchClientsFromMandantenListe looks for this file in ExportPath combined with
            // DataSourceID, so exportPath must be that folder for the list to be found.
            sb.AppendFormat(" -Zieldatei:\"{0}\"", _mandantenlisteFile);
            sb.AppendFormat(" -StatusmeldungenUnterdruecken:{0}", "ja");
            // Matches StreamReader's default UTF-8 decoding used when the CSV files are read back.
            sb.AppendFormat(" -Zeichensatz:\"{0}\"", "Unicode (UTF-8)");

            if (isDatapathSpecified)
            {
                sb.AppendFormat(" -Datenpfad:\"{0}\"", dataPath);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only builds the command text and does not run it; the quoted path may still contain an
        /// unexpanded %DATEVPP% placeholder.
        /// </summary>
        public string GetClientsScript(string krExportPath, string exportPath, string dataPath)
        {
            var getClientsScriptParameters = GetClientsScriptParameters(exportPath, dataPath);
            return $"\"{krExportPath}\"{getClientsScriptParameters}";
        }

        /// <summary>
        /// Returns true only for exit code 0; any other code gives false even if the exporter wrote
        /// a file.
        /// </summary>
        public async Task<bool> RunGetClientsScript(string krExportPath, string exportPath, string dataPath, CancellationToken cancellationToken)
        {
            // We can't run a commando  without expaning the %variable% by our own... We know only powershell does
            var docExpandedPath = EnvironmentHelper.ExpandSystemEnvironmentVariables(krExportPath);
            // Only the arguments are built here, because RunProcess takes the executable and its
            // arguments separately.
            var getClientsScriptParameters = GetClientsScriptParameters(exportPath, dataPath);
            int result = await _systemProcessService.RunProcess(docExpandedPath, getClientsScriptParameters, cancellationToken);
            return result == 0;
        }

        /// <summary>
        /// Per-client detail export. For AdvisorNo 1001, ClientNo 20 and Year 2023, the target file
        /// is 1001_20_Mandantendaten_2023.csv, and 2023 is also passed as -WJBeginn.
        /// </summary>
        public string GetClientsDetailsScriptParameters(string exportPath, string dataPath, DatevClientExecutionDTO datevClientExecutionDTO)
        {
            string file = $"{datevClientExecutionDTO.AdvisorNo}_{datevClientExecutionDTO.ClientNo}_Mandantendaten_{datevClientExecutionDTO.Year}.csv";

            var isDatapathSpecified = dataPath.Trim() != "" && dataPath != "n/a";

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(" -Berater:{0}", datevClientExecutionDTO.AdvisorNo);
            sb.AppendFormat(" -Mandant:{0}", datevClientExecutionDTO.ClientNo);
            sb.AppendFormat(" -WJBeginn:{0}", datevClientExecutionDTO.Year);
            sb.AppendFormat(" -DatenkategorieId:{0}", 33);
            sb.AppendFormat(" -Format:\"{0}\"", "RENLAREL-Mandantendaten");
            sb.AppendFormat(" -Formatversion:\"{0}\"", "1");
            sb.AppendFormat(" -Zieldatenpfad:\"{0}\"", exportPath);
            sb.AppendFormat(" -Zieldatei:\"{0}\"", file);
            sb.AppendFormat(" -StatusmeldungenUnterdruecken:{0}", "ja");
            sb.AppendFormat(" -Zeichensatz:\"{0}\"", "Unicode (UTF-8)");

            if (isDatapathSpecified)
            {
                sb.AppendFormat(" -Datenpfad:\"{0}\"", dataPath);
            }

            return sb.ToString();
        }

        /// <summary>
        /// The text produced here is what GetClientDTOs stores in each DTO's Script property.
        /// </summary>
        public string GetClientsDetailsScript(string krExportPath, string exportPath, string dataPath, DatevClientExecutionDTO datevClientExecutionDTO)
        {
            var getClientsDetailsScriptParameters = GetClientsDetailsScriptParameters(exportPath, dataPath, datevClientExecutionDTO);
            return $"\"{krExportPath}\"{getClientsDetailsScriptParameters}";
        }

        /// <summary>
        /// The list is read fully with ToListAsync, but the Select stays lazy. Status and Script
        /// are therefore recomputed, including a disk check, each time the result is enumerated.
        /// Status is Exported if a detail file from any earlier run exists, and Queued otherwise.
        /// </summary>
        public async Task<IEnumerable<DatevClientExecutionDTO>> GetClientDTOs(DatevDataSource datevDataSource)
        {
            // This folder is passed as -Zieldatenpfad, so the detail files land where
            // MandantenFileExists and GetCompanies look for them.
            var targetDirectoryPath = Path.Combine(datevDataSource.ExportPath, datevDataSource.DataSourceID);

            var clientsTrend = await FetchClientsFromMandantenListe(datevDataSource).ToListAsync();
            return clientsTrend.Select(client => new DatevClientExecutionDTO
            {
                Id = client.Id,
                AdvisorNo = client.AdvisorNo,
                ClientNo = client.ClientNo,
                ClientName = client.ClientName,
                Year = client.Year,
                Status = MandantenFileExists(datevDataSource, client) ? DatevClientExecutionStatus.Exported : DatevClientExecutionStatus.Queued,
                Script = GetClientsDetailsScript(datevDataSource.KrExportPath, targetDirectoryPath, datevDataSource.DataPath, client)
            });
        }

        /// <summary>
        /// Lazy: nothing is opened until enumeration starts, so the missing-file exception surfaces
        /// on the first MoveNextAsync rather than at the call. Ids run 1, 2, 3… in file order and
        /// restart with each enumeration.
        /// </summary>
        public async IAsyncEnumerable<DatevClientExecutionDTO> FetchClientsFromMandantenListe(DatevDataSource datevDataSource)
        {
            // Generate id
            int id = 0;

            // Open the CSV file for reading
            var dataSourceDir = Path.Combine(datevDataSource.ExportPath, datevDataSource.DataSourceID);
            var mandantenlisteFile = Path.Combine(dataSourceDir, _mandantenlisteFile);

            // Existence is checked on the real disk with the static File class, while the read
            // below goes through _fileSystem.
            if (!File.Exists(mandantenlisteFile))
            {
                string errorMessage;
                // In manual mode the message tells the user where to place the file; otherwise it
                // carries the newest exporter protocol log from that folder.
                if (datevDataSource.GetMandantenListeManually)
                {
                    errorMessage = $"MandantenListe.csv file not found\nPlease make sure to put the {_mandantenlisteFile} file in the datasource folder \"{dataSourceDir}\".";
                }
                else
                {
                    errorMessage = await GetFullProtocolFileLog(dataSourceDir);
                }
                throw new Exception(errorMessage);
            }

            using StreamReader sr = new StreamReader(_fileSystem.File.OpenRead(mandantenlisteFile));

            // Ignore first line of .csv file. Contains a simple header.
            await sr.ReadLineAsync();

            while (!sr.EndOfStream)
            {
                var line = await sr.ReadLineAsync();
                // Columns are advisor, client, year, name, and nothing is unquoted. Missing
                // columns become null through ElementAtOrDefault. A blank line still yields a DTO,
                // with AdvisorNo "" and the other fields null.
                var row = line.Split(";");

                yield return new DatevClientExecutionDTO
                {
                    Id = ++id,
                    AdvisorNo = row.ElementAtOrDefault(0),
                    ClientNo = row.ElementAtOrDefault(1),
                    Year = row.ElementAtOrDefault(2),
                    ClientName = row.ElementAtOrDefault(3)
                };
            }

            yield break;
        }

        /// <summary>
        /// Runs the exporter for one client, times the run and mutates and returns the same DTO.
        /// Status becomes Exported on exit code 0 and Error otherwise. ProcessingTime uses TimeSpan
        /// formatting, such as 00:00:03.2500000. If RunProcess throws, the DTO is left unchanged,
        /// because both assignments follow the await.
        /// </summary>
        public async Task<DatevClientExecutionDTO> ProcessClient(DatevClientExecutionDTO clientDTO, DatevDataSource datevDataSource, CancellationToken cancellationToken)
        {
            var stopwatch = Stopwatch.StartNew();

            // Same folder as in GetClientDTOs, so MandantenFileExists finds this run's output.
            var targetDirectoryPath = Path.Combine(datevDataSource.ExportPath, datevDataSource.DataSourceID);
            var getClientsDetailsScriptParameters = GetClientsDetailsScriptParameters(targetDirectoryPath, datevDataSource.DataPath, clientDTO);

            // We can't run a commando  without expaning the %variable% by our own... We know only powershell does
            var docExpandedPath = EnvironmentHelper.ExpandSystemEnvironmentVariables(datevDataSource.KrExportPath);
            int result = await _systemProcessService.RunProcess(docExpandedPath, getClientsDetailsScriptParameters, cancellationToken);

            stopwatch.Stop();

            clientDTO.Status = result == 0 ? DatevClientExecutionStatus.Exported : DatevClientExecutionStatus.Error;
            clientDTO.ProcessingTime = stopwatch.Elapsed.ToString();

            return clientDTO;
        }

        /// <summary>
        /// Returns an empty list when the detail file is missing. Otherwise it returns one company
        /// per non-blank data line, in file order, without removing duplicates.
        /// </summary>
        public IEnumerable<DatevCompany> GetCompanies(DatevDataSource datevDataSource, DatevClientExecutionDTO clientDTO)
        {
            List<DatevCompany> companies = new List<DatevCompany>();
            string file = $"{clientDTO.AdvisorNo}_{clientDTO.ClientNo}_Mandantendaten_{clientDTO.Year}.csv";
            var targetDirectoryPath = $"{datevDataSource.ExportPath}{_directorySeparatorChar}{datevDataSource.DataSourceID}";
            var resultFile = Path.Combine(targetDirectoryPath, file);

            if (!File.Exists(resultFile))
                return companies;

            using (StreamReader sr = new StreamReader(_fileSystem.File.OpenRead(resultFile)))
            {
                // Ignore first line of .csv file. Contains a simple header.
                sr.ReadLine();

                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // Fields are separated by "»". Only columns 1 and 2 have surrounding quotes
                    // trimmed, so column 3 must hold plain digits for int.Parse.
                    var columns = line.Split("»", StringSplitOptions.None);

                    var companyName = columns.ElementAtOrDefault(1)?.TrimStart('"').TrimEnd('"');
                    // Column 4 must contain a dot, or indexing [1] throws, and both parts must be
                    // integers. If the column is missing, both values fall back to 0.
                    var financialYearBegin = int.Parse(columns.ElementAtOrDefault(4)?.Split('.')[1] ?? "0");
                    var financialYearBeginMonth = int.Parse(columns.ElementAtOrDefault(4)?.Split('.')[0] ?? "0");
                    var chartsOfAccountsID = columns.ElementAtOrDefault(2)?.TrimStart('"').TrimEnd('"');
                    var accountLength = int.Parse(columns.ElementAtOrDefault(3) ?? "0");
                    // Pads to two digits. Column 4 "07.01" gives month 7 and begin 1, so the
                    // CompanyID part is "01"+"07" = "0107", as in 1001_20_0107_{chart}_{length}.
                    var financialYearBeginString = financialYearBegin < 10 ? $"0{financialYearBegin}" : financialYearBegin.ToString();
                    var financialYearBeginMonthString = financialYearBeginMonth < 10 ? $"0{financialYearBeginMonth}" : financialYearBeginMonth.ToString();

                    companies.Add(new DatevCompany
                    {
                        CompanyID = $"{clientDTO.AdvisorNo}_{clientDTO.ClientNo}_{financialYearBeginString}{financialYearBeginMonthString}_{chartsOfAccountsID}_{accountLength}",
                        CompanyName = companyName,
                        ChartsOfAccountsID = chartsOfAccountsID,
                        AccountLength = accountLength,
                        FinancialYearBegin = financialYearBegin,
                        FullFinancialYear = clientDTO.Year
                    });
                }
            }

            return companies;
        }

        /// <summary>
        /// The order matters. Names are filled before duplicates are removed, so the latest-year
        /// entry that GetCompanyWithLastName picks has a name unless its whole group had none. The
        /// deduplicated sequence is lazy, so it is evaluated once by SaveCompanies and again by the
        /// returned OrderBy.
        /// </summary>
        public async Task<IEnumerable<Company>> UpdateCompaniesFile(ConnectionCredentials connectionCredentials, DatevDataSource datevDataSource, IEnumerable<DatevCompany> companies)
        {
            companies = await SetCustomValuesJSONPerCompany(connectionCredentials, datevDataSource.DataSourceID, companies);

            companies = UpdateCompaniesNames(companies);

            companies = RemoveDuplicateCompanies(companies);

            await SaveCompanies(datevDataSource, companies);

            return companies.OrderBy(company => company.CompanyID);
        }

        /// <summary>
        /// Reads the folder with the static Directory class, which throws if the folder does not
        /// exist. Only the protocol file with the latest LastWriteTime is appended.
        /// </summary>
        private async Task<string> GetFullProtocolFileLog(string targetPath)
        {
            // Get the RENLAREL service user
            var windowsServiceUser = _windowsService.GetWindowsServiceUser();
            // Wraps the user in parentheses, or leaves it empty when no user is returned.
            var username = windowsServiceUser != null ? $"({windowsServiceUser})" : "";
            StringBuilder errorMessage = new StringBuilder($"MandantenListe.csv export failed\nMost likely the RENLAREL service user {username} has insufficient rights in Datev.\nFor more detailed information check the Datev log file below or inside the folder ({targetPath})");

            var protocolLogFiles = Directory.GetFiles(targetPath, "KRExportProtokoll*.txt").Select(x => new FileInfo(x)).OrderByDescending(x => x.LastWriteTime).Take(1).ToArray();

            if (protocolLogFiles != null && protocolLogFiles.Length > 0)
            {
                string protocolLogContent = await File.ReadAllTextAsync(protocolLogFiles[0].FullName);
                errorMessage.Append($":\n\n{protocolLogContent}");
            }

            return errorMessage.ToString();
        }

        /// <summary>
        /// Update the Custom values JSON per new and already existed companies
        /// </summary>
        private async Task<IEnumerable<DatevCompany>> SetCustomValuesJSONPerCompany(ConnectionCredentials connectionCredentials, string dataSourceId, IEnumerable<DatevCompany> datevCompanies)
        {
            // Get just unique companyIds
            var companyIds = datevCompanies.Select(company => company.CompanyID).Distinct();

            // Get the companies from database
            var existingCompanies = await _companyService.GetCompaniesOfDataSource(connectionCredentials, dataSourceId);

            // Go foreach Trend company
            foreach (var companyId in companyIds)
            {
                /// Get all the fiscalYears of the company
                var companyMandantenDaten = datevCompanies.Where(company => company.CompanyID == companyId).Select(company => company.FullFinancialYear).ToArray();

                // Every entry sharing this CompanyID gets the same sorted year list. Entries with
                // years 2023, 2021 and 2022 each get [2021, 2022, 2023], each as its own array.
                foreach (var company in datevCompanies.Where(company => company.CompanyID == companyId))
                {
                    // Create companyCustomValues. We initialize with the curren custom values in case we have any
                    KrExportCompanyCustomValues companyCustomValues = company.CustomValues as KrExportCompanyCustomValues ?? new KrExportCompanyCustomValues();

                    // Update the companyCustomValues
                    companyCustomValues.FinancialYears = companyMandantenDaten.OrderBy(date => date).ToArray();
                    companyCustomValues.SourceType = "KREXP";

                    // Update the object of company with the new custom values
                    company.CustomValues = companyCustomValues;
                }
            }

            return datevCompanies;
        }

        /// <summary>
        /// WriteAllTextAsync replaces any previous file, so the result holds only this call's
        /// companies. Each row is then appended with a separate file write, in input order, using
        /// "\n" line endings.
        /// </summary>
        public async Task SaveCompanies(DatevDataSource datevDataSource, IEnumerable<Company> companies)
        {
            var targetPath = Path.Combine($"{datevDataSource.ExportPath}{_directorySeparatorChar}{datevDataSource.DataSourceID}", _companiesFile);

            await File.WriteAllTextAsync(targetPath, "CompanyID;CompanyName;FinancialYearBegin;ChartsOfAccountsID;AccountLength\n");
            foreach (var company in companies)
            {
                await File.AppendAllTextAsync(targetPath, $"{company.CompanyID};{company.CompanyName};{company.FinancialYearBegin};{company.ChartsOfAccountsID};{company.AccountLength}\n");
            }
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent folders of ExportPath.
        /// </summary>
        public void CreateDatasourceDirectory(DatevDataSource datevDataSource)
        {
            var targetDirectoryPath = Path.Combine(datevDataSource.ExportPath, datevDataSource.DataSourceID);
            if (!_fileSystem.Directory.Exists(targetDirectoryPath))
            {
                _fileSystem.Directory.CreateDirectory(targetDirectoryPath);
            }
        }

        /// <summary>
        /// Mutates entries in place and returns the same sequence. In a group with names "", "X"
        /// and "Y", the empty name becomes "X". If all names in a group are null or empty, they all
        /// become string.Empty. Whitespace-only names count as filled.
        /// </summary>
        public IEnumerable<DatevCompany> UpdateCompaniesNames(IEnumerable<DatevCompany> companies)
        {
            var groupedCompanies = companies.GroupBy(x => x.CompanyID);

            foreach (var group in groupedCompanies)
            {
                string companyNameWithValue = group.FirstOrDefault(company => !string.IsNullOrEmpty(company.CompanyName))?.CompanyName ?? string.Empty;

                var companiesWithNullOrEmptyCompanyName = group.Where(company => string.IsNullOrEmpty(company.CompanyName));

                foreach (var companyWithNullOrEmptyCompanyName in companiesWithNullOrEmptyCompanyName)
                {
                    companyWithNullOrEmptyCompanyName.CompanyName = companyNameWithValue;
                }
            }

            return companies;
        }

        /// <summary>
        /// Distinct keeps the first entry of each set that DatevCompanyComparer treats as equal.
        /// That kept object's name is then overwritten from its CompanyID group.
        /// </summary>
        public IEnumerable<DatevCompany> RemoveDuplicateCompanies(IEnumerable<DatevCompany> companies)
        {
            return companies.Distinct(new DatevCompanyComparer()).Select(company => GetCompanyWithLastName(companies, company));
        }

        private DatevCompany GetCompanyWithLastName(IEnumerable<DatevCompany> companies, DatevCompany company)
        {
            // OrderBy is stable, so among entries with the same FullFinancialYear the last one in
            // input order supplies the name.
            var clientsTrend = companies.Where(c => c.CompanyID == company.CompanyID).OrderBy(client => client.FullFinancialYear);
            company.CompanyName = clientsTrend?.LastOrDefault()?.CompanyName ?? company.CompanyName;
            return company;
        }

        /// <summary>
        /// Copies the input first so later changes to sourceClients do not affect the result. The
        /// filters combine with AND and stay lazy, reading datevDataSource's current values when
        /// enumerated. Empty bounds or an empty selection skip that filter.
        /// </summary>
        public IEnumerable<DatevClientExecutionDTO> FilterClients(DatevDataSource datevDataSource, IEnumerable<DatevClientExecutionDTO> sourceClients)
        {
            IEnumerable<DatevClientExecutionDTO> clients = new List<DatevClientExecutionDTO>(sourceClients);

            if (!string.IsNullOrEmpty(datevDataSource.DateFrom))
            {
                clients = clients.Where(client => client.Year.IsGreaterThanOrEqual(datevDataSource.DateFrom));
            }

            if (!string.IsNullOrEmpty(datevDataSource.DateTo))
            {
                clients = clients.Where(client => client.Year.IsLessThanOrEqual(datevDataSource.DateTo));
            }

            if (datevDataSource.SelectedClientIDs is not null && datevDataSource.SelectedClientIDs.Count() > 0)
            {
                clients = clients.Where(client => datevDataSource.SelectedClientIDs.Contains(client.CompanyID));
            }

            return clients;
        }

        /// <summary>
        /// Builds the same file name as GetClientsDetailsScriptParameters and checks it on the real
        /// disk with the static File class, not through _fileSystem.
        /// </summary>
        public bool MandantenFileExists(DatevDataSource dataSource, DatevClientExecutionDTO datevClientExecutionDTO)
        {
            var targetDirectoryPath = Path.Combine(dataSource.ExportPath, dataSource.DataSourceID);
            var file = $"{datevClientExecutionDTO.AdvisorNo}_{datevClientExecutionDTO.ClientNo}_Mandantendaten_{datevClientExecutionDTO.Year}.csv";

            var filePath = Path.Combine(targetDirectoryPath, file);
            return File.Exists(filePath);
        }
    }
}
