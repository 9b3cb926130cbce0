/*
 * Builds the planning navigation tree for one cluster from the flat rows returned by
 * planning.spGET_Tree, nesting them as cluster, factories, product lines and products. User
 * preferences supply the root label, the root icon and whether IDs are appended to labels. The
 * root's right comes from the user's cluster write right, and each lower node takes its right from
 * its own row. Node URLs nest as server/cluster/dataentry/factory/productLine/product. Empty image
 * names fall back to fixed default SVG paths.
 */
using RENLAREL.Extensions;
using RENLAREL.Models;
using RENLAREL.Models.Planning;
using System.Data;

namespace RENLAREL.Services;

public class TreeViewService : ITreeViewService
{
  /// <summary>
  /// A right equal to "write" in any letter case gets the write color; any other value gets the
  /// read color.
  /// </summary>
  private const string RightWriteColor = "#444";
  private const string RightReadColor = "grey";
  private const string PlanningClusterModeBasePath = "dataentry";
  private readonly IClusterConnector _clusterConnector;
  private readonly IUserPreferenceService _userPreferenceService;
  private readonly IUserService _userService;
  private readonly IIconService _iconService;

  public TreeViewService(IClusterConnector clusterConnector, IUserPreferenceService userPreferenceService, IUserService userService, IIconService iconService)
  {
    _clusterConnector = clusterConnector;
    _userPreferenceService = userPreferenceService;
    _iconService = iconService;
    _userService = userService;
  }

  /// <summary>
  /// A null search string is sent as an empty string. The wrapped stored-procedure result is
  /// returned without being unwrapped.
  /// </summary>
  public async Task<GetStoredProcedureResult<IReadOnlyCollection<PlanningTreeView>>> GetPlanningTreeView(ConnectionCredentials connectionCredentials, string searchString)
  {
    var res = await _clusterConnector.GetCollection<PlanningTreeView>(
      connectionCredentials,
      "planning.spGET_Tree",
      new
      {
        SearchString = searchString ?? string.Empty
      });
      
    return res;
  }

  public async Task<PlanningTreeViewNode> GetPlanningTreeViewNodes(ConnectionCredentials connectionCredentials, string searchString)
  {
    var server = connectionCredentials.ServerName;
    var cluster = connectionCredentials.ClusterName;
    // Settings are fetched before the tree rows; an empty icon preference selects the default
    // cluster icon below.
    var (clusterName, clusterIcon, idInTreeView) = await GetPlanningTreeViewSettings(connectionCredentials);

    string clusterIconPath = string.IsNullOrEmpty(clusterIcon) 
      ? "/assets/images/default-cluster-icon.svg" 
      : _iconService.GetIconPath(connectionCredentials, clusterIcon);

    var planningTreeView = await GetPlanningTreeView(connectionCredentials, searchString).ToData();

    var isWriteAll = await _userService.HasClusterWriteRight(connectionCredentials);

    // Only rows that carry a product line take part in the product line level. A factory whose
    // rows all lack one still gets a node from the full row set, but with no product line
    // children, although HasChildren is true.
    var factoriesLookup = planningTreeView.Where(n => !string.IsNullOrEmpty(n.ProductLineID))
      .ToLookup(n => n.FactoryID);
    
    // This lookup is keyed by product line ID alone, so the same ID used under two factories lands
    // in one group. The Where on FactoryID inside the tree splits them again. For example, with
    // rows F1/PL1/P1 and F2/PL1/P2, the PL1 node under F1 shows only P1.
    var productLinesLookup = planningTreeView.Where(n => !string.IsNullOrEmpty(n.ProductID))
      .ToLookup(n => n.ProductLineID);

    // Factories and product lines are grouped on all of their key columns, so one ID yields one
    // node only when its name, image and right agree on every row. Rights at each lower level must
    // be non-null, because they are lowercased for the color check. FileExists is true only when
    // the row value is exactly 1. With IdInTreeView on, an empty ClusterName and cluster C1, the
    // root text becomes " (C1)".
    return new PlanningTreeViewNode
    {
      Text = idInTreeView ? clusterName + " (" + cluster + ")" : clusterName,
      Id = cluster,
      HasChildren = true,
      DataUrlField = $"{server}/{cluster}/{PlanningClusterModeBasePath}",
      DataImageUrlField = clusterIconPath,
      FileExists = false,
      Expanded = false,
      Color = isWriteAll ? RightWriteColor : RightReadColor,
      Right = isWriteAll ? "Write" : "Read",
      Items = planningTreeView
        .GroupBy(n => new { n.FactoryID, n.FactoryNameShort, n.FactoryImageName, n.FactoryRight })
        .Select(factory => new PlanningTreeViewNode
        {
          Text = idInTreeView ? factory.Key.FactoryNameShort + " (" + factory.Key.FactoryID + ")" : factory.Key.FactoryNameShort,
          Id = factory.Key.FactoryID,
          HasChildren = true,
          DataUrlField = $"{server}/{cluster}/{PlanningClusterModeBasePath}/{factory.Key.FactoryID}",
          DataImageUrlField = String.IsNullOrEmpty(factory.Key.FactoryImageName) 
            ? "/assets/images/default-factory-icon.svg" 
            : _iconService.GetIconPath(connectionCredentials,factory.Key.FactoryImageName),
          FileExists = false,
          Expanded = false,
          Color = factory.Key.FactoryRight.ToLower() == "write" ? RightWriteColor : RightReadColor,
          Right = factory.Key.FactoryRight,
          Items = factoriesLookup.Get(factory.Key.FactoryID)
            .GroupBy(n => new { n.ProductLineID, n.ProductLineNameShort, n.ProductLineImageName, n.ProductLineRight })
            .Select(productLine => new PlanningTreeViewNode
            {
              Text = idInTreeView ? productLine.Key.ProductLineNameShort + " (" + productLine.Key.ProductLineID + ")" : productLine.Key.ProductLineNameShort,
              Id = productLine.Key.ProductLineID,
              FactoryID = factory.Key.FactoryID,
              Selected = false,
              DataUrlField = $"{server}/{cluster}/{PlanningClusterModeBasePath}/{factory.Key.FactoryID}/{productLine.Key.ProductLineID}",
              DataImageUrlField = String.IsNullOrEmpty(productLine.Key.ProductLineImageName) 
                ? "/assets/images/default-productline-icon.svg"
                : _iconService.GetIconPath(connectionCredentials, productLine.Key.ProductLineImageName),
              FileExists = false,
              Expanded = false,
              HasChildren = true,
              Right = productLine.Key.ProductLineRight,
              Color = productLine.Key.ProductLineRight.ToLower() == "write" ? RightWriteColor : RightReadColor,
              Items = productLinesLookup.Get(productLine.Key.ProductLineID)
                .Where(n => n.FactoryID == factory.Key.FactoryID)
                .Select(product => new PlanningTreeViewNode
                {
                  Text = idInTreeView ? product.ProductNameShort + " (" + product.ProductID + ")" : product.ProductNameShort,
                  NameShort = product.ProductNameShort,
                  Id = product.ProductID,
                  ProductLineID = productLine.Key.ProductLineID,
                  FactoryID = factory.Key.FactoryID,
                  Selected = false,
                  DataUrlField = $"{server}/{cluster}/{PlanningClusterModeBasePath}/{factory.Key.FactoryID}/{productLine.Key.ProductLineID}/{product.ProductID}",
                  DataImageUrlField = String.IsNullOrEmpty(product.ProductImageName) 
                    ? "/assets/images/default-table-icon.svg" 
                    : _iconService.GetIconPath(connectionCredentials, product.ProductImageName), 
                  FileExists = product.FileExists == 1,
                  Expanded = false,
                  HasChildren = false,
                  Right = product.ProductRight,
                  Color = product.ProductRight.ToLower() == "write" ? RightWriteColor : RightReadColor,
                  Template = product.ProductTemplate
                }).ToArray()
            }).ToArray()
        }).ToArray()
    };
  }

  /// <summary>
  /// The three preferences are read one after the other. The two text settings default to an empty
  /// string when unset.
  /// </summary>
  private async Task<(string, string, bool)> GetPlanningTreeViewSettings(ConnectionCredentials connectionCredentials)
  {
    string clusterName = await _userPreferenceService.GetTextSetting(connectionCredentials, "ClusterName", string.Empty);
    string clusterIcon = await _userPreferenceService.GetTextSetting(connectionCredentials, "PlanningPreferencesClusterIcon", string.Empty);
    bool idInTreeView = await _userPreferenceService.GetBooleanSetting(connectionCredentials, "IdInTreeView");

    return (clusterName, clusterIcon, idInTreeView);
  }
}
