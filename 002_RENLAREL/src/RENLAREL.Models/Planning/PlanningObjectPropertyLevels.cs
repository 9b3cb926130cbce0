namespace RENLAREL.Models.Planning;

/// <summary>
/// Levels of planning object properties.
/// </summary>
public enum PlanningObjectPropertyLevels
{
    User = 0,
    System = 1,
    Client = 2
}
