using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ERPConnect;
using ERPConnect.Utils;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENLAREL.Exceptions;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.Integration.Companies;
using RENLAREL.Models.Integration.Sap;
using RENLAREL.Services.Integration.DataSources;
using Serilog;

namespace RENLAREL.Models.Integration.DataSources
{
    /// <summary>
    /// Reads SAP tables and metadata through ERPConnect, using the connection settings held in this
    /// object's properties. Each public read opens its own R3Connection through OpenSapConnection
    /// and runs its ReadTable setup inside SapReadTableExceptionWrapper, so ERPConnect failures
    /// surface as RenlarelException with the table or function module named.
    /// </summary>
    public class SapDirectDataSource : IDataSource
    {
        /// <summary>
        /// Assigned to ReadTableFunctionName in OpenSapConnection; if FunctionModule is set to null
        /// or empty, ERPConnect's own read function stays in effect.
        /// </summary>
        private const string DefaultSapFunctionModule = "Z_XTRACT_ZENREVEX";
        /// <summary>
        /// Used when Language is blank, and compared against the connection language in
        /// GetSapTableMetadata to choose the description language.
        /// </summary>
        private const string DefaultSapLanguage = "DE";
        /// <summary>
        /// Only the injecting constructor sets these fields: _sapService is used by GetTableData,
        /// and _externalLicenses is read on every OpenSapConnection call.
        /// </summary>
        [JsonIgnore]
        private readonly ISapService _sapService;
        [JsonIgnore]
        private readonly ExternalLicenses _externalLicenses;

        public string DataSourceID { get; set; }
        public string DataSourceName { get; set; }
        /// <summary>
        /// Takes effect only when LogonGroupName is also non-empty.
        /// </summary>
        public bool LogonGroup { get; set; }
        public string LogonGroupName { get; set; }
        public string SystemId { get; set; }
        public string Host { get; set; }
        /// <summary>
        /// Parsed as an integer into SystemNumber, so "00" becomes 0; a value that does not parse
        /// leaves SystemNumber unset.
        /// </summary>
        public string Instance { get; set; }
        public string Client { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string SourceType => "SAP";
        public bool SNCEnabled { get; set; }
        public string SNCLibraryPath { get; set; }
        public string SNCPartnerName { get; set; }
        public ERPConnect.SNCMechanism SNCMechanism { get; set; }
        public ERPConnect.SNCQualityOfProtection SNCQualityOfProtection { get; set; }
        /// <summary>
        /// Also named in the FU_NOT_FOUND error message built by SapReadTableExceptionWrapper.
        /// </summary>
        public string FunctionModule { get; set; } = DefaultSapFunctionModule;
        public string Language { get; set; } = DefaultSapLanguage;

        /// <summary>
        /// Leaves both service fields null.
        /// </summary>
        public SapDirectDataSource()
        {
        }

        /// <summary>
        /// Setting the culture to en-US changes number and date formatting for all later code on
        /// the constructing thread, not only for this object.
        /// </summary>
        public SapDirectDataSource(ISapService sapService,
                                   IOptionsSnapshot<ExternalLicenses> externalLicenses)
        {
            _sapService = sapService;
            _externalLicenses = externalLicenses.Value;

            var customCulture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = customCulture;
        }

        /// <summary>
        /// Reads at most one row of the company table as a probe; returns null on success,
        /// otherwise logs the exception and returns its message.
        /// </summary>
        public string TestConnection()
        {
            try
            {
                GetAllCompanies(rowCount: 1);
                return null;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when testing SAP data source connection: ");
                return e.Message;
            }
        }
        /// <summary>
        /// The read runs synchronously on the calling thread, and Task.FromResult only wraps the
        /// finished list.
        /// </summary>
        public async Task<IReadOnlyCollection<Company>> GetAllCompaniesAsync(ConnectionCredentials connectionCredentials,
                                                                              string sourceSystemId,
                                                                              string moduleID = null)
        {
            return await Task.FromResult(GetAllCompanies());
        }

        /// <summary>
        /// Host is written under the key "host_group". Instance, SNC settings, function module and
        /// language are not part of this object.
        /// </summary>
        public JObject GetJSONConnectionParam(string dataSourceID)
        {
            return new JObject(
                new JProperty("datasourcekey", dataSourceID),
                new JProperty("source_type", SourceType),
                new JProperty("logon_group", LogonGroup),
                new JProperty("logon_group_name", LogonGroupName),
                new JProperty("host_group", Host),
                new JProperty("system_id", SystemId),
                new JProperty("client", Client),
                new JProperty("user", Username),
                new JProperty("password", Password)
            );
        }
        /// <summary>
        /// As an iterator, this method does nothing until enumeration starts; the connection then
        /// stays open until the loop finishes or the enumerator is disposed. The using declaration
        /// disposes it if the caller stops early, while the Close call at the end runs only after
        /// full enumeration.
        /// </summary>
        public IEnumerable<SapTableInfo> GetTables()
        {
            using var sapConnection = OpenSapConnection();
            string tableName = "dd02t";
            string tableNameFieldName = "TABNAME";
            string tableDescriptionFieldName = "DDTEXT";
            var readTableListTable = new ReadTable(sapConnection)
            {
                TableName = tableName
            };

            SapReadTableExceptionWrapper(
                connection: sapConnection,
                tableName: tableName,
                sapReadTableOperation: () =>
                {
                    // Limits the list to description rows in language 'D' and caps the read at
                    // 10000 rows.
                    readTableListTable.WhereClause = "ddlanguage = 'D'";
                    readTableListTable.RowCount = 10000;
                    readTableListTable.AddField(tableNameFieldName);
                    readTableListTable.AddField(tableDescriptionFieldName);
                    readTableListTable.Run();
                }
            );

            var sapTables = readTableListTable.Result;
            foreach (DataRow row in sapTables.Rows)
            {
                yield return new SapTableInfo
                {
                    Name = row[tableNameFieldName].ToString(),
                    Description = row[tableDescriptionFieldName].ToString()
                };
            }

            sapConnection.Close();
        }
        // Define the method to query and process a SAP table
        public IEnumerable<IDictionary<string, object>> GetTableData(string tableName,
                                                                     string whereClause,
                                                                     List<string> fields,
                                                                     int? rowCount = 100)
        {
            // Deferred like GetTables: no connection is opened until the caller begins
            // enumerating.
            using var sapConnection = OpenSapConnection();
            ReadTable readTable = new ReadTable(sapConnection)
            {
                TableName = tableName
            };

            SapReadTableExceptionWrapper(
                connection: sapConnection,
                tableName: tableName,
                sapReadTableOperation: () =>
                {
                    // With null, no limit is set here and ReadTable keeps its own default; when
                    // the argument is omitted the limit is 100.
                    if (rowCount != null)
                    {
                        readTable.RowCount = (int)rowCount;
                    }

                    // A null or empty field list means every column of the table is read.
                    if (fields == null || !fields.Any())
                    {
                        readTable.RetrieveAllFieldsOfTable();
                    }
                    else
                    {
                        fields.ForEach(f => readTable.AddField(f));
                    }

                    // The where clause is applied only when it is non-blank and _sapService finds
                    // no filter fields in it; when filter fields are found, the clause is dropped
                    // and the read runs without a WHERE condition.
                    bool hasFilterFields = !string.IsNullOrWhiteSpace(whereClause) && _sapService.GetFilterFieldsFromScript(whereClause).Count > 0;
                    if (!string.IsNullOrWhiteSpace(whereClause) && !hasFilterFields)
                    {
                        readTable.WhereClause = whereClause;
                    }

                    readTable.Run();
                }
            );

            DataTable results = readTable.Result;
            for (var i = 0; i < results.Rows.Count; i++)
            {
                // Convert the row to a dictionary
                DataRow row = results.Rows[i];
                // Keys are the column names and values are the raw cells, so empty cells may
                // arrive as DBNull.Value rather than null.
                var rowData = row.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c]);
                // Return the row data
                yield return rowData;
            }
            sapConnection.Close();
        }
        /// <summary>
        /// Unlike the other readers, this method runs eagerly; rows reach the caller only through
        /// onIncomingPackageAction, once per package of up to chunkSize rows.
        /// </summary>
        public void ExtractTableDataInChunks(string tableName,
                                             string whereClause,
                                             SapExtractionTable sapExtractionTable,
                                             Action<ReadTable, DataTable> onIncomingPackageAction,
                                             int chunkSize = 100000)
        {
            using var sapConnection = OpenSapConnection();
            var readTable = new ReadTable(sapConnection)
            {
                TableName = tableName
            };

            SapReadTableExceptionWrapper(
                connection: sapConnection,
                tableName: tableName,
                sapReadTableOperation: () =>
                {
                    if (!string.IsNullOrWhiteSpace(whereClause))
                    {
                        readTable.WhereClause = whereClause;
                    }

                    /**
                     * The call back function onIncomingPackageAction will be executed for every incoming chunk of data.
                     * This is how the data can be streamed from source DB to data shrink service DB. 
                     */
                    if (onIncomingPackageAction != null)
                    {
                        //The size of every data chunk to stream
                        readTable.PackageSize = chunkSize;
                        // The event is raised only when this flag is on, so PackageSize and the
                        // handler have no effect without it.
                        readTable.RaiseIncomingPackageEvent = true;
                        readTable.IncomingPackage += new ReadTable.OnIncomingPackage(onIncomingPackageAction);
                    }

                    // Only the fields listed in sapExtractionTable are read, in that order.
                    sapExtractionTable.Fields.ForEach(f => readTable.AddField(f.Name));
                    readTable.Run();
                }
            );
            sapConnection.Close();
        }
        /// <summary>
        /// Run is never called: RowCount 0 and RetrieveAllFieldsOfTable only fill readTable.Fields,
        /// which the loop turns into column descriptions.
        /// </summary>
        public IEnumerable<SapSourceColumnInfo> GetTableColumnInfo(string tableName)
        {
            using var sapConnection = OpenSapConnection();
            var readTable = new ReadTable(sapConnection)
            {
                TableName = tableName
            };

            SapReadTableExceptionWrapper(
                connection: sapConnection,
                tableName: tableName,
                sapReadTableOperation: () =>
                {
                    // This prevents the columns from being added to the Result table
                    readTable.RowCount = 0;
                    readTable.RetrieveAllFieldsOfTable();
                }
            );

            for (int i = 0; i < readTable.Fields.Count; i++)
            {
                ReadTableField header = readTable.Fields[i];
                yield return new SapSourceColumnInfo
                {
                    Name = header.FieldName,
                    Type = header.ABAPType,
                    Description = header.FieldText,
                    ColumnLength = header.Length,
                    DecimalPlaces = header.Decimals
                };
            }
            sapConnection.Close();
        }
        /// <summary>
        /// Applies the configured license on every open when one is set, then builds and opens the
        /// connection. Open is called outside SapReadTableExceptionWrapper, so logon failures reach
        /// callers as raw ERPConnect exceptions rather than RenlarelException.
        /// </summary>
        private R3Connection OpenSapConnection()
        {
            string wellanoERPConnectLicenseString = _externalLicenses.WellanoERPConnect;
            if (!string.IsNullOrEmpty(wellanoERPConnectLicenseString))
            {
                LIC.SetLic(wellanoERPConnectLicenseString);
            }

            var r3Connection = new R3Connection
            {
                UserName = Username,
                Password = Password,
                Language = !string.IsNullOrWhiteSpace(Language) ? Language : DefaultSapLanguage,
                Client = Client,
                Host = Host
            };

            if (int.TryParse(Instance, out int instance))
            {
                r3Connection.SystemNumber = instance;
            }

            if (LogonGroup && !string.IsNullOrEmpty(LogonGroupName))
            {
                r3Connection.LogonGroup = LogonGroupName;
            }

            if (!string.IsNullOrEmpty(SystemId))
            {
                r3Connection.SID = SystemId;
            }

            if (!string.IsNullOrEmpty(FunctionModule))
            {
                r3Connection.ReadTableFunctionName = FunctionModule;
            }

            // When SNC is enabled, IsDLLSelected decides whether LibraryPath or Mechanism is set;
            // the two are never both assigned here.
            if (SNCEnabled)
            {
                r3Connection.SNCSettings.Enabled = true;
                r3Connection.SNCSettings.PartnerName = SNCPartnerName;
                r3Connection.SNCSettings.QualityOfProtection = SNCQualityOfProtection;

                if (IsDLLSelected())
                {
                    r3Connection.SNCSettings.LibraryPath = SNCLibraryPath;
                }
                else
                {
                    r3Connection.SNCSettings.Mechanism = SNCMechanism;
                }
            }

            r3Connection.Open();

            return r3Connection;
        }
        /// <summary>
        /// Returns false for SAPDefaultMechanism or the enum's zero value, so Mechanism is
        /// assigned; any other value returns true, and SNCLibraryPath is used instead.
        /// </summary>
        private bool IsDLLSelected()
        {
            // Mechanism is ignored when LibraryPath is set - effectively transforming it to DLL method
            return SNCMechanism is not ERPConnect.SNCMechanism.SAPDefaultMechanism and not default(ERPConnect.SNCMechanism);
        }
        /// <summary>
        /// rowCount null leaves ReadTable's default row limit; TestConnection passes 1. Unlike the
        /// public iterators, this method reads eagerly and returns a complete list.
        /// </summary>
        private IReadOnlyCollection<Company> GetAllCompanies(int? rowCount = null)
        {
            var companies = new List<Company>();

            string tableName = "T001";
            string companyIDFieldName = "BUKRS";
            string companyNameFieldName = "BUTXT";
            using var sapConnection = OpenSapConnection();
            var readCompaniesTable = new ReadTable(sapConnection)
            {
                TableName = tableName
            };

            SapReadTableExceptionWrapper(
                connection: sapConnection,
                tableName: tableName,
                sapReadTableOperation: () =>
                {
                    if (rowCount != null)
                    {
                        readCompaniesTable.RowCount = rowCount.Value;
                    }

                    readCompaniesTable.AddField(companyIDFieldName);
                    readCompaniesTable.AddField(companyNameFieldName);
                    readCompaniesTable.AddField("PERIV");
                    readCompaniesTable.Run();
                }
            );

            DataTable companyTable = readCompaniesTable.Result;
            // Each row becomes a Company holding only the ID and name columns.
            for (int i = 0; i < companyTable.Rows.Count; i++)
            {
                DataRow row = companyTable.Rows[i];
                var company = new Company
                {
                    CompanyID = row[companyIDFieldName].ToString(),
                    CompanyName = row[companyNameFieldName].ToString()
                };

                companies.Add(company);
            }
            sapConnection.Close();
            return companies;
        }
        /// <summary>
        /// Because this is an iterator, the null-or-whitespace check on tableName runs only when
        /// enumeration starts, not at the call. Errors from the function call are not passed
        /// through SapReadTableExceptionWrapper and propagate unchanged.
        /// </summary>
        public IEnumerable<SapFieldInfo> GetSapTableMetadata(string tableName,
                                                             IReadOnlyCollection<SapExtractionTableField> targetFields)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(tableName);

            using var connection = OpenSapConnection();

            const string SapFunction = "DDIF_FIELDINFO_GET";

            var function = connection.CreateFunction(SapFunction);
            // The table name is sent in upper case, so "t001" and "T001" give the same result.
            function.Exports["TABNAME"].ParamValue = tableName.ToUpperInvariant();

            // the default language parameter is DE and the user's language is not then set the SAP table description property will be empty
            function.Exports["LANGU"].ParamValue = !connection.Language.Equals(DefaultSapLanguage,
                                                                               StringComparison.OrdinalIgnoreCase)
                                                   ? "E" // English
                                                   : "D"; // German

            // Execute fills DFIES_TAB with one row per field of the table.
            function.Execute();

            var results = function.Tables["DFIES_TAB"];
            foreach (ERPConnect.RFCStructure row in results.Rows)
            {
                var sapFieldInfo = new SapFieldInfo
                {
                    FieldName = row["FIELDNAME"].ToString(),
                    DataType = row["DATATYPE"].ToString(),
                    Length = Convert.ToInt32(row["LENG"], CultureInfo.InvariantCulture),
                    Decimals = Convert.ToInt32(row["DECIMALS"], CultureInfo.InvariantCulture),
                    Description = row["SCRTEXT_M"].ToString()
                };

                // Matching ignores case; an empty targetFields yields nothing, so only requested
                // fields are returned.
                bool isFieldMatchingTargetFields = targetFields.Any(f => f.Name.Equals(sapFieldInfo.FieldName,
                                                                                       StringComparison.OrdinalIgnoreCase));
                if (!isFieldMatchingTargetFields)
                {
                    continue;
                }

                yield return sapFieldInfo;
            }

            connection.Close();
        }
        /// <summary>
        /// Runs the ReadTable setup and translates any failure into a RenlarelException naming the
        /// table or function module, closing the connection first.
        /// </summary>
        private void SapReadTableExceptionWrapper(R3Connection connection,
                                                  string tableName,
                                                  System.Action sapReadTableOperation)
        {
            try
            {
                sapReadTableOperation();
            }
            catch (Exception e)
            {
                // Closes the connection before rethrowing, so a failed read does not leave the
                // session open while the exception unwinds.
                if (connection != null && connection.IsOpen)
                {
                    connection.Close();
                }

                Exception exToThrow;
                // Only one level of InnerException is unwrapped; an ERPException nested deeper
                // falls to the default case.
                var innerException = e.InnerException ?? e;
                switch (innerException)
                {
                    case ERPException ere when ere.ABAPException == "TABLE_NOT_AVAILABLE":
                        exToThrow = new RenlarelException($"Table '{tableName}' could not be found.", e);
                        break;
                    case ERPException ere when ere.ABAPException == "FU_NOT_FOUND":
                        exToThrow = new RenlarelException($"Function Module '{FunctionModule}' could not be found.", e);
                        break;
                    case OperationCanceledException ex:
                        // The new exception carries no inner exception, so the original
                        // cancellation details are not kept.
                        exToThrow = new OperationCanceledException("The operation was canceled.");
                        break;
                    default:
                        // The original exception is kept as the inner exception so its details
                        // remain available.
                        exToThrow = new RenlarelException($"An error occurred while executing SAP ReadTable operation:\n", e);
                        break;
                }

                throw exToThrow;
            }
        }
    }
}
