namespace RENLAREL.Models.ImportExport;

/// <summary>
/// Kinds of planning objects that can be exported.
/// </summary>
public enum PlanningObjectTypes
{
    Factory,
    ProductLine,
    Product
}
