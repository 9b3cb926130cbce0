using System.Diagnostics;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using Microsoft.Extensions.DependencyInjection;
using RENLAREL.Exceptions;
using RENLAREL.Models.AzureStorage;
using RENLAREL.Models.Integration.DataSources;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;
using RENLAREL.Services.Integration.BulkLoad;
using RENLAREL.Services.Integration.DataSources;
using RENLAREL.Services.Integration.Pipelines;
using Xunit;
using static RENLAREL.Tests.StandInApp;

namespace RENLAREL.Tests;

/// <summary>
/// The FileImport step run through the web app's pipeline, with the app's database on the SQL Server stand-in: files from a blob
/// container of Azurite (running on 127.0.0.1:10000, as .ci/run starts it), from a share of the Azure file share stand-in
/// (stubs/AzureFileShare, started here) and from a local folder arrive as rows in the step's target table.
/// </summary>
public class FileImportStepTests : IClassFixture<SqlServerStandIn>, IClassFixture<FileImportStepTests.FileShares>, IDisposable
{
    // Azurite's well-known development account
    private const string Account = "devstoreaccount1";
    private const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
    private const string BlobUrl = "http://127.0.0.1:10000/" + Account;

    /// <summary>
    /// The Azure file share stand-in on a free loopback port, serving the shares (folders) of <see cref="Root"/>.
    /// </summary>
    public sealed class FileShares : IDisposable
    {
        private readonly Process process;

        public FileShares()
        {
            var port = FreePort();
            this.Url = $"http://127.0.0.1:{port}/{Account}";
            this.Root = Directory.CreateTempSubdirectory("renlarel-shares").FullName;
            this.process = StartStub("AzureFileShare", port, "--root", this.Root);
        }

        public string Url { get; }

        public string Root { get; }

        public void Dispose()
        {
            this.process.Kill();
            this.process.WaitForExit();
        }
    }

    private readonly SqlServerStandIn database;
    private readonly StandInApp app;
    private readonly FileShares shares;

    public FileImportStepTests(SqlServerStandIn database, FileShares shares)
    {
        this.database = database;
        this.app = App(database, true);
        this.shares = shares;
    }

    public void Dispose()
    {
        this.app.Dispose();
    }

    /// <summary>
    /// The app on the stand-in, its file system access as given.
    /// </summary>
    private static StandInApp App(SqlServerStandIn database, bool fileSystemAccess) =>
        new(database, new Dictionary<string, string> { ["AppConfiguration:CoreSettings:FileSystemAccessEnabled"] = fileSystemAccess.ToString() });

    private static FileImportStepDetails Details(string table, string fileName) => new()
    {
        TableName = table, FileName = fileName, Encoding = "utf-8", FieldSeparator = ";", Enclosure = "\"", FilesHaveHeaderRow = true
    };

    private static FileImportStepDetails AzureDetails(string table, string fileName, string type, string url, string key = Key)
    {
        var details = Details(table, fileName);
        details.DataSourceID = "AZ1";
        details.AzureStorageConnectionDetails = new AzureStorageConnectionDetails
        {
            AzureStorageType = type, AuthenticationType = "AccessKey", StorageAccountName = Account, AccessKey = key, StorageUrl = url
        };
        return details;
    }

    /// <summary>
    /// As the user does: the target table made from the file's columns, then a pipeline with the step, run; answers the run's status,
    /// its step log and the rows of the target table.
    /// </summary>
    private async Task<(string Status, List<string> Log, IReadOnlyCollection<IDictionary<string, object>> Rows)> Run(FileImportStepDetails details, bool createTable = true, StandInApp app = null)
    {
        app ??= this.app;
        using var scope = app.Services.CreateScope();
        var services = scope.ServiceProvider;
        var import = services.GetRequiredService<IFileImportService>();
        if (createTable)
            await import.CreateTargetTable(Credentials, details);
        await services.GetRequiredService<IDataSourceService>().PostDataSource(Credentials,
            new AzureStorageDataSource { DataSourceID = "AZ1", DataSourceName = "Storage", StorageAccountName = Account, StorageAccessKey = Key });

        var (status, log) = await app.RunStep(details, "Import");

        var rows = createTable ? (await import.GetTargetTableData(Credentials, details, CancellationToken.None)).Data : null;
        return (status, log.Select(entry => entry.LogMessage).ToList(), rows);
    }

    private static async Task<BlobContainerClient> NewContainer()
    {
        var container = new BlobServiceClient($"AccountName={Account};AccountKey={Key};BlobEndpoint={BlobUrl}").GetBlobContainerClient("imports" + Guid.NewGuid().ToString("N"));
        await container.CreateAsync();
        return container;
    }

    [Fact]
    public async Task FilesOfABlobContainerArriveInTheTargetTable()
    {
        var container = await NewContainer();
        await container.UploadBlobAsync("in/orders1.csv", BinaryData.FromString("OrderNo;Customer\n1;Alpha\n2;Beta\n"));
        await container.UploadBlobAsync("in/orders2.txt", BinaryData.FromString("OrderNo;Customer\n3;Gamma\n"));
        await container.UploadBlobAsync("in/2025/orders0.csv", BinaryData.FromString("OrderNo;Customer\n0;Old\n"));
        var details = AzureDetails("dbo.BlobOrders", "orders*.csv", "BlobStorage", BlobUrl);
        details.AzureStorageConnectionDetails.ContainerName = container.Name;
        details.AzureStorageConnectionDetails.Subfolder = "in";

        var (status, log, rows) = await this.Run(details);

        Assert.True(status == "Success", string.Join("\n", log));
        Assert.Contains("Import into target table dbo.BlobOrders finished. Imported rows: 2", log);
        Assert.Equal(new[] { "Alpha", "Beta" }, rows.Select(row => row["Customer"]));
    }

    [Fact]
    public async Task ASasTokenReadsTheBlobContainer()
    {
        var container = await NewContainer();
        await container.UploadBlobAsync("rates.csv", BinaryData.FromString("Currency;Rate\nUSD;1.08\n"));
        var sas = new BlobServiceClient($"AccountName={Account};AccountKey={Key};BlobEndpoint={BlobUrl}")
            .GenerateAccountSasUri(AccountSasPermissions.Read | AccountSasPermissions.List, DateTimeOffset.UtcNow.AddHours(1), AccountSasResourceTypes.All).Query;
        var details = AzureDetails("dbo.BlobRates", "*.csv", "BlobStorage", BlobUrl, sas);
        details.AzureStorageConnectionDetails.AuthenticationType = "SASToken";
        details.AzureStorageConnectionDetails.ContainerName = container.Name;

        var (status, log, rows) = await this.Run(details);

        Assert.True(status == "Success", string.Join("\n", log));
        Assert.Equal("USD", Assert.Single(rows)["Currency"]);
    }

    [Fact]
    public async Task FilesOfAnAzureFileShareArriveInTheTargetTable()
    {
        Directory.CreateDirectory(Path.Combine(this.shares.Root, "finance", "2026"));
        File.WriteAllText(Path.Combine(this.shares.Root, "finance", "2026", "bookings.csv"), "Account;Amount\n4400;12.5\n");
        File.WriteAllText(Path.Combine(this.shares.Root, "finance", "readme.md"), "not imported");
        var details = AzureDetails("dbo.ShareBookings", "book*.csv", "FileStorage", this.shares.Url);
        details.AzureStorageConnectionDetails.ShareName = "finance";

        var (status, log, rows) = await this.Run(details);

        Assert.True(status == "Success", string.Join("\n", log));
        Assert.Contains("Import into target table dbo.ShareBookings finished. Imported rows: 1", log);
        Assert.Equal("4400", Assert.Single(rows)["Account"]);
    }

    [Fact]
    public async Task ASubfolderOfAnAzureFileShareImportsOnlyItsOwnFiles()
    {
        Directory.CreateDirectory(Path.Combine(this.shares.Root, "sales", "in"));
        Directory.CreateDirectory(Path.Combine(this.shares.Root, "sales", "inbox"));
        File.WriteAllText(Path.Combine(this.shares.Root, "sales", "in", "orders.csv"), "OrderNo;Customer\n1;Alpha\n");
        File.WriteAllText(Path.Combine(this.shares.Root, "sales", "inbox", "orders.csv"), "OrderNo;Customer\n9;Draft\n");
        var details = AzureDetails("dbo.ShareOrders", "orders*.csv", "FileStorage", this.shares.Url);
        details.AzureStorageConnectionDetails.ShareName = "sales";
        details.AzureStorageConnectionDetails.Subfolder = "in";

        var (status, log, rows) = await this.Run(details);

        Assert.True(status == "Success", string.Join("\n", log));
        Assert.Equal("Alpha", Assert.Single(rows)["Customer"]);
    }

    [Fact]
    public async Task FilesOfALocalFolderArriveInTheTargetTableAndMoveToTheArchive()
    {
        var folder = Directory.CreateTempSubdirectory("renlarel-import").FullName;
        File.WriteAllText(Path.Combine(folder, "stock.csv"), "Item;Quantity\nA-1;3\nB-2;5\n");
        var details = Details("dbo.LocalStock", "*.csv");
        details.IsLocalFileSystem = true;
        details.FolderPath = folder;
        details.ArchiveProcessedFiles = true;
        details.ArchiveFolderPath = Path.Combine(folder, "archive");

        var (status, log, rows) = await this.Run(details);

        Assert.True(status == "Success", string.Join("\n", log));
        Assert.Equal(new[] { "A-1", "B-2" }, rows.Select(row => row["Item"]));
        Assert.True(File.Exists(Path.Combine(folder, "archive", "stock.csv")));
        Assert.False(File.Exists(Path.Combine(folder, "stock.csv")));
    }

    [Fact]
    public async Task ALocalFolderIsRefusedWhileFileSystemAccessIsOff()
    {
        using var closed = App(this.database, false);
        var details = Details("dbo.Refused", "*.csv");
        details.IsLocalFileSystem = true;
        details.FolderPath = Path.GetTempPath();

        var (status, log, _) = await this.Run(details, createTable: false, app: closed);

        Assert.Equal("Error", status);
        Assert.Contains("Access to this directory is restricted", log);
    }

    [Fact]
    public async Task AWrongAccessKeyStopsTheStep()
    {
        Directory.CreateDirectory(Path.Combine(this.shares.Root, "sales"));
        File.WriteAllText(Path.Combine(this.shares.Root, "sales", "sales.csv"), "Region;Amount\nNorth;1\n");
        var details = AzureDetails("dbo.Sales", "*.csv", "FileStorage", this.shares.Url, Convert.ToBase64String(new byte[64]));
        details.AzureStorageConnectionDetails.ShareName = "sales";

        var (status, log, _) = await this.Run(details, createTable: false);

        Assert.Equal("Error", status);
        Assert.Contains(log, message => message.Contains("AuthenticationFailed"));
    }

    [Fact]
    public void FileFetcherListsTheFilesOfEachCompanyFolderOfTheStagingDirectory()
    {
        var staging = Directory.CreateTempSubdirectory("renlarel-staging").FullName;
        Directory.CreateDirectory(Path.Combine(staging, "FIN_DS1_1000"));
        File.WriteAllText(Path.Combine(staging, "FIN_DS1_1000", "gl.csv"), "");
        Directory.CreateDirectory(Path.Combine(staging, "FIN_DS1_3000"));
        File.WriteAllText(Path.Combine(staging, "FIN_DS1_3000", "gl.csv"), "");
        string Parameter(string folder) => $$"""{"processes":[{"solution":"FIN","datatarget":{"folder":"{{folder.Replace("\\", "\\\\")}}"},"datasource":{"datasourcekey":"DS1"},"companies":[{"company":"1000"},{"company":"2000"}]}]}""";

        var files = new FileFetcher().GetFilePathList(Parameter(staging));

        Assert.Equal(Path.Combine(staging, "FIN_DS1_1000", "gl.csv"), Assert.Single(files));
        Assert.Throws<RenlarelException>(() => new FileFetcher().GetFilePathList(Parameter(Path.Combine(staging, "missing"))));
    }
}
