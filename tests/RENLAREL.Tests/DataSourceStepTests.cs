using System.Data.Odbc;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENLAREL.Models.Connectors;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Integration.StepDetails.Etl;
using RENLAREL.Models.Users;
using RENLAREL.Services;
using RENLAREL.Services.Integration.DataSources;
using Xunit;
using static RENLAREL.Tests.StandInApp;

namespace RENLAREL.Tests;

/// <summary>
/// Pipeline steps and data sources that read from outside the app's database: ODBC through the unixODBC driver manager with
/// the Debian SQLite ODBC driver (packages unixodbc, libsqliteodbc), SQL Server (the stand-in, over TLS as a form-entered
/// source connects), Oracle (none can be had: stopped at the connection),
/// and the SQL data transfer and Powerload steps, each run through the app's pipeline against the SQL Server stand-in.
/// </summary>
public class DataSourceStepTests : IClassFixture<SqlServerStandIn>, IDisposable
{
    private readonly SqlServerStandIn database;
    private readonly StandInApp app;
    private readonly string sourceFile = Path.Combine(Path.GetTempPath(), $"renlarel-odbc-{Guid.NewGuid():N}.db");

    public DataSourceStepTests(SqlServerStandIn database)
    {
        this.database = database;
        this.app = new StandInApp(database);
        using var connection = new OdbcConnection(this.OdbcSource);
        connection.Open();
        using var command = new OdbcCommand("CREATE TABLE Ledger (Company TEXT, Account TEXT, Amount REAL);" +
            "INSERT INTO Ledger VALUES ('C1', '4000', 12.5), ('C1', '4100', 7.25), ('C2', '4000', 1);", connection);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        this.app.Dispose();
        File.Delete(this.sourceFile);
    }

    private string OdbcSource => $"Driver=SQLite3;Database={this.sourceFile}";

    /// <summary>
    /// The rows of a query on the cluster database, each as its values joined by blanks.
    /// </summary>
    private async Task<string[]> Rows(string sql)
    {
        using var scope = this.app.Services.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<IClusterConnector>().ExecuteQueryAsync(Credentials, sql);
        return result.Data.Select(row => string.Join(" ", row.Values.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)))).ToArray();
    }

    /// <summary>
    /// A client signed in as a user with the integration designer right.
    /// </summary>
    private async Task<HttpClient> Designer()
    {
        using (var scope = this.app.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IUserService>().UpdateUser(Credentials, new User { UserName = "designer", IntegrationRights = "DESIGNER" });
        }

        return this.app.Client("designer");
    }

    private static ODBCDataSource Odbc(string id, string connectionString) =>
        new(null, 0) { DataSourceID = id, DataSourceName = id, CustomConnectionString = connectionString };

    /// <summary>
    /// Stores the data source (if one is given), runs a pipeline with one step of the given details for the given companies
    /// and gives its status and step log.
    /// </summary>
    private async Task<(string Status, List<PipelineStepLog> Log)> Run(IStepDetails details, IDataSource source = null, params string[] companies)
    {
        if (source != null)
        {
            using var scope = this.app.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IDataSourceService>().PostDataSource(Credentials, source);
        }

        return await this.app.RunStep(details, companies: companies);
    }

    /// <summary>
    /// A connector of source system LEDGER with the given source type and module, and the given queries (name, SQL).
    /// </summary>
    private void Connector(string type, string module, params (string Name, string Sql)[] queries)
    {
        this.database.Execute($"INSERT INTO system.Connector (SourceSystemID, SourceSystemType, ModuleID) VALUES ('LEDGER', '{type}', '{module}');" + string.Concat(queries.Select(q =>
            $"INSERT INTO system.ConnectorQuery (SourceSystemID, SourceSystemType, ModuleID, QueryName, QuerySQL) VALUES ('LEDGER', '{type}', '{module}', '{q.Name}', '{q.Sql.Replace("'", "''")}');")));
    }

    private static EtlSqlStepDetails Etl(string dataSourceID, string type, string module) => new()
    {
        DataSourceID = dataSourceID,
        Connector = new ConnectorBase { SourceSystemID = "LEDGER", SourceSystemType = type, ModuleID = module },
        PeriodStart = "202401",
        PeriodEnd = "202412",
        ExecuteDataProviding = "No"
    };

    [Fact]
    public async Task EtlSqlStepLoadsTheRowsOfAnOdbcSourceIntoTheTargetTable()
    {
        this.Connector("ODBC", "FI",
            ("GetCompanies", "SELECT DISTINCT Company AS CompanyID, 'Company ' || Company AS CompanyName FROM Ledger"),
            ("Ledger", "SELECT Account, Amount FROM Ledger WHERE Company = '#COMPANY#'"));
        // an earlier load of C1 (replaced by the new one) and one of C2 (not touched: the step runs for C1 only)
        this.database.Execute("CREATE TABLE integration.tFI_Ledger (DataSourceID NVARCHAR(50), CompanyID NVARCHAR(50), Account NVARCHAR(20), Amount FLOAT);" +
            "INSERT INTO integration.tFI_Ledger VALUES ('ODBC1', 'C1', '9999', 1), ('ODBC1', 'C2', '4000', 3);");

        var (status, log) = await this.Run(Etl("ODBC1", "ODBC", "FI"), Odbc("ODBC1", this.OdbcSource), "C1");

        Assert.True(status == "Success", string.Join("\n", log.Select(l => l.LogMessage)));
        Assert.Contains(log, entry => entry.LogMessage == "Importing data for Company ID C1 into integration.tFI_Ledger finished. Imported rows: 2");
        Assert.Equal(new[] { "ODBC1 C1 4000 12.5", "ODBC1 C1 4100 7.25", "ODBC1 C2 4000 3" },
            await this.Rows("SELECT DataSourceID, CompanyID, Account, Amount FROM integration.tFI_Ledger ORDER BY CompanyID, Account"));
    }

    [Fact]
    public async Task OdbcDataSourceConnectionTestAnswersOkOrTheDriverManagersError()
    {
        var client = await this.Designer();
        var route = $"api/DataSource/{SqlServerStandIn.Server}/{SqlServerStandIn.Cluster}/test-connection";

        var ok = await client.PostAsync(route, Json(new { SourceType = "ODBC", CustomConnectionString = this.OdbcSource }));
        var bad = await client.PostAsync(route, Json(new { SourceType = "ODBC", DSN = "NoSuchDsn" }));

        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Contains("Data source name not found", await bad.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SqlServerSourceEnteredInTheFormConnectsOverTlsWhenItTrustsTheServerCertificate()
    {
        this.Connector("MSSQL", "CO",
            ("GetCompanies", "SELECT DISTINCT Company AS CompanyID, 'Company ' + Company AS CompanyName FROM dbo.Journal"),
            ("Journal", "SELECT Account, Amount FROM dbo.Journal WHERE Company = '#COMPANY#'"));
        this.database.Execute("CREATE TABLE dbo.Journal (Company NVARCHAR(10), Account NVARCHAR(20), Amount FLOAT); INSERT INTO dbo.Journal VALUES ('C1', '4000', 12.5), ('C2', '4100', 3);" +
            "CREATE TABLE integration.tCO_Journal (DataSourceID NVARCHAR(50), CompanyID NVARCHAR(50), Account NVARCHAR(20), Amount FLOAT);");
        object Form(bool trust) => new
        {
            SourceType = "MSSQL", DataSourceID = "SQL1", DataSourceName = "SQL1", Servername = "127.0.0.1", IsPortSelected = true, PortOrInstance = this.database.Port.ToString(),
            Username = "sa", Password = "x", Database = SqlServerStandIn.Cluster, TrustServerCertificate = trust
        };
        var client = await this.Designer();
        var route = $"api/DataSource/{SqlServerStandIn.Server}/{SqlServerStandIn.Cluster}/test-connection";

        var trusted = await client.PostAsync(route, Json(Form(true)));
        var untrusted = await client.PostAsync(route, Json(Form(false)));
        var source = JsonConvert.DeserializeObject<MSSQLDataSource>(JsonConvert.SerializeObject(Form(true)));
        var (status, log) = await this.Run(Etl("SQL1", "MSSQL", "CO"), source, "C1");

        Assert.Equal(HttpStatusCode.OK, trusted.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, untrusted.StatusCode);
        Assert.Contains("error occurred during the pre-login handshake", await untrusted.Content.ReadAsStringAsync());
        Assert.True(status == "Success", string.Join("\n", log.Select(l => l.LogMessage)));
        Assert.Equal(new[] { "SQL1 C1 4000 12.5" }, await this.Rows("SELECT DataSourceID, CompanyID, Account, Amount FROM integration.tCO_Journal"));
    }

    [Fact]
    public async Task QueryTestOfAnOdbcSourceGivesItsFirstRows()
    {
        var client = await this.Designer();
        using (var scope = this.app.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IDataSourceService>().PostDataSource(Credentials, Odbc("ODBC2", this.OdbcSource));
        }

        var step = new PipelineStep { StepDetails = new SqlDataTransferStepDetails { SourceDataSourceID = "ODBC2", Sql = "SELECT Account, Amount FROM Ledger ORDER BY Amount DESC" } };
        var response = await client.PutAsync($"api/PipelineStep/SqlDataTransferStep/{SqlServerStandIn.Server}/{SqlServerStandIn.Cluster}/query/test/2", Json(step));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var rows = JArray.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(new[] { "4000 12.5", "4100 7.25" }, rows.Select(row => $"{row["Account"]} {(double)row["Amount"]}"));
    }

    [Fact]
    public async Task EtlSqlStepFromOracleStopsAtTheConnectionWithTheAppsError()
    {
        var oracle = new OracleDataSource(null, 0)
        {
            DataSourceID = "ORA1", DataSourceName = "ORA1", Servername = "127.0.0.1", IsPortSelected = true, PortOrInstance = FreePort().ToString(),
            Database = "ORCL", Username = "scott", Password = "tiger"
        };

        var (status, log) = await this.Run(Etl("ORA1", "ORACLE", "CO"), oracle, "C1");

        Assert.Equal("Error", status);
        Assert.Contains(log, entry => entry.LogLevelCODE == "ERROR" && entry.LogMessage.StartsWith("Error when opening a connection to an Oracle Server: "));
    }

    [Fact]
    public async Task SqlDataTransferStepCopiesAQueryResultIntoTheTargetTable()
    {
        this.database.Execute("CREATE TABLE dbo.Orders (OrderNo INT, Amount FLOAT); INSERT INTO dbo.Orders VALUES (1, 10.5), (2, 20), (3, 5);" +
            "CREATE TABLE dbo.BigOrders (OrderNo INT, Amount FLOAT); INSERT INTO dbo.BigOrders VALUES (99, 1);");
        var details = new SqlDataTransferStepDetails
        {
            SourceDataSourceID = "0", TargetDataSourceID = "0", TargetTable = "dbo.BigOrders",
            PreSql = "DELETE FROM dbo.BigOrders", Sql = "SELECT OrderNo, Amount FROM dbo.Orders WHERE Amount > 6"
        };

        var (status, log) = await this.Run(details);

        Assert.True(status == "Success", string.Join("\n", log.Select(l => l.LogMessage)));
        Assert.Contains(log, entry => entry.LogMessage == "Data transfer finished. Transferred rows: 2");
        Assert.Equal(new[] { "1 10.5", "2 20" }, await this.Rows("SELECT OrderNo, Amount FROM dbo.BigOrders ORDER BY OrderNo"));
    }

    [Fact]
    public async Task PreSqlWhoseTransactionSpansItsBatchesKeepsItsWork()
    {
        this.database.Execute("CREATE TABLE dbo.Payments (PaymentNo INT, Amount FLOAT); INSERT INTO dbo.Payments VALUES (1, 10), (2, 30);" +
            "CREATE TABLE dbo.LargePayments (PaymentNo INT, Amount FLOAT); INSERT INTO dbo.LargePayments VALUES (99, 1);");
        var details = new SqlDataTransferStepDetails
        {
            SourceDataSourceID = "0", TargetDataSourceID = "0", TargetTable = "dbo.LargePayments",
            PreSql = "BEGIN TRANSACTION\nDELETE FROM dbo.LargePayments\nGO\nCOMMIT TRANSACTION",
            Sql = "SELECT PaymentNo, Amount FROM dbo.Payments WHERE Amount > 20"
        };

        var (status, log) = await this.Run(details);

        Assert.True(status == "Success", string.Join("\n", log.Select(l => l.LogMessage)));
        Assert.Equal(new[] { "2 30" }, await this.Rows("SELECT PaymentNo, Amount FROM dbo.LargePayments ORDER BY PaymentNo"));
    }

    [Fact]
    public void ScriptWithAnApostropheInALineCommentIsSplitAtItsGo()
    {
        using var scope = this.app.Services.CreateScope();

        var batches = scope.ServiceProvider.GetRequiredService<IMsSqlService>().GetSqlCommands(
            "-- remove last month's rows\nDELETE FROM dbo.LargeInvoices\nGO\nINSERT INTO dbo.LargeInvoices VALUES (50, 25)");

        Assert.Equal(2, batches.Count);
        Assert.Equal("INSERT INTO dbo.LargeInvoices VALUES (50, 25)", batches.Last());
    }

    [Fact]
    public async Task PowerloadStepRecalculatesTheProductsOfAFactory()
    {
        using var scope = this.app.Services.CreateScope();
        var connector = scope.ServiceProvider.GetRequiredService<IClusterConnector>();
        this.database.Execute("INSERT INTO system.UserRight (UserName, FactoryID, ProductLineID, [Right]) VALUES ('planner', 'PF', 'PPL', 'Write');");
        await connector.ExecuteAsync(Credentials, "system.pPOST_Setting", new { SettingID = "PlanningPreferencesPowerLoaderUser", ValueText = "planner" });
        await connector.ExecuteAsync(Credentials, "sx_pf_POST_Factory", new { FactoryID = "PF" });
        await connector.ExecuteAsync(Credentials, "sx_pf_POST_ProductLine", new { FactoryID = "PF", ProductLineID = "PPL" });
        await connector.ExecuteAsync(Credentials, "sx_pf_POST_Product", new { FactoryID = "PF", ProductLineID = "PPL", ProductID = "P1", TimeType = "YH", NameShort = "P1" });

        var (status, log) = await this.Run(new PowerloadStepDetails { Cluster = SqlServerStandIn.Cluster, Factory = "PF" });

        Assert.True(status == "Success", string.Join("\n", log.Select(l => l.LogMessage)));
        Assert.Contains("> Factory: 'PF' => ProductLine: 'PPL' with 1 product(s) has been recalculated.", log.Select(l => l.LogMessage));
        Assert.Contains("> Factory: 'PF' has been recalculated (ProductLines: 1 recalculated, 0 skipped).", log.Select(l => l.LogMessage));
    }

    [Fact]
    public async Task CompanyListThatFailsValidationLeavesTheStoredCompanies()
    {
        this.database.Execute("INSERT INTO global.Company (DataSourceID, CompanyID, CompanyName) VALUES ('CO1', '1000', 'Werk Nord'), ('CO1', '2000', 'Werk Süd');");
        var client = await this.Designer();

        // a financial year beginning in month 13 is refused; company 2000, left out of the list, is one the post would delete
        var response = await client.PostAsync($"api/Company/{SqlServerStandIn.Server}/{SqlServerStandIn.Cluster}/CO1",
            Json(new[] { new { DataSourceID = "CO1", CompanyID = "1000", CompanyName = "Werk Nord", FinancialYearBegin = 13 } }));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(new[] { "CO1 1000", "CO1 2000" }, await this.Rows("SELECT DataSourceID, CompanyID FROM global.Company WHERE DataSourceID = 'CO1' ORDER BY CompanyID"));
    }
}
