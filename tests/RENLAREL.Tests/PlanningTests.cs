using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using RENLAREL.Extensions;
using RENLAREL.Filters.Authorization;
using RENLAREL.Flexmonster;
using RENLAREL.Flexmonster.JsonConverters;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;
using RENLAREL.Models.ImportExport;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.PDT;
using RENLAREL.Models.Users;
using RENLAREL.Services;
using RENLAREL.Services.Cache;
using RENLAREL.Services.Parameters;
using RENLAREL.Services.Planning;
using RENLAREL.Services.Planning.PDT;
using RENLAREL.Services.Planning.PDT.Generators;
using RENLAREL.Services.Planning.PDT.PowerLoader;
using Xunit;
using static RENLAREL.Tests.StandInApp;
using Cell = RENLAREL.Models.Planning.PDT.Cell;
using Row = RENLAREL.Models.Planning.PDT.Row;
using Sheet = RENLAREL.Models.Planning.PDT.Sheet;

namespace RENLAREL.Tests;

/// <summary>
/// Planning: product data tables (PDT), PowerLoad and export/import of planning objects, against the app's own
/// database served by the SQL Server stand-in; and the rules these jobs run through.
/// </summary>
public class PlanningTests : IClassFixture<SqlServerStandIn>
{
    private const string Factory = "F1";
    private const string ProductLine = "PL1";

    private readonly ClusterConnector connector;
    private readonly ProductService products;

    public PlanningTests(SqlServerStandIn database)
    {
        this.connector = new ClusterConnector(new MsSqlService(), database.Configuration);
        database.Execute($"INSERT OR IGNORE INTO system.UserRight VALUES ('{Credentials.Username}', '{Factory}', '', 'Write');");
        var cellGenerator = new CellGenerator();
        this.products = new ProductService(this.connector, new VerticalPDTGenerator(cellGenerator),
            new HorizontalPDTGenerator(cellGenerator), new PDTParserService(), new PropertiesService(this.connector));
    }

    private sealed class Snapshot<T>(T value) : IOptionsSnapshot<T> where T : class
    {
        public T Value => value;
        public T Get(string name) => value;
    }

    /// <summary>
    /// A product with two numeric value series (VS1, VS2) over two years; VS1 holds 2 and 5, VS2 the given formula in 2025.
    /// </summary>
    private async Task<PlanningContext> SeedProduct(string productId, string timeType, string vs2Formula = "")
    {
        await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_Factory", new { FactoryID = Factory });
        await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_ProductLine", new { FactoryID = Factory, ProductLineID = ProductLine });
        await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_Product", new { FactoryID = Factory, ProductLineID = ProductLine, ProductID = productId, TimeType = timeType, NameShort = productId });
        foreach (var (id, no) in new[] { ("VS1", 1), ("VS2", 2) })
        {
            await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_ValueSerie", new
            {
                FactoryID = Factory, ProductLineID = ProductLine, ProductID = productId, ValueSeriesID = id, ValueSeriesNo = no,
                NameShort = id, NameLong = "Series " + id, IsNumeric = 1, VisibilityLevel = 1, ValueSource = "Input", ValueListID = "", ValueFormatID = "", Scale = 1
            });
        }

        foreach (var timeId in new[] { 20250101, 20260101 })
        {
            await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_TimeID", new { FactoryID = Factory, ProductLineID = ProductLine, ProductID = productId, TimeID = timeId, FormatID = "" });
        }

        var values = $"[('VS1',20250101,'','2','','')],[('VS1',20260101,'','5','','')],[('VS2',20250101,'{vs2Formula}','0','','')]";
        await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_ProductDataTableValues", new { Factory, ProductLine, Product = productId, Strategy = 0, ValueSeries = values });

        return new PlanningContext { Factory = Factory, ProductLine = ProductLine, Product = productId };
    }

    private static ParsePDTSheetModel ToParseModel(PlanningContext context, Spreadsheet spreadsheet) => new()
    {
        Context = context,
        ValueSeries = spreadsheet.ValueSeries,
        CellComments = spreadsheet.CellComments,
        Sheet = spreadsheet.Sheet,
        IsHorizontal = spreadsheet.IsHorizontal
    };

    [Fact]
    public async Task PdtOfAProductWithTwoValueSeriesIsGenerated()
    {
        var context = await this.SeedProduct("P-H", "YH");

        var (spreadsheet, _) = await this.products.GenerateSpreadsheet(Credentials, context, "en-US");

        Assert.True(spreadsheet.IsHorizontal);
        Assert.Equal(new[] { "VS1", "VS2" }, spreadsheet.ValueSeries.Select(vs => vs.ValueSeriesID));
        var vs1 = spreadsheet.Sheet.Rows[Constants.Planning.HBaseRow];
        Assert.Equal(2.0, (double)vs1.Cells[Constants.Planning.HBaseCol].Value);
        Assert.Equal(5.0, (double)vs1.Cells[Constants.Planning.HBaseCol + 1].Value);
        Assert.Equal(2025L, (long)spreadsheet.Sheet.Rows[Constants.Planning.HBaseRow - 3].Cells[Constants.Planning.HBaseCol].Value);
    }

    [Fact]
    public async Task VerticalPdtIsReadBackByTheParserAsItWasGenerated()
    {
        var context = await this.SeedProduct("P-V", "Y");

        var (spreadsheet, _) = await this.products.GenerateSpreadsheet(Credentials, context, "en-US");
        var values = new PDTParserService().ParseSheet(ToParseModel(context, spreadsheet));

        Assert.False(spreadsheet.IsHorizontal);
        Assert.Equal(2.0, (double)spreadsheet.Sheet.Rows[Constants.Planning.VBaseRow].Cells[Constants.Planning.VBaseCol].Value);
        Assert.Equal(4, values.Count);
        Assert.Equal(5.0, values.Single(v => v.ValueSeriesID == "VS1" && v.TimeID == 20260101).ValueInt);
        Assert.Equal(0.0, values.Single(v => v.ValueSeriesID == "VS2" && v.TimeID == 20250101).ValueInt);
    }

    [Fact]
    public async Task PowerLoadRecalculatesAFormulaThatRefersToAnotherCell()
    {
        // VS1 in 2025 is row 19, column R of the horizontal sheet
        var context = await this.SeedProduct("P-PL", "YH", "=R19*3+1");
        var powerLoader = new PowerLoaderService(null, this.products);
        var product = new Product { FactoryID = Factory, ProductLineID = ProductLine, ProductID = "P-PL" };

        await powerLoader.PowerloadProduct(Credentials, product);

        var values = await this.connector.GetDyn(Credentials, "sx_pf_GET_ProductDataTableValues",
            new { FactoryID = Factory, ProductLineID = ProductLine, ProductID = "P-PL" }).ToData();
        var vs2 = values.Single(v => (string)v["ValueSeriesID"] == "VS2" && Convert.ToInt64(v["TimeID"]) == 20250101);
        Assert.Equal(7.0, Convert.ToDouble(vs2["ValueInt"]));
        Assert.Equal("=R19*3+1", vs2["ValueFormula"]);
    }

    [Fact]
    public void PowerLoadCalculationFallsBackThroughIferror()
    {
        var sheet = new Sheet
        {
            Rows =
            {
                new Row { Cells = { new Cell { Value = 10.0 }, new Cell { Value = 0.0, Formula = "=IFERROR(A1/0,-1)" }, new Cell { Value = 0.0, Formula = "=IFERROR(A1/2,-1)" } } },
                new Row { Cells = { new Cell { Value = "text" }, new Cell { Value = "", Formula = "=A2" } } }
            }
        };

        new PowerLoaderService(null, null).Calculate(sheet);

        Assert.Equal(-1.0, sheet.Rows[0].Cells[1].Value);
        Assert.Equal(5.0, sheet.Rows[0].Cells[2].Value);
        Assert.Equal("text", sheet.Rows[1].Cells[1].Value);
    }

    [Fact]
    public void PowerLoadRecalculatesOnlyFactoriesAndProductLinesWithWriteRight()
    {
        var rights = new[]
        {
            new UserRightInformation { FactoryID = "F1", ProductLineID = "PL1", UserRight = "Write" },
            new UserRightInformation { FactoryID = "F2", ProductLineID = "PL2", UserRight = "Read" }
        };
        var powerLoader = new PowerLoaderService(null, null);

        var factories = powerLoader.GetFactoriesToRecalculate(rights, new[] { new Factory { FactoryID = "F1" }, new Factory { FactoryID = "F2" } });
        var productLines = powerLoader.GetProductLinesToRecalculate(rights,
            new[] { new Models.Planning.ProductLine.ProductLine { ProductLineID = "PL1" }, new Models.Planning.ProductLine.ProductLine { ProductLineID = "PL2" } });

        Assert.Equal("F1", Assert.Single(factories).FactoryID);
        Assert.Equal("PL1", Assert.Single(productLines).ProductLineID);
    }

    [Fact]
    public async Task ProductIsExportedAndImportedBackUnderANewId()
    {
        await this.SeedProduct("P-EX", "YH");
        var preferences = new UserPreferenceService(this.connector, new ParametersService(),
            new Snapshot<CoreSettings>(new CoreSettings()), new DbCommandTimeoutCache(new MemoryCache(new MemoryCacheOptions())));
        var importExport = new ImportExportService(this.connector, new MsSqlService(), preferences, null, null);

        var export = await importExport.ExportProduct(Credentials, Factory, ProductLine, "P-EX", ExportObjectFileTypes.SQL);
        var path = Path.Combine(Path.GetTempPath(), $"renlarel-export-{Guid.NewGuid():N}.sql");
        await File.WriteAllBytesAsync(path, export.FileContents);
        var imported = await importExport.ImportProduct(Credentials, Factory, ProductLine, "P-IM", path);
        File.Delete(path);

        Assert.Equal(200, imported.StatusCode);
        var (copy, _) = await this.products.GenerateSpreadsheet(Credentials,
            new PlanningContext { Factory = Factory, ProductLine = ProductLine, Product = "P-IM" }, "en-US");
        Assert.Equal(new[] { "VS1", "VS2" }, copy.ValueSeries.Select(vs => vs.ValueSeriesID));
        Assert.Equal(5.0, (double)copy.Sheet.Rows[Constants.Planning.HBaseRow].Cells[Constants.Planning.HBaseCol + 1].Value);
    }

    [Fact]
    public async Task ProductLineKeepsItsShortAndLongNameWhenSaved()
    {
        await this.connector.ExecuteAsync(Credentials, "sx_pf_POST_Factory", new { FactoryID = Factory });
        var productLines = new ProductLineService(this.connector, this.products);

        await productLines.PostProductLine(Credentials, Factory,
            new RENLAREL.Models.Planning.ProductLine.ProductLine { ProductLineID = "PL-N", NameShort = "Bikes", NameLong = "Bikes and accessories" });

        var saved = (await productLines.GetProductLine(Credentials, Factory, "PL-N")).Data;
        Assert.Equal("Bikes", saved.NameShort);
        Assert.Equal("Bikes and accessories", saved.NameLong);
    }

    [Fact]
    public async Task PowerloadingNeedsASignedInUser()
    {
        var context = new AuthorizationFilterContext(
            new Microsoft.AspNetCore.Mvc.ActionContext(new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity()) }, new RouteData(), new ActionDescriptor()),
            new List<IFilterMetadata>());

        await new PowerloadingAuthorizationFilter(null).OnAuthorizationAsync(context);

        Assert.IsType<ChallengeResult>(context.Result);
    }

    /// <summary>
    /// Stands in for the database where it has no procedures yet: records the procedure calls.
    /// </summary>
    public class RecordingConnector : DispatchProxy
    {
        public List<(string Operation, object Parameters)> Calls { get; } = new();

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (targetMethod.Name != nameof(IClusterConnector.ExecuteAsync))
                throw new NotSupportedException(targetMethod.Name);
            this.Calls.Add(((string)args[1], args[2]));
            return Task.FromResult(new ExecuteSqlCommandResult { StatusCode = 200 });
        }
    }

    private static object Parameter(object parameters, string name) => parameters.GetType().GetProperty(name).GetValue(parameters);

    [Fact]
    public async Task ClusterLogoIsAFileOfTheClusterStoredUnderItsKind()
    {
        var connector = DispatchProxy.Create<IClusterConnector, RecordingConnector>();
        var files = new FileService(connector);
        var logo = new FormFile(new MemoryStream(new byte[] { 1, 2, 3 }), 0, 3, "File", "logo.png");

        await files.UploadFile(Credentials, resource: "", categoryName: "", profileName: "", new UploadFileModel { File = logo }, comment: "", fileName: "Cluster_Logo", objectKind: "Cluster_Logo");
        await files.DeleteFile(Credentials, resource: "", categoryName: "", profileName: "", fileName: "Cluster_Logo", comment: "");
        await files.DeleteFile(Credentials, Factory, ProductLine, "P1", null, "/docs/");

        var calls = ((RecordingConnector)(object)connector).Calls;
        Assert.Equal(new[] { "sx_pf_POST_File", "sx_pf_DELETE_File", "sx_pf_DELETE_File" }, calls.Select(c => c.Operation));
        var posted = calls[0].Parameters;
        Assert.Equal(("", "Cluster_Logo", "Cluster_Logo", ".png", "/"),
            (Parameter(posted, "FactoryID"), Parameter(posted, "FileID"), Parameter(posted, "FileName"), Parameter(posted, "FileExtension"), Parameter(posted, "FilePath")));
        Assert.Equal(new byte[] { 1, 2, 3 }, Parameter(posted, "FileBody"));
        Assert.Equal(("Cluster_Logo", null), (Parameter(calls[1].Parameters, "FileID"), Parameter(calls[1].Parameters, "FilePath")));
        Assert.Equal((null, "/docs/"), (Parameter(calls[2].Parameters, "FileID"), Parameter(calls[2].Parameters, "FilePath")));
    }

    [Fact]
    public void FlexmonsterQueryValuesAreReadInBothForms()
    {
        var settings = new JsonSerializerSettings { Converters = { new ValuesJsonConverter(), new ColumnTypeJsonConverter() } };

        var values = JsonConvert.DeserializeObject<AggregationValue[]>("[\"Price\", {\"field\": {\"uniqueName\": \"Qty\"}, \"func\": \"max\"}]", settings);

        Assert.Equal(("Price", "sum"), (values[0].UniqueName, values[0].Func));
        Assert.Equal(("Qty", "max"), (values[1].UniqueName, values[1].Func));
        Assert.Equal("\"datetime\"", JsonConvert.SerializeObject(ColumnType.DateTime, settings));
        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<ColumnType>("\"colour\"", settings));
    }
}
