using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.StepDetails.ContainerStepDetails;
using RENLAREL.Models.Integration.StepDetails.DatevImportStepDetails;
using RENLAREL.Services.Integration.DataSources;
using Xunit;
using static RENLAREL.Tests.StandInApp;

namespace RENLAREL.Tests;

/// <summary>
/// The DatevImport step (DATEV's KRExport played by stubs/KrExport, or files in a folder) and the Container step, each run
/// through the app's pipeline handler with the app's database on the SQL Server stand-in.
/// </summary>
public class DatevContainerTests : IClassFixture<SqlServerStandIn>, IDisposable
{
    private readonly SqlServerStandIn database;
    private readonly StandInApp app;
    private readonly string folder = Directory.CreateTempSubdirectory("datev-").FullName;

    public DatevContainerTests(SqlServerStandIn database)
    {
        this.database = database;
        this.app = new StandInApp(database);
        database.Execute("DELETE FROM integration.tDatev_Mandantendaten");
    }

    public void Dispose()
    {
        this.app.Dispose();
        Directory.Delete(this.folder, true);
    }

    private static string KrExportPath() => Directory.GetFiles(Path.Combine(Root, "stubs", "KrExport", "bin"), OperatingSystem.IsWindows() ? "KrExport.exe" : "KrExport", SearchOption.AllDirectories).First();

    private List<string> DatevRows()
    {
        using var connection = new SqlConnection($"Data Source=127.0.0.1,{this.database.Port};Initial Catalog={SqlServerStandIn.Cluster};User ID=sa;Password=x;Encrypt=False");
        connection.Open();
        using var command = new SqlCommand("SELECT Berater, Mandant, Name, Kontenrahmen, Sachkontenlaenge, WJBeginn FROM integration.tDatev_Mandantendaten ORDER BY Mandant", connection);
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
        return rows;
    }

    [Fact]
    public async Task DatevDirectExportsTheSelectedCompaniesIntoTheirTable()
    {
        var (status, log) = await this.app.RunStep(new DatevImportStepDetails
        {
            DatevSourceType = "DatevDirect",
            KrExportPath = KrExportPath(),
            StagingFolderPath = this.folder,
            SelectedCompanies = ["29098_10001", "29098_10002"],
            PeriodStart = "2025",
            PeriodEnd = "2025"
        });

        Assert.Equal("Success", status);
        Assert.Equal(["29098|10001|Muster GmbH|SKR03|4|01.01.2025", "29098|10002|Bäckerei Süd KG|SKR04|5|01.07.2025"], this.DatevRows());
        Assert.Contains(log, entry => entry.LogMessage == "Import into target table integration.tDatev_Mandantendaten finished. Imported rows: 1");
    }

    [Fact]
    public async Task FolderSourceLoadsTheSelectedCompanysFiles()
    {
        File.WriteAllLines(Path.Combine(this.folder, "Mandantenliste.csv"), ["Berater;Mandant;Jahr;Name", "4711;1;2024;\"Alpha KG\"", "4711;2;2024;\"Beta KG\""]);
        File.WriteAllLines(Path.Combine(this.folder, "4711_1_Mandantendaten_2024.csv"), ["Berater;Mandant;Name;Kontenrahmen;Sachkontenlaenge;WJBeginn", "4711;1;\"Alpha; KG\";SKR03;4;01.01.2024"]);

        var (status, _) = await this.app.RunStep(new DatevImportStepDetails
        {
            DatevSourceType = "LocaleFileSystem", PathToFiles = this.folder, SelectedCompanies = ["4711_1"], PeriodStart = "2024", PeriodEnd = "2024"
        });

        Assert.Equal("Success", status);
        Assert.Equal(["4711|1|Alpha; KG|SKR03|4|01.01.2024"], this.DatevRows());
    }

    [Fact]
    public async Task YearWithoutDataFailsWithTheKrExportProtocol()
    {
        var (status, log) = await this.app.RunStep(new DatevImportStepDetails
        {
            DatevSourceType = "DatevDirect", KrExportPath = KrExportPath(), StagingFolderPath = this.folder,
            SelectedCompanies = ["29098_10002"], PeriodStart = "2024", PeriodEnd = "2025"
        });

        Assert.Equal("Error", status);
        Assert.Contains(log, entry => entry.LogLevelCODE == "ERROR" && entry.LogMessage.StartsWith("29098_10002_Mandantendaten_2024.csv: KRExport ended with code 1.")
            && entry.LogMessage.Contains("Mandant 29098/10002 hat kein Wirtschaftsjahr 2024."));
        Assert.Equal(["29098|10002|Bäckerei Süd KG|SKR04|5|01.07.2025"], this.DatevRows());
    }

    [Fact]
    public async Task FolderWithoutMandantenlisteFails()
    {
        var (status, log) = await this.app.RunStep(new DatevImportStepDetails
        {
            DatevSourceType = "LocaleFileSystem", PathToFiles = this.folder, SelectedCompanies = ["4711_1"]
        });

        Assert.Equal("Error", status);
        Assert.Contains(log, entry => entry.LogLevelCODE == "ERROR" && entry.LogMessage == $"Mandantenliste.csv not found in \"{this.folder}\".");
    }

    private static ContainerStepDetails ContainerStep(string storageDataSourceID) => new()
    {
        ResourceGroupName = "rg-etl",
        ContainerConfig = new AzureContainerConfig
        {
            AzureContainerRegistryServer = "registry.example", ImageName = "etl:1", ContainerGroupName = "etl-group", ContainerName = "etl",
            NumberOfProcessors = 1, MemoryInGB = 1, StartupCommand = "python,run.py"
        },
        Authentication = new AzureContainerAuthentication { ManagedIdentityName = "etl-identity" },
        TargetStorage = new AzureContainerTargetStorage { AzureStorageDataSourceId = storageDataSourceID, VolumeName = "data", ShareName = "exports" },
        NetworkSettings = new AzureContainerNetworkSettings()
    };

    /// <summary>
    /// Azure Resource Manager and its sign-in can't be had here: the step ends at Azure.Identity's answer, which the step log keeps.
    /// </summary>
    [Fact]
    public async Task ContainerStepEndsWithTheAzureSignInAnswerLogged()
    {
        using (var scope = this.app.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IDataSourceService>().PostDataSource(Credentials,
                new AzureStorageDataSource { DataSourceID = "AZ1", DataSourceName = "exports", StorageAccountName = "devstoreaccount1", StorageAccessKey = "a2V5" });
        }

        var (status, log) = await this.app.RunStep(ContainerStep("AZ1"));

        Assert.Equal("Error", status);
        Assert.Contains(log, entry => entry.LogLevelCODE == "ERROR" && entry.LogMessage.StartsWith("DefaultAzureCredential failed to retrieve a token"));
    }

    [Fact]
    public async Task ContainerStepWithAnUnknownStorageIsRefusedBeforeAzure()
    {
        var (status, log) = await this.app.RunStep(ContainerStep("NONE"));

        Assert.Equal("Error", status);
        Assert.Contains(log, entry => entry.LogLevelCODE == "ERROR" && entry.LogMessage.Contains("Azure Storage DataSourceID"));
        Assert.DoesNotContain(log, entry => entry.LogMessage.Contains("DefaultAzureCredential"));
    }
}
