/*
 * Manages product lines in planning data by calling named stored procedures through the cluster
 * connector, with the caller's connection credentials passed into every public method. Create,
 * copy and move first run a shared validation. It checks the target ID's characters and looks the
 * ID up among the target factory's product lines. Layout load and send read full product line
 * records, replace only LayoutJSON and write the whole record back through PostProductLine.
 * GetProductLineData combines the product line, its products from the product service, and the
 * list values tied to its status and global attribute sources, each joined with display formats.
 */
using RENLAREL.Exceptions;
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.Lists;
using RENLAREL.Models.Planning.ProductLine;
using RENLAREL.Services.Planning.PDT;

namespace RENLAREL.Services.Planning
{
    /// <summary>
    /// Holds no state besides the two injected dependencies, so one instance can serve any factory
    /// or product line; each method receives the credentials and identifiers it needs per call.
    /// </summary>
    public class ProductLineService : IProductLineService
    {
        /// <summary>
        /// CreateProductLine sends this for every descriptive field except the ID, the long name
        /// and the default template. PostProductLine never uses it and sends real values or empty
        /// strings instead.
        /// </summary>
        private const string PreventOverrideFlagValue = "<#NV>";
        private const string ProductLineLayoutPreferences = "ProductLineLayoutPreferences";
        /// <summary>
        /// Runs every stored procedure in this class: Get and GetCollection map rows to typed
        /// models, GetDyn returns rows read by key, and ExecuteAsync runs the write procedures.
        /// </summary>
        private readonly IClusterConnector _clusterConnector;
        /// <summary>
        /// Used only by GetProductLineData to load the products of a product line.
        /// </summary>
        private readonly IProductService _productService;

        public ProductLineService(IClusterConnector clusterConnector, IProductService productService)
        {
            _clusterConnector = clusterConnector;
            _productService = productService;
        }

        /// <summary>
        /// Fetches one product line by factory and ID and returns the result unchanged, so callers
        /// decide how to treat an empty or failed result; the layout and data methods below build
        /// on it.
        /// </summary>
        public async Task<GetStoredProcedureResult<Models.Planning.ProductLine.ProductLine>> GetProductLine(ConnectionCredentials connectionCredentials, string factoryId, string productLineId)
        {
            var result = await _clusterConnector.Get<Models.Planning.ProductLine.ProductLine>(connectionCredentials, "sx_pf_GET_ProductLine", new
            {
                FactoryID = factoryId,
                ProductLineID = productLineId
            });

            return result;
        }

        /// <summary>
        /// Lists all product lines of one factory; ValidateProductLineCreation uses it to detect
        /// duplicate IDs and GetEditableProductLines filters it.
        /// </summary>
        public async Task<GetStoredProcedureResult<IReadOnlyCollection<Models.Planning.ProductLine.ProductLine>>> GetProductLines(ConnectionCredentials connectionCredentials, string factoryId)
        {
            var result = await _clusterConnector.GetCollection<Models.Planning.ProductLine.ProductLine>(connectionCredentials, "sx_pf_GET_ProductLines", new
            {
                FactoryID = factoryId
            });

            return result;
        }

        public async Task<GetStoredProcedureResult<IReadOnlyCollection<Models.Planning.ProductLine.ProductLine>>> GetEditableProductLines(ConnectionCredentials connectionCredentials, string factoryId)
        {
            // Keeps only entries whose Right is exactly "Write"; the comparison is case-sensitive,
            // so "write" or any other value is dropped.
            var result = await GetProductLines(connectionCredentials, factoryId)
                .Where(factory => factory.Right == "Write");

            return result;
        }

        /// <summary>
        /// Creates a product line after validation by calling the same sx_pf_POST_ProductLine
        /// procedure as PostProductLine, but fills only the ID and the long name with model data.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> CreateProductLine(ConnectionCredentials connectionCredentials, AddProductLineModel model)
        {
            // Validation must come first: it throws on an invalid or already used target ID, and
            // then no write procedure is called.
            await ValidateProductLineCreation(connectionCredentials, model.TargetFactoryID, model.TargetProductLineID);

            // Default template is the one field sent as an empty string rather than the constant;
            // the six other descriptive fields and all 50 global attribute source and alias
            // fields, numbered 1 to 25, get the constant.
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_POST_ProductLine", new
            {
                FactoryID = model.TargetFactoryID,
                ProductLineID = model.TargetProductLineID,
                ProductLine__NameLong = model.TargetProductLineName,
                ProductLine__NameShort = PreventOverrideFlagValue,
                ProductLine_Comment__User = PreventOverrideFlagValue,
                ProductLine_Comment__Dev = PreventOverrideFlagValue,
                ProductLine__Responsible_Person = PreventOverrideFlagValue,
                ProductLine__Image_Name = PreventOverrideFlagValue,
                ProductLine__Default_template = string.Empty,
                ProductLine__LayoutJSON = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource1 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias1 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource2 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias2 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource3 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias3 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource4 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias4 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource5 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias5 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource6 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias6 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource7 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias7 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource8 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias8 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource9 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias9 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource10 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias10 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource11 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias11 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource12 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias12 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource13 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias13 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource14 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias14 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource15 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias15 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource16 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias16 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource17 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias17 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource18 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias18 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource19 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias19 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource20 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias20 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource21 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias21 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource22 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias22 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource23 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias23 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource24 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias24 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeSource25 = PreventOverrideFlagValue,
                GlobalAttribute__AttributeAlias25 = PreventOverrideFlagValue,
            });

            return result;
        }

        /// <summary>
        /// Copies a source product line to a new target ID and name, possibly in another factory;
        /// only the target is validated, and the source IDs go to sx_pf_COPY_ProductLine as given.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> CopyProductLine(ConnectionCredentials connectionCredentials, AddProductLineModel model)
        {
            await ValidateProductLineCreation(connectionCredentials, model.TargetFactoryID, model.TargetProductLineID);

            var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_COPY_ProductLine", new
            {
                SourceFactoryID = model.SourceFactoryID,
                SourceProductLineID = model.SourceProductLineID,
                TargetFactoryID = model.TargetFactoryID,
                TargetProductLineID = model.TargetProductLineID,
                TargetProductLineName = model.TargetProductLineName
            });

            return result;
        }

        public async Task<ExecuteSqlCommandResult> MoveProductLine(ConnectionCredentials connectionCredentials, MoveProductLineModel model)
        {
            // The target must not already exist, so a move that keeps the same factory and ID is
            // rejected as a duplicate of itself.
            await ValidateProductLineCreation(connectionCredentials, model.TargetFactoryID, model.TargetProductLineID);

            // Unlike copy, no target name is sent, so naming the moved product line is left to the
            // procedure.
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_MOVE_ProductLine", new
            {
                SourceFactoryID = model.SourceFactoryID,
                SourceProductLineID = model.SourceProductLineID,
                TargetFactoryID = model.TargetFactoryID,
                TargetProductLineID = model.TargetProductLineID,
            });

            return result;
        }

        /// <summary>
        /// Deletes without any existence or rights check in this class; whatever
        /// sx_pf_DELETE_ProductLine reports comes back in the result.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> DeleteProductLine(ConnectionCredentials connectionCredentials, string factoryId, string productLineId)
        {
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_DELETE_ProductLine", new
            {
                FactoryID = factoryId,
                ProductLineID = productLineId
            });

            return result;
        }

        /// <summary>
        /// Writes a full product line record, sending every field, so any field left null on the
        /// model is stored as an empty string rather than left as it was. Callers that change one
        /// field, such as the layout methods, must load the complete record first.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> PostProductLine(ConnectionCredentials connectionCredentials, string factoryId, Models.Planning.ProductLine.ProductLine productLine)
        {
            // The factory comes from the factoryId argument, not from productLine, so the record
            // is written to whichever factory the caller names.
            var result = await _clusterConnector.ExecuteAsync(connectionCredentials, "sx_pf_POST_ProductLine", new
            {
                FactoryID = factoryId,
                ProductLineID = productLine.ProductLineID,

                ProductLine__NameLong = productLine.NameLong ?? string.Empty,
                ProductLine__NameShort = productLine.NameShort ?? string.Empty,

                ProductLine_Comment__User = productLine.CommentUser ?? string.Empty,
                ProductLine_Comment__Dev = productLine.CommentDev ?? string.Empty,
                ProductLine__Responsible_Person = productLine.ResponsiblePerson ?? string.Empty,
                ProductLine__Image_Name = productLine.ImageName ?? string.Empty,
                ProductLine__Default_template = productLine.DefaultTemplate ?? string.Empty,
                ProductLine__LayoutJSON = productLine.LayoutJSON ?? string.Empty,

                GlobalAttribute__AttributeSource1 = productLine.GlobalAttributeSource1 ?? string.Empty,
                GlobalAttribute__AttributeAlias1 = productLine.GlobalAttributeAlias1 ?? string.Empty,

                GlobalAttribute__AttributeSource2 = productLine.GlobalAttributeSource2 ?? string.Empty,
                GlobalAttribute__AttributeAlias2 = productLine.GlobalAttributeAlias2 ?? string.Empty,

                GlobalAttribute__AttributeSource3 = productLine.GlobalAttributeSource3 ?? string.Empty,
                GlobalAttribute__AttributeAlias3 = productLine.GlobalAttributeAlias3 ?? string.Empty,

                GlobalAttribute__AttributeSource4 = productLine.GlobalAttributeSource4 ?? string.Empty,
                GlobalAttribute__AttributeAlias4 = productLine.GlobalAttributeAlias4 ?? string.Empty,

                GlobalAttribute__AttributeSource5 = productLine.GlobalAttributeSource5 ?? string.Empty,
                GlobalAttribute__AttributeAlias5 = productLine.GlobalAttributeAlias5 ?? string.Empty,

                GlobalAttribute__AttributeSource6 = productLine.GlobalAttributeSource6 ?? string.Empty,
                GlobalAttribute__AttributeAlias6 = productLine.GlobalAttributeAlias6 ?? string.Empty,

                GlobalAttribute__AttributeSource7 = productLine.GlobalAttributeSource7 ?? string.Empty,
                GlobalAttribute__AttributeAlias7 = productLine.GlobalAttributeAlias7 ?? string.Empty,

                GlobalAttribute__AttributeSource8 = productLine.GlobalAttributeSource8 ?? string.Empty,
                GlobalAttribute__AttributeAlias8 = productLine.GlobalAttributeAlias8 ?? string.Empty,

                GlobalAttribute__AttributeSource9 = productLine.GlobalAttributeSource9 ?? string.Empty,
                GlobalAttribute__AttributeAlias9 = productLine.GlobalAttributeAlias9 ?? string.Empty,

                GlobalAttribute__AttributeSource10 = productLine.GlobalAttributeSource10 ?? string.Empty,
                GlobalAttribute__AttributeAlias10 = productLine.GlobalAttributeAlias10 ?? string.Empty,

                GlobalAttribute__AttributeSource11 = productLine.GlobalAttributeSource11 ?? string.Empty,
                GlobalAttribute__AttributeAlias11 = productLine.GlobalAttributeAlias11 ?? string.Empty,

                GlobalAttribute__AttributeSource12 = productLine.GlobalAttributeSource12 ?? string.Empty,
                GlobalAttribute__AttributeAlias12 = productLine.GlobalAttributeAlias12 ?? string.Empty,

                GlobalAttribute__AttributeSource13 = productLine.GlobalAttributeSource13 ?? string.Empty,
                GlobalAttribute__AttributeAlias13 = productLine.GlobalAttributeAlias13 ?? string.Empty,

                GlobalAttribute__AttributeSource14 = productLine.GlobalAttributeSource14 ?? string.Empty,
                GlobalAttribute__AttributeAlias14 = productLine.GlobalAttributeAlias14 ?? string.Empty,

                GlobalAttribute__AttributeSource15 = productLine.GlobalAttributeSource15 ?? string.Empty,
                GlobalAttribute__AttributeAlias15 = productLine.GlobalAttributeAlias15 ?? string.Empty,

                GlobalAttribute__AttributeSource16 = productLine.GlobalAttributeSource16 ?? string.Empty,
                GlobalAttribute__AttributeAlias16 = productLine.GlobalAttributeAlias16 ?? string.Empty,

                GlobalAttribute__AttributeSource17 = productLine.GlobalAttributeSource17 ?? string.Empty,
                GlobalAttribute__AttributeAlias17 = productLine.GlobalAttributeAlias17 ?? string.Empty,

                GlobalAttribute__AttributeSource18 = productLine.GlobalAttributeSource18 ?? string.Empty,
                GlobalAttribute__AttributeAlias18 = productLine.GlobalAttributeAlias18 ?? string.Empty,

                GlobalAttribute__AttributeSource19 = productLine.GlobalAttributeSource19 ?? string.Empty,
                GlobalAttribute__AttributeAlias19 = productLine.GlobalAttributeAlias19 ?? string.Empty,

                GlobalAttribute__AttributeSource20 = productLine.GlobalAttributeSource20 ?? string.Empty,
                GlobalAttribute__AttributeAlias20 = productLine.GlobalAttributeAlias20 ?? string.Empty,

                GlobalAttribute__AttributeSource21 = productLine.GlobalAttributeSource21 ?? string.Empty,
                GlobalAttribute__AttributeAlias21 = productLine.GlobalAttributeAlias21 ?? string.Empty,

                GlobalAttribute__AttributeSource22 = productLine.GlobalAttributeSource22 ?? string.Empty,
                GlobalAttribute__AttributeAlias22 = productLine.GlobalAttributeAlias22 ?? string.Empty,

                GlobalAttribute__AttributeSource23 = productLine.GlobalAttributeSource23 ?? string.Empty,
                GlobalAttribute__AttributeAlias23 = productLine.GlobalAttributeAlias23 ?? string.Empty,

                GlobalAttribute__AttributeSource24 = productLine.GlobalAttributeSource24 ?? string.Empty,
                GlobalAttribute__AttributeAlias24 = productLine.GlobalAttributeAlias24 ?? string.Empty,

                GlobalAttribute__AttributeSource25 = productLine.GlobalAttributeSource25 ?? string.Empty,
                GlobalAttribute__AttributeAlias25 = productLine.GlobalAttributeAlias25 ?? string.Empty
            });

            return result;
        }

        /// <summary>
        /// Copies the layout of the source node onto the target product line: it reads both
        /// records, overwrites only LayoutJSON and writes the whole target record back.
        /// </summary>
        public async Task<ExecuteSqlCommandResult> LoadProductLineLayout(ConnectionCredentials connectionCredentials, string factoryId, string productLineId, PlanningTreeViewNode sourceProductLine)
        {
            // The source is addressed by the node's FactoryID and Id; only its LayoutJSON is used.
            var sourceProductLineData = await GetProductLine(connectionCredentials, sourceProductLine.FactoryID, sourceProductLine.Id).ToData();
            var productLine = await GetProductLine(connectionCredentials, factoryId, productLineId).ToData();
            productLine.LayoutJSON = sourceProductLineData.LayoutJSON;

            // The write uses the FactoryID read back with the record rather than the factoryId
            // argument.
            var postResult = await PostProductLine(connectionCredentials, productLine.FactoryID, productLine);

            return postResult;
        }

        /// <summary>
        /// Pushes this product line's layout onto each target in turn and returns one result per
        /// target, in the order the targets were enumerated; an empty target list gives an empty
        /// collection and no writes.
        /// </summary>
        public async Task<IReadOnlyCollection<ExecuteSqlCommandResult>> SendProductLineLayout(ConnectionCredentials connectionCredentials, string factoryId,
            string productLineId, IEnumerable<PlanningTreeViewNode> targetProductLines)
        {
            var productLine = await GetProductLine(connectionCredentials, factoryId, productLineId).ToData();
            // Read once before the loop, so every target gets the same layout even if the source
            // changes while the loop runs.
            string sourceLayout = productLine.LayoutJSON;
            var executionResults = new List<ExecuteSqlCommandResult>();

            // Targets are processed one at a time; if an awaited call throws, the loop stops and
            // writes already made for earlier targets are not undone here.
            foreach (var targetProductLine in targetProductLines)
            {
                // Each target is reloaded in full so that PostProductLine resends its other fields
                // instead of blanking them.
                var existingTargetProductLine = await GetProductLine(connectionCredentials, targetProductLine.FactoryID, targetProductLine.Id).ToData();
                existingTargetProductLine.LayoutJSON = sourceLayout;

                var postResult = await PostProductLine(connectionCredentials, existingTargetProductLine.FactoryID, existingTargetProductLine);
                executionResults.Add(postResult);
            }

            return executionResults;
        }

        /// <summary>
        /// Gathers what a product line view needs in three sequential steps: the product line
        /// record, its products for a context built from the same IDs, and the list values with
        /// formats for its status and global attributes.
        /// </summary>
        public async Task<(IReadOnlyCollection<SqlResult>, ProductLineData)> GetProductLineData(ConnectionCredentials connectionCredentials, string factoryId, string productLineId)
        {
            var getProductLineResult = await GetProductLine(connectionCredentials, factoryId, productLineId);
            // Data is read directly rather than through ToData, and GetListValuesWithFormat later
            // reads the attribute sources from this object by reflection.
            var productLine = getProductLineResult.Data;
            var context = new PlanningContext
            {
                Factory = factoryId,
                ProductLine = productLineId
            };
            var getProductsResult = await _productService.GetProducts(connectionCredentials, context);
            var listValues = await GetListValuesWithFormat(connectionCredentials, productLine);
            // Only these two results are returned as executed procedures; the format and list
            // value queries made inside GetListValuesWithFormat are not included.
            var executedProcedures = new List<SqlResult>
            {
                getProductLineResult,
                getProductsResult
            };
            ProductLineData data = new ProductLineData
            {
                ProductLine = productLine,
                Products = getProductsResult.Data,
                ListValuesWithFormat = listValues
            };
            return (executedProcedures, data);
        }

        /// <summary>
        /// Shared guard for create, copy and move; the character check runs first, so an invalid ID
        /// fails without any database call.
        /// </summary>
        private async Task ValidateProductLineCreation(ConnectionCredentials connectionCredentials, string targetFactoryId, string targetProductLineId)
        {
            if (targetProductLineId.ContainsSpecialCharacters())
            {
                throw new RenlarelException("Target ProductLine ID contains special characters");
            }

            // Loads every product line in the target factory to look for the ID; the comparison is
            // ordinal and case-sensitive, so "PL1" and "pl1" count as different IDs here.
            var existingProductLines = await GetProductLines(connectionCredentials, targetFactoryId).ToData();
            if (existingProductLines.Any(e => e.ProductLineID == targetProductLineId))
            {
                throw new RenlarelException($"ProductLine with ID: \"{targetProductLineId}\" already exist.");
            }
        }

        /// <summary>
        /// Builds list value entries, each paired with display colors, for the Status list and for
        /// every list named by the product line's global attribute sources.
        /// </summary>
        private async Task<IReadOnlyCollection<ListValueWithFormat>> GetListValuesWithFormat(ConnectionCredentials connectionCredentials, Models.Planning.ProductLine.ProductLine productLine)
        {
            // Of these 41 names, only Status and GlobalAttribute1 to GlobalAttribute25 pass the
            // filter below; the other 15 are skipped.
            var properties = new[]
            {
                "FactoryID", "ProductLineID", "ProductID", "TimeType", "NameShort", "NameLong",
                "CommentUser", "CommentDev", "ResponsiblePerson", "ImageName", "Status",
                "Template", "TemplateVersion",
                "GlobalAttribute1", "GlobalAttribute2", "GlobalAttribute3", "GlobalAttribute4", "GlobalAttribute5",
                "GlobalAttribute6", "GlobalAttribute7", "GlobalAttribute8", "GlobalAttribute9", "GlobalAttribute10",
                "GlobalAttribute11", "GlobalAttribute12", "GlobalAttribute13", "GlobalAttribute14", "GlobalAttribute15",
                "GlobalAttribute16", "GlobalAttribute17", "GlobalAttribute18", "GlobalAttribute19", "GlobalAttribute20",
                "GlobalAttribute21", "GlobalAttribute22", "GlobalAttribute23", "GlobalAttribute24", "GlobalAttribute25",
                "Right", "ReadCommentMandatory", "WriteCommentMandatory"
            };
            // Formats are fetched once, before any list query, and then matched in memory for
            // every list value row.
            var formats = await _clusterConnector.GetDyn(connectionCredentials, "sx_pf_GET_Formats", new { })
                .ToData();
            var listValueFormats = new List<ListValueWithFormat>();

            foreach (var prop in properties)
            {
                string? listId;
                // Keeps Status and names containing GlobalAttribute; every other name continues
                // straight to the next one.
                if (!prop.Contains("GlobalAttribute") && prop != "Status")
                {
                    continue;
                }

                // In the other branch, GlobalAttribute12 for example becomes
                // GlobalAttributeSource12, and that property's value on the product line is the
                // list ID; a missing property or a null value gives null.
                if (prop == "Status")
                {
                    // Status always uses the fixed list sxStatus rather than a value taken from
                    // the product line.
                    listId = "sxStatus";
                }
                else
                {
                    // Convert GlobalAttributeX to GlobalAttributeSourceX
                    var propertyName = prop.Replace("Attribute", "AttributeSource");
                    // Use reflection to get property value from productLine
                    listId = productLine.GetType().GetProperty(propertyName)?.GetValue(productLine)?.ToString();
                }

                // Empty list IDs are skipped. The duplicate check compares against the ListID read
                // back from earlier rows, so a list is fetched once only when its rows carry that
                // ListID; a list that returned no rows is queried again if another attribute names
                // it.
                if (string.IsNullOrEmpty(listId) || listValueFormats.Any(val => val.ListID == listId))
                {
                    continue;
                }

                // One query per list that passes the checks above; each returned row becomes one
                // entry, in the order the procedure returns them.
                var listValues = await _clusterConnector.GetDyn(connectionCredentials, "sx_pf_GET_ListValues", new { ListID = listId }).ToData();
                foreach (var vals in listValues)
                {
                    // Get FormatID if available
                    string? formatID = vals.TryGetValue("FormatID", out object? formatValue) ? formatValue as string : null;
                    // Matches on FormatID as strings; when the row has no string FormatID,
                    // formatID is null and the first format whose FormatID key holds null or a
                    // non-string value is taken, if there is one.
                    var format = formats.FirstOrDefault(f => f.TryGetValue("FormatID", out object? fFormatID) && fFormatID as string == formatID);
                    
                    // ValueInt is taken only from a boxed long, so any other numeric type or a
                    // missing key gives 0. Colors are empty when no format matched or the key is
                    // missing, but null when the key holds a non-string.
                    listValueFormats.Add(new ListValueWithFormat
                    {
                        ListID = vals.TryGetValue("ListID", out object? listIDValue) ? listIDValue as string : null,
                        Datentyp = vals.TryGetValue("Datentyp", out object? datentypValue) ? datentypValue as string : null,
                        ValueText = vals.TryGetValue("ValueText", out object? valueTextValue) ? valueTextValue as string : null,
                        ValueInt = vals.TryGetValue("ValueInt", out object? valueIntValue) && valueIntValue is long valueIntLong ? valueIntLong : 0,
                        BackgroundColor = format != null && format.TryGetValue("BackgroundColor", out object? backgroundColorValue) ? backgroundColorValue as string : "",
                        FontColor = format != null && format.TryGetValue("FontColor", out object? fontColorValue) ? fontColorValue as string : ""
                    });
                }
            }

            // Entries follow the property order: the Status list first, then global attributes 1
            // to 25, and within each list the row order.
            return listValueFormats;
        }
    }
}
