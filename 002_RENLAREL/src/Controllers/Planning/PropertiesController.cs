/*
 * Provides HTTP endpoints that list, add, update and delete properties at four nested levels:
 * cluster, factory, product line and product. Each action builds connection credentials from the
 * server and cluster route values through the inherited GetConnectionCredentials, then passes them
 * and the route ids to the matching IPropertiesService method. Route depth picks the level, and
 * delete routes add one more segment for the property id. Reads need a read right and changes need
 * a write right on the level, but product endpoints check the product-line right.
 */
using Microsoft.AspNetCore.Mvc;
using RENLAREL.Attributes.Authorize;
using RENLAREL.Models.Planning;
using RENLAREL.Models.Users;
using RENLAREL.Services;
using RENLAREL.Services.Planning;

namespace RENLAREL.Controllers.Planning;

/// <summary>
/// Passes the response service up to the base controller and keeps only the properties service
/// itself.
/// </summary>
public class PropertiesController : RENLARELController
{
    /// <summary>
    /// Injected properties service that every action calls; the controller keeps no other state
    /// between requests.
    /// </summary>
    private readonly IPropertiesService _propertiesService;

    public PropertiesController(IPropertiesService propertiesService, IResponseService responseService) : base(responseService)
    {
        _propertiesService = propertiesService;
    }

	/// <summary>
	/// The optional level query value is forwarded unchanged, including null when the query string
	/// omits it.
	/// </summary>
	[HttpGet]
	[RequiresPlanningReadRight(UserPlanningRights.CLUSTER)]
	[Route("{server}/{cluster}")]
	public async Task<IEnumerable<PlanningObjectProperty>> GetClusterProperties(string server, string cluster, [FromQuery] PlanningObjectPropertyLevels? level = null)
	{
		// Credentials depend only on server and cluster, so every level below reuses the same
		// connection lookup.
		var credentials = GetConnectionCredentials(server, cluster);
		var result = await _propertiesService.GetClusterProperties(credentials, level);
		return result;
	}

	[HttpPost]
	[RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
	[Route("{server}/{cluster}")]
	public async Task<IActionResult> PostClusterProperty(string server, string cluster, [FromBody] PlanningObjectProperty property)
	{
		// A null body returns 400 before credentials are resolved or the service is called.
		if (property == null)
		{
			return BadRequest();
		}
		var credentials = GetConnectionCredentials(server, cluster);
		await _propertiesService.PostClusterProperty(credentials, property);
		// Responds with the same object the client sent, not a value read back from the service.
		return Ok(property);
	}

	[HttpPatch]
	[RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
	[Route("{server}/{cluster}")]
	public async Task<ActionResult<IEnumerable<PlanningObjectProperty>>> UpdateClusterProperties(string server, string cluster, PlanningObjectProperty[] models)
	{
		// Only null is rejected here; an empty array passes the check and is handed to the service
		// as is.
		var clusterProperties = models;
		if (clusterProperties == null)
		{
			return BadRequest();
		}
		var credentials = GetConnectionCredentials(server, cluster);
		await _propertiesService.UpdateClusterProperties(credentials, clusterProperties);
		// Echoes the submitted array after the service task completes; if the service throws, the
		// exception propagates and no 200 is sent.
		return Ok(clusterProperties);
	}

	/// <summary>
	/// This route has three segments, like the factory GET, POST and PATCH routes; only the DELETE
	/// verb tells them apart.
	/// </summary>
	[HttpDelete]
	[RequiresPlanningWriteRight(UserPlanningRights.CLUSTER)]
	[Route("{server}/{cluster}/{propertyID}")]
	public async Task<IActionResult> DeleteClusterProperty(string server, string cluster, string propertyID)
	{
		var credentials = GetConnectionCredentials(server, cluster);
		await _propertiesService.DeleteClusterProperty(credentials, propertyID);
		// Returns 204 whenever the service call completes without throwing, whether or not
		// anything was deleted.
		return NoContent();
	}

	// FACTORY

	[HttpGet]
	[RequiresPlanningReadRight(UserPlanningRights.FACTORY)]
	[Route("{server}/{cluster}/{factoryId}")]
	public async Task<IEnumerable<PlanningObjectProperty>> GetFactoryProperties(string server, string cluster, string factoryId, [FromQuery] PlanningObjectPropertyLevels? level = null)
	{
		var credentials = GetConnectionCredentials(server, cluster);
		// The factory id goes to the service as a raw route string; this action neither checks nor
		// parses it.
		var result = await _propertiesService.GetFactoryProperties(credentials, factoryId, level);
		return result;
	}

	[HttpPost]
	[RequiresPlanningWriteRight(UserPlanningRights.FACTORY)]
	[Route("{server}/{cluster}/{factoryId}")]
	public async Task<IActionResult> PostFactoryProperty(string server, string cluster, string factoryId, [FromBody] PlanningObjectProperty property)
	{
		// Same null guard as the cluster POST, so an empty body never reaches the service.
		if (property == null)
		{
			return BadRequest();
		}
		var credentials = GetConnectionCredentials(server, cluster);
		await _propertiesService.PostFactoryProperty(credentials, factoryId, property);
		return Ok(property);
	}

	[HttpPatch]
	[RequiresPlanningWriteRight(UserPlanningRights.FACTORY)]
	[Route("{server}/{cluster}/{factoryId}")]
	public async Task<ActionResult<IEnumerable<PlanningObjectProperty>>> UpdateFactoryProperties(string server, string cluster, string factoryId, PlanningObjectProperty[] models)
	{
		var factoryProperties = models;
		if (factoryProperties == null)
		{
			return BadRequest();
		}
		var credentials = GetConnectionCredentials(server, cluster);
		await _propertiesService.UpdateFactoryProperties(credentials, factoryId, factoryProperties);
		return Ok(factoryProperties);
	}

	/// <summary>
	/// Four segments, the same count as the product-line routes; the DELETE verb selects this
	/// action.
	/// </summary>
	[HttpDelete]
	[RequiresPlanningWriteRight(UserPlanningRights.FACTORY)]
	[Route("{server}/{cluster}/{factoryId}/{propertyID}")]
	public async Task<IActionResult> DeleteFactoryProperty(string server, string cluster, string factoryId, string propertyID)
	{
		// Credentials still come only from server and cluster; the factory id travels separately
		// to the service.
		var credentials = GetConnectionCredentials(server, cluster);
		await _propertiesService.DeleteFactoryProperty(credentials, factoryId, propertyID);
		return NoContent();
	}

	// PRODUCTLINE

	[HttpGet]
	[RequiresPlanningReadRight(UserPlanningRights.PRODUCTLINE)]
	[Route("{server}/{cluster}/{factoryId}/{productLineId}")]
	public async Task<IEnumerable<PlanningObjectProperty>> GetProductLineProperties(string server, string cluster, string factoryId, string productLineId, [FromQuery] PlanningObjectPropertyLevels? level = null)
	{
		var credentials = GetConnectionCredentials(server, cluster);
		// Both parent ids come from the route, so the service gets the full path down to the
		// product line.
		var result = await _propertiesService.GetProductLineProperties(credentials, factoryId, productLineId, level);
		return result;
	}

	[HttpPost]
	[RequiresPlanningWriteRight(UserPlanningRights.PRODUCTLINE)]
	[Route("{server}/{cluster}/{factoryId}/{productLineId}")]
	public async Task<IActionResult> PostProductLineProperty(string server, string cluster, string factoryId, string productLineId, [FromBody] PlanningObjectProperty property)
	{
		// A null body returns 400 before any service call, as at the other levels.
		if (property == null)
		{
			return BadRequest();
		}
		var credentials = GetConnectionCredentials(server, cluster);
		await _propertiesService.PostProductLineProperty(credentials, factoryId, productLineId, property);
		return Ok(property);
	}

	[HttpPatch]
	[RequiresPlanningWriteRight(UserPlanningRights.PRODUCTLINE)]
	[Route("{server}/{cluster}/{factoryId}/{productLineId}")]
	public async Task<ActionResult<IEnumerable<PlanningObjectProperty>>> UpdateProductLineProperties(string server, string cluster, string factoryId, string productLineId, PlanningObjectProperty[] models)
	{
		var productLineProperties = models;
		// An empty array is not rejected, only null.
		if (productLineProperties == null)
		{
			return BadRequest();
		}
		var credentials = GetConnectionCredentials(server, cluster);
		await _propertiesService.UpdateProductLineProperties(credentials, factoryId, productLineId, productLineProperties);
		return Ok(productLineProperties);
	}

	/// <summary>
	/// Five segments, matching the product routes; the verb keeps this delete apart from them.
	/// </summary>
	[HttpDelete]
	[RequiresPlanningWriteRight(UserPlanningRights.PRODUCTLINE)]
	[Route("{server}/{cluster}/{factoryId}/{productLineId}/{propertyID}")]
	public async Task<IActionResult> DeleteProductLineProperty(string server, string cluster, string factoryId, string productLineId, string propertyID)
	{
		var credentials = GetConnectionCredentials(server, cluster);
		await _propertiesService.DeleteProductLineProperty(credentials, factoryId, productLineId, propertyID);
		return NoContent();
	}

	// PRODUCT

	[HttpGet]
	[RequiresPlanningReadRight(UserPlanningRights.PRODUCTLINE)]
	[Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}")]
	public async Task<IEnumerable<PlanningObjectProperty>> GetProductProperties(string server, string cluster, string factoryId, string productLineId, string productId, [FromQuery] PlanningObjectPropertyLevels? level = null)
	{
		// Product reads are gated by the product-line read right, so any caller who can read a
		// product line can also read its products' properties.
		var credentials = GetConnectionCredentials(server, cluster);
		var result = await _propertiesService.GetProductProperties(credentials, factoryId, productLineId, productId, level);
		return result;
	}

	[HttpPost]
	[RequiresPlanningWriteRight(UserPlanningRights.PRODUCTLINE)]
	[Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}")]
	public async Task<IActionResult> PostProductProperty(string server, string cluster, string factoryId, string productLineId, string productId, [FromBody] PlanningObjectProperty property)
	{
		// A null body returns 400 before credentials are built.
		if (property == null)
		{
			return BadRequest();
		}
		var credentials = GetConnectionCredentials(server, cluster);
		// Passes the full chain of factory, product-line and product ids so the service can
		// address the product under its parents.
		await _propertiesService.PostProductProperty(credentials, factoryId, productLineId, productId, property);
		return Ok(property);
	}

	[HttpPatch]
	[RequiresPlanningWriteRight(UserPlanningRights.PRODUCTLINE)]
	[Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}")]
	public async Task<ActionResult<IEnumerable<PlanningObjectProperty>>> UpdateProductProperties(string server, string cluster, string factoryId, string productLineId, string productId, PlanningObjectProperty[] models)
	{
		// Only null is rejected; an empty array still reaches the service.
		var productProperties = models;
		if (productProperties == null)
		{
			return BadRequest();
		}
		var credentials = GetConnectionCredentials(server, cluster);
		// Product updates are gated by the product-line write right declared on this action, not
		// by a product-specific right.
		await _propertiesService.UpdateProductProperties(credentials, factoryId, productLineId, productId, productProperties);
		return Ok(productProperties);
	}

	/// <summary>
	/// The deepest route, at six segments, which no GET, POST or PATCH route in this controller
	/// shares.
	/// </summary>
	[HttpDelete]
	[RequiresPlanningWriteRight(UserPlanningRights.PRODUCTLINE)]
	[Route("{server}/{cluster}/{factoryId}/{productLineId}/{productId}/{propertyID}")]
	public async Task<IActionResult> DeleteProductProperty(string server, string cluster, string factoryId, string productLineId, string productId, string propertyID)
	{
		var credentials = GetConnectionCredentials(server, cluster);
		await _propertiesService.DeleteProductProperty(credentials, factoryId, productLineId, productId, propertyID);
		// Returns 204 once the service task completes; a failure in the service propagates as an
		// exception instead.
		return NoContent();
	}
}
