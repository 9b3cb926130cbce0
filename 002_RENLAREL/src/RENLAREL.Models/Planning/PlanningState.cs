namespace RENLAREL.Models.Planning;

/// <summary>
/// Levels of the planning hierarchy (the names an action context's level takes).
/// </summary>
public enum PlanningState
{
    Cluster,
    Factory,
    ProductLine,
    Product
}
