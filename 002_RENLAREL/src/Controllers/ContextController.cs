namespace RENLAREL.Controllers;

using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Extensions;
using Models.Planning;
using Services;
using Services.Planning;
using Services.Planning.PDT;

/// <summary>
/// Server contexts.
/// </summary>
public class ContextController : RENLARELController
{
    private readonly IUserPreferenceService _userPreferenceService;
    private readonly IConfigurationService _configurationService;
    private readonly IFactoryService _factoryService;
    private readonly IProductLineService _productLineService;
    private readonly IProductService _productService;

    /// <summary>
    /// Initializes a new instance of the <see cref="ContextController"/> class.
    /// </summary>
    /// <param name="responseService">The <see cref="IResponseService"/>.</param>
    /// <param name="userPreferenceService">The <see cref="IUserPreferenceService"/>.</param>
    /// <param name="configurationService">The <see cref="IConfigurationService"/>.</param>
    /// <param name="factoryService">The <see cref="IFactoryService"/>.</param>
    /// <param name="productLineService">The <see cref="IProductLineService"/>.</param>
    /// <param name="productService">The <see cref="IProductService"/>.</param>
    public ContextController(
        IResponseService responseService,
        IUserPreferenceService userPreferenceService,
        IConfigurationService configurationService,
        IFactoryService factoryService,
        IProductLineService productLineService,
        IProductService productService)
        : base(responseService)
    {
        _userPreferenceService = userPreferenceService;
        _configurationService = configurationService;
        _factoryService = factoryService;
        _productLineService = productLineService;
        _productService = productService;
    }

    /// <summary>
    /// Gets the <see cref="Factory"/>, <see cref="ProductLine"/>, or <see cref="Product"/> relevant to the user's context.
    /// </summary>
    /// <param name="server">The server name.</param>
    /// <param name="cluster">The cluster name.</param>
    /// <param name="factory">The factory name.</param>
    /// <param name="productline">The product line name.</param>
    /// <param name="product">The product name.</param>
    /// <returns>The <see cref="Factory"/>, <see cref="ProductLine"/>, or <see cref="Product"/>.</returns>
    [HttpGet]
    [RequiresDatabaseAccessRight]
    public async Task<object?> Index([FromQuery] string server, string? cluster, string? factory, string? productline, string? product)
    {
        var connectionCredentials = GetConnectionCredentials(server, cluster);

        // The most specific non-empty name wins: product, then product line, then factory. The
        // less specific names are passed along as the parent context.
        if (!string.IsNullOrEmpty(product))
        {
            var productObject = await _productService.GetProduct(connectionCredentials, new Models.Planning.PlanningContext { Factory = factory, ProductLine = productline, Product = product }).ToData();
            // The object? return type lets the same action return either the data or a NotFound
            // result.
            return productObject is null ? NotFound() : productObject;
        }

        if (!string.IsNullOrEmpty(productline))
        {
            var productLineObject = await _productLineService.GetProductLine(connectionCredentials, factory, productline).ToData();
            return productLineObject is null ? NotFound() : productLineObject;
        }

        if (!string.IsNullOrEmpty(factory))
        {
            var factoryObject = await _factoryService.GetFactory(connectionCredentials, factory).ToData();
            return factoryObject is null ? NotFound() : factoryObject;
        }

        // Without a cluster, no database is queried and null is returned. By default ASP.NET Core
        // sends this as 204 No Content.
        if (string.IsNullOrEmpty(cluster))
        {
            return null;
        }

        var dbInfo = await _configurationService.GetDbInfo(connectionCredentials);

        // Inactive users get 400 instead of the ClusterName setting.
        return dbInfo.IsActiveUser ? await _userPreferenceService.GetTextSetting(connectionCredentials, "ClusterName", "<give me a name>") : BadRequest();
    }
}
