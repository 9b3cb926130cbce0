/*
 * Wraps a set of stored procedures for planning products behind one service: reading, posting,
 * copying, moving and deleting products, and handling their time IDs, value series, user
 * statements and product data table values. Every database call goes through the cluster
 * connector, which receives the credentials, a procedure name and an anonymous object carrying
 * that procedure's parameters. GenerateSpreadsheet collects the product, values, series, time IDs,
 * list values, formats, ranges and properties in GetProductData. It then passes them to the
 * horizontal or vertical generator and adds lookup data to the sheet. Parsed sheet or cell input
 * goes the other way: the parser service produces the rows, and PostProductDataTableValues sends
 * them as one packed string. Batch methods await each call before the next and return results in
 * input order.
 */
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.PDT;
using RENLAREL.Services.Planning.PDT.Generators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RENLAREL.Models.Planning.Enum;
using RENLAREL.DTOs.Planning.Product;
using ProductListValue = RENLAREL.Models.Planning.PDT.ProductListValue;

namespace RENLAREL.Services.Planning.PDT
{
    /// <summary>
    /// Keeps no state beyond the injected collaborators, which are readonly, so calls with
    /// different credentials and contexts share one instance.
    /// </summary>
    public class ProductService : IProductService
    {
        /// <summary>
        /// Every stored procedure call in this class goes through this connector. The other four
        /// collaborators are used only for spreadsheet generation, cell and sheet parsing, and
        /// reading product properties.
        /// </summary>
        private readonly IClusterConnector _clusterConnector;
        private readonly IVerticalPDTGenerator _verticalPDTGenerator;
        private readonly IHorizontalPDTGenerator _horizontalPDTGenerator;
        private readonly IPDTParserService _pdtParserService;
        private readonly IPropertiesService _propertiesService;

        public ProductService(IClusterConnector clusterConnector,
                              IVerticalPDTGenerator verticalPDTGenerator,
                              IHorizontalPDTGenerator horizontalPDTGenerator,
                              IPDTParserService pdtParserService,
                              IPropertiesService propertiesService)
        {
            _clusterConnector = clusterConnector;
            _verticalPDTGenerator = verticalPDTGenerator;
            _horizontalPDTGenerator = horizontalPDTGenerator;
            _pdtParserService = pdtParserService;
            _propertiesService = propertiesService;
        }

        /// <summary>
        /// Reads one product identified by all three parts of the context. It returns the whole
        /// result object rather than just the data, and GetProductData keeps that object in its SQL
        /// results.
        /// </summary>
        public async Task<GetStoredProcedureResult<Product>> GetProduct(ConnectionCredentials connectionCredentials, PlanningContext context)
        {
            var productResult = await _clusterConnector.Get<Product>(
                        connectionCredentials,
                        "sx_pf_GET_Product",
                        new
                        {
                            FactoryID = context.Factory,
                            ProductLineID = context.ProductLine,
                            ProductID = context.Product
                        });

            return productResult;
        }

        /// <summary>
        /// Lists the products of one factory and product line; context.Product is not passed.
        /// CopyProducts and MoveProduct unwrap this list with ToData to check target IDs for
        /// duplicates.
        /// </summary>
        public async Task<GetStoredProcedureResult<IReadOnlyCollection<Product>>> GetProducts(ConnectionCredentials connectionCredentials, PlanningContext context)
        {
            var productsResult = await _clusterConnector.GetCollection<Product>(
                connectionCredentials,
                "sx_pf_GET_Products",
                new
                {
                    FactoryId = context.Factory,
                    ProductLineId = context.ProductLine
                });

            return productsResult;
        }

        /// <summary>
        /// Posts a product under the factory and product line given as arguments, not the ones
        /// stored on the product. Every string field is sent as an empty string when null, so the
        /// procedure gets no nulls for them. ProductID is passed as it stands.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> PostProduct(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, Product product)
        {
            var executionResult = await _clusterConnector.ExecuteAsync(
                connectionCredentials,
                    "sx_pf_POST_Product",
                    new
                    {
                        product.ProductID,
                        ProductLineID = productLineId,
                        FactoryID = factoryId,
                        TimeType = product.TimeType ?? string.Empty,
                        NameShort = product.NameShort ?? string.Empty,
                        NameLong = product.NameLong ?? string.Empty,
                        CommentUser = product.CommentUser ?? string.Empty,
                        CommentDev = product.CommentDev ?? string.Empty,
                        ResponsiblePerson = product.ResponsiblePerson ?? string.Empty,
                        Status = product.Status ?? string.Empty,
                        Template = product.Template ?? string.Empty,
                        TemplateVersion = product.TemplateVersion ?? string.Empty,
                        ImageName = product.ImageName ?? string.Empty,
                        GlobalAttribute1 = product.GlobalAttribute1 ?? string.Empty,
                        GlobalAttribute2 = product.GlobalAttribute2 ?? string.Empty,
                        GlobalAttribute3 = product.GlobalAttribute3 ?? string.Empty,
                        GlobalAttribute4 = product.GlobalAttribute4 ?? string.Empty,
                        GlobalAttribute5 = product.GlobalAttribute5 ?? string.Empty,
                        GlobalAttribute6 = product.GlobalAttribute6 ?? string.Empty,
                        GlobalAttribute7 = product.GlobalAttribute7 ?? string.Empty,
                        GlobalAttribute8 = product.GlobalAttribute8 ?? string.Empty,
                        GlobalAttribute9 = product.GlobalAttribute9 ?? string.Empty,
                        GlobalAttribute10 = product.GlobalAttribute10 ?? string.Empty,
                        GlobalAttribute11 = product.GlobalAttribute11 ?? string.Empty,
                        GlobalAttribute12 = product.GlobalAttribute12 ?? string.Empty,
                        GlobalAttribute13 = product.GlobalAttribute13 ?? string.Empty,
                        GlobalAttribute14 = product.GlobalAttribute14 ?? string.Empty,
                        GlobalAttribute15 = product.GlobalAttribute15 ?? string.Empty,
                        GlobalAttribute16 = product.GlobalAttribute16 ?? string.Empty,
                        GlobalAttribute17 = product.GlobalAttribute17 ?? string.Empty,
                        GlobalAttribute18 = product.GlobalAttribute18 ?? string.Empty,
                        GlobalAttribute19 = product.GlobalAttribute19 ?? string.Empty,
                        GlobalAttribute20 = product.GlobalAttribute20 ?? string.Empty,
                        GlobalAttribute21 = product.GlobalAttribute21 ?? string.Empty,
                        GlobalAttribute22 = product.GlobalAttribute22 ?? string.Empty,
                        GlobalAttribute23 = product.GlobalAttribute23 ?? string.Empty,
                        GlobalAttribute24 = product.GlobalAttribute24 ?? string.Empty,
                        GlobalAttribute25 = product.GlobalAttribute25 ?? string.Empty
                    });

            return executionResult;
        }

        public async Task<IReadOnlyCollection<ExecuteSqlCommandResult>> CopyProducts(ConnectionCredentials connectionCredentials, CopyProductModel[] models)
        {
            // For a null array, models?.Length is null and a lifted comparison with null is false,
            // so nothing is thrown here and the null case falls to the next check. For example,
            // 101 models throw and exactly 100 pass.
            if (models?.Length > 100)
                throw new RenlarelException($"Cannot copy more than {100} products a once.");

            // A null or empty array yields null here and is rejected below, so at least one model
            // is required.
            var model = models?.FirstOrDefault();

            if (model == null)
                throw new RenlarelException("CopyProduct model does not exist");

            // The target factory and line come from the first model only, so every model in the
            // batch is validated against the products of that one target.
            var context = new PlanningContext
                { Factory = model.TargetFactoryID, ProductLine = model.TargetProductLineID};

            // This list is fetched once before the loop, so products created by earlier copies in
            // the same batch are not in it when later models are validated.
            var existingProducts = await GetProducts(connectionCredentials, context).ToData();

            var executionResults = new List<ExecuteSqlCommandResult>();

            // Copies run one after another. If one throws, for example on a duplicate target ID,
            // the loop ends, earlier copies remain done and no result list is returned.
            foreach (var m in models)
                executionResults.Add(await CopyProduct(connectionCredentials, m, existingProducts));

            return executionResults;
        }

        /// <summary>
        /// Deletes each product using its own factory, line and ID, in input order, so the returned
        /// results line up with the input array.
        /// </summary>
        public async Task<IReadOnlyCollection<ExecuteSqlCommandResult>> DeleteProducts(ConnectionCredentials connectionCredentials, Product[] products)
        {
            var executionResults = new List<ExecuteSqlCommandResult>();

            foreach (var product in products)
                executionResults.Add(await DeleteProduct(connectionCredentials, product));

            return executionResults;
        }

        /// <summary>
        /// Checks the target ID against the products already in the target factory and line before
        /// moving. The Product set on the context is not used by GetProducts.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> MoveProduct(ConnectionCredentials connectionCredentials, MoveProductModel model)
        {
            var context = new PlanningContext
                { Factory = model.TargetFactoryID, ProductLine = model.TargetProductLineID, Product = model.TargetProductID};

            var existingProducts = await GetProducts(connectionCredentials, context).ToData();

            // Throws before the move procedure is called if the target ID has special characters
            // or already exists in the target line.
            ValidateProductCreation(model.TargetProductID, existingProducts);

            var executionResult = await _clusterConnector.ExecuteAsync(connectionCredentials,
                "sx_pf_MOVE_Product",
                new
                {
                    model.SourceFactoryID,
                    model.SourceProductLineID,
                    model.SourceProductID,
                    model.TargetFactoryID,
                    model.TargetProductLineID,
                    model.TargetProductID
                });

            return executionResult;
        }

        /// <summary>
        /// Cell edits are posted with the Incremental strategy, while whole sheets below use
        /// NonIncremental. The strategy reaches the procedure as its integer value.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> ParseAndPostPDTCells(ConnectionCredentials connectionCredentials, ParsePDTCellsModel model)
        {
            // The parser turns the model's cells into value rows. The posting context comes from
            // the model, not from the parsed rows.
            var values = _pdtParserService.ParseCells(model);

            var postPdtValuesModel = new PostPDTValuesModel
            {
                Context = model.Context,
                Values = values,
                Strategy = PostPDTValuesStrategy.Incremental
            };

            var executionResult = await PostProductDataTableValues(connectionCredentials, postPdtValuesModel);

            return executionResult;
        }

        /// <summary>
        /// Follows the same flow as ParseAndPostPDTCells, but parses a whole sheet and posts with
        /// NonIncremental.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> ParseAndPostPDTSheet(ConnectionCredentials connectionCredentials, ParsePDTSheetModel model)
        {
            var values = _pdtParserService.ParseSheet(model);

            var postPdtValuesModel = new PostPDTValuesModel
            {
                Context = model.Context,
                Values = values,
                Strategy = PostPDTValuesStrategy.NonIncremental
            };

            var executionResult = await PostProductDataTableValues(connectionCredentials, postPdtValuesModel);

            return executionResult;
        }

        /// <summary>
        /// Returns the generated sheet together with the product and table-values SQL results from
        /// GetProductData, so the caller can inspect them alongside the sheet.
        /// </summary>
        public async Task<(Spreadsheet, IReadOnlyCollection<SqlResult>)> GenerateSpreadsheet(ConnectionCredentials connectionCredentials, PlanningContext context, string culture)
        {
            var (productData, sqlResults) = await GetProductData(connectionCredentials, context, culture);

            // A TimeType containing 'H' (set in GetProductData) selects the horizontal generator;
            // otherwise the vertical one builds the sheet.
            var spreadsheet = productData.IsHorizontal
                ? _horizontalPDTGenerator.Generate(productData)
                : _verticalPDTGenerator.Generate(productData);

            // The generator builds only the grid. Product, orientation, series and time IDs are
            // copied onto the sheet afterwards so the caller gets them with it.
            spreadsheet.Product = productData.Product;
            spreadsheet.IsHorizontal = productData.IsHorizontal;
            spreadsheet.ValueSeries = productData.ValueSeries;
            spreadsheet.TimeIDs = productData.TimeIDs;
            // For each value series, keeps the list values of its ValueListID whose FormatID
            // exists in Formats, with that format's font and background colors. The value is
            // ValueInt when IsNumeric is above 0, otherwise ValueText. Example: series S1 whose
            // list holds one value formatted F1 and one formatted F9, where only F1 is a known
            // format, gives one entry for the F1 value. Series whose filtered list is empty are
            // dropped.
            spreadsheet.ProductListValueFormats = productData.ValueSeries
                .Select(vs => new ProductListValueFormat
                {
                    ValueSeriesID = vs.ValueSeriesID,
                    Values = productData.ProductListValues.Get(vs.ValueListID)
                        .Where(lv => productData.Formats.ContainsKey(lv.FormatID))
                        .Select(v => new ProductListValueFormatValue
                        {
                            Color = productData.Formats[v.FormatID].FontColor,
                            Background = productData.Formats[v.FormatID].BackgroundColor,
                            Value = vs.IsNumeric > 0 ? (object)v.ValueInt : v.ValueText
                        })
                })
                .Where(plvf => plvf.Values.Any())
                .ToList();
            spreadsheet.Formats = productData.Formats;
            // Applies the same per-series projection without the format filter: all list values of
            // the series' list, numeric or text by IsNumeric. Series with no list values are left
            // out.
            spreadsheet.ValueSeriesProductListValues = productData.ValueSeries
                .Select(vs => new ValueSeriesProductListValue
                {
                    ValueSeriesID = vs.ValueSeriesID,
                    Values = productData.ProductListValues.Get(vs.ValueListID)
                        .Select(v => vs.IsNumeric > 0 ? (object)v.ValueInt : v.ValueText)
                })
                .Where(vsplv => vsplv.Values.Any())
                .ToList();

            // The lookup's keys are distinct ListIDs, so ToDictionary cannot hit a duplicate key
            // here. Each list becomes an array of its rows.
            spreadsheet.ListValues = productData.ProductListValues.ToDictionary(l => l.Key, l => l.ToArray());
            
            return (spreadsheet, sqlResults);
        }

        /// <summary>
        /// Reads time IDs for the full product context; GetProductData stores them on ProductData
        /// as a list.
        /// </summary>
        public async Task<GetStoredProcedureResult<IReadOnlyCollection<TimeId>>> GetTimeIDs(ConnectionCredentials connectionCredentials, PlanningContext context)
        {
            var timeIdResult = await _clusterConnector.GetCollection<TimeId>(
                connectionCredentials,
                "sx_pf_GET_TimeIDs",
                new
                {
                    FactoryID = context.Factory,
                    ProductLineID = context.ProductLine,
                    ProductID = context.Product
                });

            return timeIdResult;
        }

        /// <summary>
        /// Posts each time ID one after another, using each item's own factory, line and product
        /// fields; results follow input order.
        /// </summary>
        public async Task<IReadOnlyCollection<ExecuteSqlCommandResult>> PostTimeIDs(ConnectionCredentials connectionCredentials, TimeId[] timeIDs)
        {
            var executionResults = new List<ExecuteSqlCommandResult>();

            foreach (var timeID in timeIDs)
                executionResults.Add(await PostTimeId(connectionCredentials, timeID));

            return executionResults;
        }

        /// <summary>
        /// Reads value series for the full product context. GetProductData uses them for the sheet
        /// and also to map range series IDs to series numbers.
        /// </summary>
        public async Task<GetStoredProcedureResult<IReadOnlyCollection<ValueSeries>>> GetValueSeries(ConnectionCredentials connectionCredentials, PlanningContext context)
        {
            var valueSeriesResult = await _clusterConnector.GetCollection<ValueSeries>(
                connectionCredentials,
                "sx_pf_GET_ValueSeries",
                new
                {
                    FactoryID = context.Factory,
                    ProductLineID = context.ProductLine,
                    ProductID = context.Product
                });

            return valueSeriesResult;
        }

        /// <summary>
        /// Posts each series through PostValueSerie with updateExisting left false, so each series'
        /// own ValueSeriesNo is sent.
        /// </summary>
        public async Task<IReadOnlyCollection<ExecuteSqlCommandResult>> PostValueSeries(ConnectionCredentials connectionCredentials, ValueSeries[] valueSeries)
        {
            var executionResults = new List<ExecuteSqlCommandResult>();

            foreach (var valueSerie in valueSeries)
                executionResults.Add(await PostValueSerie(connectionCredentials, valueSerie));

            return executionResults;
        }

        /// <summary>
        /// Factory, line and product come from the context for every delete. Only ValueSeriesID is
        /// taken from each series, so product fields on a series are ignored.
        /// </summary>
        public async Task<IReadOnlyCollection<ExecuteSqlCommandResult>> DeleteValueSeries(ConnectionCredentials connectionCredentials, PlanningContext context, ValueSeries[] valueSeries)
        {
            var executionResults = new List<ExecuteSqlCommandResult>();

            foreach (var vs in valueSeries)
            {
                var executionResult = await _clusterConnector.ExecuteAsync(connectionCredentials,
                    "sx_pf_DELETE_ValueSerie",
                    new
                    {
                        FactoryID = context.Factory,
                        ProductLineID = context.ProductLine,
                        ProductID = context.Product,
                        ValueSeriesID = vs.ValueSeriesID
                    });

                executionResults.Add(executionResult);
            }

            return executionResults;
        }

        /// <summary>
        /// A move whose source ID is also some entry's target would be overwritten if moved
        /// directly, so those entries go through a temporary ID first. Example: with A→B, B→A and
        /// C→D, the pairs A→B and B→A form the swap group, while C→D is moved directly afterwards.
        /// The swap group always runs before the direct group.
        /// </summary>
        public async Task MoveValueSeries(ConnectionCredentials connectionCredentials, MoveValueSeriesModel model)
        {
            var productContext = new PlanningContext { Factory = model.FactoryID, ProductLine = model.ProductLineID, Product = model.ProductID };
            List<MoveValueSeriesData> moveValueSeriesData = model.MoveValueSeriesData;
            // The target IDs are collected first so that each source can be checked against every
            // target in the request, including its own.
            var targetValueSeries = moveValueSeriesData.Select(vs => vs.TargetValueSerieID).ToList();
            var newValueSeriesWithReplacementNeed = moveValueSeriesData.Where(vs => targetValueSeries.Contains(vs.SourceValueSerieID)).ToList();
            var valueSeriesWithExclusiveReplacing = newValueSeriesWithReplacementNeed.Select(nvs => new MoveValueSeriesDataWithTempID(nvs)).ToList();
            // Except removes the swap entries from the full list, leaving only the entries moved
            // straight from source to target.
            var restOfTheNewValueSeriesToMove = moveValueSeriesData.Except(newValueSeriesWithReplacementNeed).ToList();

            if (valueSeriesWithExclusiveReplacing.Count > 0)
            {
                await MoveValueSeriesWithSwap(connectionCredentials, productContext, valueSeriesWithExclusiveReplacing);
            }
            if (restOfTheNewValueSeriesToMove.Count > 0)
            {
                await MoveValueSeriesWithoutSwap(connectionCredentials, productContext, restOfTheNewValueSeriesToMove);
            }
        }

        /// <summary>
        /// Returns the raw ranges unwrapped by ToData; ParseRawProductRanges turns them into column
        /// and date bounds.
        /// </summary>
        public async Task<IReadOnlyCollection<ProductRangeRaw>> GetRawProductRanges(ConnectionCredentials connectionCredentials, PlanningContext context)
        {
            var result = await _clusterConnector.GetCollection<ProductRangeRaw>(
                        connectionCredentials,
                        "sx_pf_GET_ProductRanges",
                        new
                        {
                            FactoryID = context.Factory,
                            ProductLineID = context.ProductLine,
                            ProductID = context.Product
                        }).ToData();

            return result;
        }

        /// <summary>
        /// Turns each DFRange string of the form "seriesID:number:seriesID:number" into numeric
        /// bounds. Example: "S1:202001:S3:202012", with S1 numbered 1 and S3 numbered 3, gives
        /// FirstColNum 1, FirstDate 202001, LastColNum 3 and LastDate 202012. A null input returns
        /// an empty list, and ranges with a null or empty DFRange are skipped.
        /// </summary>
        private static List<ProductRange> ParseRawProductRanges(IReadOnlyCollection<ProductRangeRaw> rawProductRanges, IList<ValueSeries> valueSeries)
        {
            var productRanges = new List<ProductRange>();

            if (rawProductRanges == null)
            {
                return productRanges;
            }

            foreach (var rawProductRange in rawProductRanges)
            {
                if (string.IsNullOrEmpty(rawProductRange.DFRange))
                    continue;

                // RemoveEmptyEntries drops empty segments, so input such as "S1::S3:5" shifts the
                // later parts to lower indexes.
                var splittedRange = rawProductRange.DFRange.Split(new char[] { ':' }, System.StringSplitOptions.RemoveEmptyEntries);

                // A series ID not found in valueSeries gives the default of ValueSeriesNo's type
                // through FirstOrDefault. int.Parse throws on number parts that are not integers.
                var productRange = new ProductRange
                {
                    FirstColNum = valueSeries.Where(v => v.ValueSeriesID == splittedRange[0]).Select(f => f.ValueSeriesNo).FirstOrDefault(),
                    FirstDate = int.Parse(splittedRange[1]),
                    LastColNum = valueSeries.Where(v => v.ValueSeriesID == splittedRange[2]).Select(f => f.ValueSeriesNo).FirstOrDefault(),
                    LastDate = int.Parse(splittedRange[3]),
                    ProtectedFlag = rawProductRange.ProtectedFlag,
                    FormatID = rawProductRange.FormatID
                };

                productRanges.Add(productRange);
            }

            return productRanges;
        }

        /// <summary>
        /// Reads the user statements of one product, taking the three IDs as separate arguments
        /// rather than a PlanningContext.
        /// </summary>
        public async Task<GetStoredProcedureResult<IReadOnlyCollection<UserStatementResponse>>> GetStatements(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, string productId)
        {
            var statements = await _clusterConnector.GetCollection<UserStatementResponse>(
                connectionCredentials,
                "sx_pf_GET_Statements",
                new
                {
                    FactoryID = factoryId,
                    ProductLineID = productLineId,
                    ProductID = productId
                }
            );

            return statements;
        }

        /// <summary>
        /// Sets ActionType on the caller's own request object before posting, so the caller sees
        /// "Read" in that object afterwards.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> CreateReadStatement(ConnectionCredentials connectionCredentials, CreateUserStatementRequest createUserStatementRequest)
        {
            createUserStatementRequest.ActionType = "Read";

            var result = await CreateStatement(connectionCredentials, createUserStatementRequest);

            return result;
        }

        /// <summary>
        /// Does the same as CreateReadStatement, with ActionType "Write".
        /// </summary>
        public async Task<ExecuteSqlCommandResult> CreateWriteStatement(ConnectionCredentials connectionCredentials, CreateUserStatementRequest createUserStatementRequest)
        {
            createUserStatementRequest.ActionType = "Write";

            var result = await CreateStatement(connectionCredentials, createUserStatementRequest);

            return result;
        }

        /// <summary>
        /// Overwrites both ActionType and Statement, so any statement text the caller supplied is
        /// replaced with the fixed message.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> CreateNoWriteMandatoryStatement(ConnectionCredentials connectionCredentials,
            CreateUserStatementRequest createUserStatementRequest)
        {
            createUserStatementRequest.ActionType = "Saved with no Comment mandatory";
            createUserStatementRequest.Statement = "Saved by user (no comment mandatory)";

            var result = await CreateStatement(connectionCredentials, createUserStatementRequest);

            return result;
        }

        /// <summary>
        /// Builds the row from the request, with the machine and network fields sent as empty
        /// strings and the deleted and resolved flags starting at 0. The whole UserStatement object
        /// is passed as the parameter object.
        /// </summary>
        private async Task<ExecuteSqlCommandResult> CreateStatement(ConnectionCredentials connectionCredentials, CreateUserStatementRequest createUserStatementRequest)
        {
            var userStatement = new UserStatement
            {
                ProductID = createUserStatementRequest.ProductID,
                ProductLineID = createUserStatementRequest.ProductLineID,
                FactoryID = createUserStatementRequest.FactoryID,
                ActionType = createUserStatementRequest.ActionType,
                Statement = createUserStatementRequest.Statement,
                PCName = "",
                ProcessorCode = "",
                IPAddresses = "",
                IsDeleted = 0,
                IsResolved = 0
            };

            var executionResult = await _clusterConnector.ExecuteAsync(connectionCredentials,
                    "sx_pf_POST_Statement",
                    userStatement);

            return executionResult;
        }

        /// <summary>
        /// Sends the time ID's own factory, line and product together with its TimeID and FormatID.
        /// </summary>
        private async Task<ExecuteSqlCommandResult> PostTimeId(ConnectionCredentials connectionCredentials, TimeId timeID)
        {
            var executionResult = await _clusterConnector.ExecuteAsync(
                connectionCredentials,
                    "sx_pf_POST_TimeID",
                    new
                    {
                        ProductID = timeID.ProductID,
                        ProductLineID = timeID.ProductLineID,
                        FactoryID = timeID.FactoryID,
                        TimeID = timeID.TimeID,
                        FormatID = timeID.FormatID
                    });

            return executionResult;
        }

        /// <summary>
        /// Null string fields are sent as empty strings, while numeric and flag fields go as they
        /// are. When updateExisting is true, the series number is sent as 0 instead of the series'
        /// own ValueSeriesNo.
        /// </summary>
        private async Task<ExecuteSqlCommandResult> PostValueSerie(ConnectionCredentials connectionCredentials, ValueSeries valueSeries, bool updateExisting = false)
        {
            var executionResult = await _clusterConnector.ExecuteAsync(
                connectionCredentials,
                "sx_pf_POST_ValueSerie",
                new
                {
                    valueSeries.ProductID,
                    valueSeries.ProductLineID,
                    valueSeries.FactoryID,
                    valueSeries.ValueSeriesID,
                    ValueSeriesNo = !updateExisting ? valueSeries.ValueSeriesNo : 0,
                    NameShort = valueSeries.NameShort ?? string.Empty,
                    NameLong = valueSeries.NameLong ?? string.Empty,
                    CommentUser = valueSeries.CommentUser ?? string.Empty,
                    CommentDev = valueSeries.CommentDev ?? string.Empty,
                    ImageName = valueSeries.ImageName ?? string.Empty,
                    valueSeries.IsNumeric,
                    valueSeries.VisibilityLevel,
                    ValueSource = valueSeries.ValueSource ?? string.Empty,
                    ValueListID = valueSeries.ValueListID ?? string.Empty,
                    ValueFormatID = valueSeries.ValueFormatID ?? string.Empty,
                    Unit = valueSeries.Unit ?? string.Empty,
                    valueSeries.Scale,
                    Effect = valueSeries.Effect ?? string.Empty,
                    EffectParameter = valueSeries.EffectParameter ?? string.Empty,
                    valueSeries.AllowZero
                });

            return executionResult;
        }

        /// <summary>
        /// Runs two passes: every source first moves to its temp ID, and only then does every temp
        /// ID move to its target. Doing both steps per entry would let A→B land on B before B→A had
        /// moved B away. Example with A→B and B→A: A→tA, B→tB, tA→B, tB→A.
        /// </summary>
        private async Task MoveValueSeriesWithSwap(ConnectionCredentials connectionCredentials, PlanningContext productContext, List<MoveValueSeriesDataWithTempID> data)
        {
            // Data moving
            foreach (var vs in data)
            {
                await MoveValueSerie(connectionCredentials, productContext, vs.SourceValueSerieID, vs.TempID);
            }            
            foreach (var vs in data)
            {
                await MoveValueSerie(connectionCredentials, productContext, vs.TempID, vs.TargetValueSerieID);
            }
        }

        /// <summary>
        /// Moves each entry straight from source to target in list order. The results of the
        /// individual moves are discarded.
        /// </summary>
        private async Task MoveValueSeriesWithoutSwap(ConnectionCredentials connectionCredentials, PlanningContext productContext, List<MoveValueSeriesData> data)
        {
            foreach (var vs in data)
            {
                await MoveValueSerie(connectionCredentials, productContext, vs.SourceValueSerieID, vs.TargetValueSerieID);
            }
        }

        /// <summary>
        /// All moves stay within one product; only the series IDs differ between source and target.
        /// </summary>
        private async Task<ExecuteSqlCommandResult> MoveValueSerie(ConnectionCredentials connectionCredentials, PlanningContext productContext, string sourceId, string targetId)
        {
            var executionResult = await _clusterConnector.ExecuteAsync(connectionCredentials,
                    "sx_pf_MOVE_ValueSerie",
                    new
                    {
                        FactoryID = productContext.Factory,
                        ProductLineID = productContext.ProductLine,
                        ProductID = productContext.Product,
                        SourceValueSerieID = sourceId,
                        TargetValueSerieID = targetId
                    });

            return executionResult;
        }

        /// <summary>
        /// Runs the reads one after another rather than in parallel, then assembles ProductData and
        /// derives view settings from the product's TimeType and properties.
        /// </summary>
        private async Task<(ProductData productData, IReadOnlyCollection<SqlResult> sqlResults)> GetProductData(ConnectionCredentials connectionCredentials, PlanningContext context, string culture)
        {
            var getProductResult = await GetProduct(connectionCredentials, context);
            var getProductDataTableValuesResult = await _clusterConnector.GetCollection<ValueModel>(
                        connectionCredentials,
                        "sx_pf_GET_ProductDataTableValues",
                        new
                        {
                            FactoryID = context.Factory,
                            ProductLineID = context.ProductLine,
                            ProductID = context.Product
                        });
            var getValueSeriesResult = await GetValueSeries(connectionCredentials, context);
            var getTimeIdsResult = await GetTimeIDs(connectionCredentials, context);
            var getProductListValuesResult = await _clusterConnector.GetCollection<Models.Planning.PDT.ProductListValue>(
                connectionCredentials,
                "sx_pf_GET_AllProductListValues",
                new
                {
                    FactoryID = context.Factory,
                    ProductLineID = context.ProductLine,
                    ProductID = context.Product
                });
            // Formats are read with no product filter. ToDictionary by FormatID throws if the
            // procedure returns the same FormatID twice.
            var getFormatsResult = await _clusterConnector.GetCollection<Format>(
                        connectionCredentials,
                        "sx_pf_GET_Formats",
                        new { });
            // ProductListValues is a lookup by ListID, so one list can hold many values. Formats
            // is keyed by FormatID for the lookups in GenerateSpreadsheet.
            var productData = new ProductData
            {
                Context = context,
                Product = getProductResult.Data,
                TimeIDs = getTimeIdsResult.Data.ToList(),
                ValueSeries = getValueSeriesResult.Data.ToList(),
                Values = getProductDataTableValuesResult.Data,
                ProductListValues = getProductListValuesResult.Data.ToLookup(l => l.ListID),
                Formats = getFormatsResult.Data.ToDictionary(f => f.FormatID),
                Culture = culture
            };
            var rawProductRanges = await GetRawProductRanges(connectionCredentials, context);
            // Properties are matched by exact PropertyID below. The two fixation offsets are
            // parsed as integers and fall back to 0 when missing or unparseable. AutoScroll is
            // true unless xl_pdp_no_autoscroll exists with text "1", while the two hidden flags
            // are true only when their property exists with text "1". The name column width is the
            // property's ValueInt cast to int, or 0 when the property is absent.
            var productProperties = await _propertiesService.GetProductProperties(connectionCredentials, context.Factory, context.ProductLine, context.Product);
            // Ranges need the value series list to map series IDs to column numbers, so this runs
            // after ValueSeries is set.
            productData.ProductRanges = ParseRawProductRanges(rawProductRanges, productData.ValueSeries);



            //TimelineUnit
            if (productData.Product.TimeType.Contains('Y') || productData.Product.TimeType.Contains('J'))
            {
                // Checks run in a fixed order: Y or J first, then M, then N, else Day. A TimeType
                // with several letters takes the first match, so "YM" gives Year and "MH" gives
                // Month.
                productData.TimeLineUnit = TimelineUnit.Year;
            }
            else if (productData.Product.TimeType.Contains('M'))
            {
                productData.TimeLineUnit = TimelineUnit.Month;
            }
            else if (productData.Product.TimeType.Contains('N'))
            {
                productData.TimeLineUnit = TimelineUnit.None;
            }
            else
            {
                // Any TimeType without Y, J, M or N ends here, including one made only of H, which
                // gives a horizontal sheet with days.
                productData.TimeLineUnit = TimelineUnit.Day;
            }

            //Horizontality
            productData.IsHorizontal = productData.Product.TimeType.Contains('H');

            //FixedOffsetSeries
            productData.FixedOffsetSeries = productProperties.Any(pp => pp.PropertyID == "xl_pdp_header_fixation_offset_series")
                ? ParseNumericValue(productProperties.First(pp => pp.PropertyID == "xl_pdp_header_fixation_offset_series").ValueText)
                : 0;

            //FixedOffsetTimeline
            productData.FixedOffsetTimeline = productProperties.Any(pp => pp.PropertyID == "xl_pdp_header_fixation_offset_timeline")
                ? ParseNumericValue(productProperties.First(pp => pp.PropertyID == "xl_pdp_header_fixation_offset_timeline").ValueText)
                : 0;

            //AutoScroll
            productData.AutoScroll = productProperties.All(pp =>
                                            pp.PropertyID != "xl_pdp_no_autoscroll") ||
                                            !productProperties.First(pp => pp.PropertyID == "xl_pdp_no_autoscroll").ValueText.ToString().Equals("1");
            //ValueSeriesHidden
            productData.ValueSeriesHidden = productProperties.Any(pp =>
                                            pp.PropertyID == "pdp_ValueSeriesID_hidden") &&
                                            productProperties.First(pp => pp.PropertyID == "pdp_ValueSeriesID_hidden").ValueText.ToString().Equals("1");

            //GridLinesHidden
            productData.GridLinesHidden = productProperties.Any(pp =>
                                            pp.PropertyID == "pdp_GridLines_hidden") &&
                                            productProperties.First(pp => pp.PropertyID == "pdp_GridLines_hidden").ValueText.ToString().Equals("1");

            //NameShortWidth
            productData.NameShortColumnWidth = productProperties.Any(pp =>
                                            pp.PropertyID == "pdp_NameShort_column_width") ? (int)productProperties.First(pp => pp.PropertyID == "pdp_NameShort_column_width").ValueInt : 0;

            // Only the product and table-values results are collected; the series, time ID, list
            // value and format results are used for their data only.
            var sqlResults = new List<SqlResult>
            {
                getProductResult,
                getProductDataTableValuesResult
            };

            return (productData, sqlResults);
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted literal in the packed
        /// string; for example, "it's" becomes "it''s". Null stays null, and string.Format then
        /// writes it as empty.
        /// </summary>
        private static string QuoteLiteralContent(object value)
        {
            return value?.ToString()?.Replace("'", "''");
        }

        /// <summary>
        /// Returns defaultValue (0 unless given) for null, empty or non-integer text. Example: "12"
        /// gives 12, and "1.5" gives 0.
        /// </summary>
        private static int ParseNumericValue(string value, int defaultValue = 0)
        {
            var hasParsed = int.TryParse(value, out var result);

            return hasParsed ? result : defaultValue;
        }

        /// <summary>
        /// Packs all values into one string of bracketed tuples (ValueSeriesID, TimeID, formula,
        /// int, text, comment) separated by commas, then posts it with the context and strategy in
        /// a single call. Example: series S1, TimeID 202001, ValueInt 5, text "it's" and the rest
        /// null give "[('S1',202001,'','5','it''s','')]". TimeID is written unquoted and every
        /// other field is quoted.
        /// </summary>
        private async Task<ExecuteSqlCommandResult> PostProductDataTableValues(ConnectionCredentials connectionCredentials, PostPDTValuesModel model)
        {
            var sqlTupleString = model.Values.Aggregate(string.Empty, (s, v) =>
                s += string.Format("[('{0}',{1},'{2}','{3}','{4}','{5}')],",
                    QuoteLiteralContent(v.ValueSeriesID), v.TimeID, QuoteLiteralContent(v.ValueFormula),
                    QuoteLiteralContent(v.ValueInt), QuoteLiteralContent(v.ValueText), QuoteLiteralContent(v.ValueComment)))
                    .TrimEnd(',');

            // With no values the string is empty, so one placeholder tuple of empty text and zeros
            // is sent instead, and the procedure still receives a well-formed list.
            if (string.IsNullOrEmpty(sqlTupleString))
                sqlTupleString = "[('',0,'','0','','')]";

            var result = await _clusterConnector.ExecuteAsync(connectionCredentials,
                    "sx_pf_POST_ProductDataTableValues",
                    new
                    {
                        model.Context.Factory,
                        model.Context.ProductLine,
                        model.Context.Product,
                        Strategy = (int)model.Strategy,
                        ValueSeries = sqlTupleString
                    });

            return result;
        }

        /// <summary>
        /// Validates the target ID against the product list gathered once in CopyProducts, then
        /// runs the copy. The output-parameter array passed along has one slot, which is left null.
        /// </summary>
        private async Task<ExecuteSqlCommandResult> CopyProduct(ConnectionCredentials connectionCredentials, CopyProductModel model, IReadOnlyCollection<Product> existingProducts)
        {
            ValidateProductCreation(model.TargetProductID, existingProducts);

            var results = await _clusterConnector.ExecuteAsync(connectionCredentials,
                "sx_pf_COPY_Product",
                new
                {
                    model.SourceFactoryID,
                    model.SourceProductLineID,
                    model.SourceProductID,
                    model.TargetFactoryID,
                    model.TargetProductLineID,
                    model.TargetProductID,
                    model.TargetProductNameShort
                },
                new SqlCommandOutputParams[1]);

            return results;
        }

        /// <summary>
        /// Identifies the product by its own factory, line and product IDs only.
        /// </summary>
        private async Task<ExecuteSqlCommandResult> DeleteProduct(ConnectionCredentials connectionCredentials, Product product)
        {
            var executionResult = await _clusterConnector.ExecuteAsync(connectionCredentials,
                "sx_pf_DELETE_Product",
                new
                {
                    product.FactoryID,
                    product.ProductLineID,
                    product.ProductID
                });

            return executionResult;
        }

        /// <summary>
        /// Called before every copy and move. Throws RenlarelException when the ID fails the
        /// special-character check, or when it equals the ProductID of any existing product. The
        /// comparison is ordinal and case-sensitive, so "Prod1" and "prod1" count as different.
        /// </summary>
        private static void ValidateProductCreation(string productId, IReadOnlyCollection<Product> existingProducts)
        {
            if (productId.ContainsSpecialCharacters())
                throw new RenlarelException("Target Product ID contains special characters");

            if (existingProducts.Any(e => e.ProductID == productId))
                throw new RenlarelException($"Product with ID: \"{productId}\" already exist.");
        }
    }
}
