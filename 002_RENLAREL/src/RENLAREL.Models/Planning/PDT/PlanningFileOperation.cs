namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// What to do with a planning file.
/// </summary>
public enum PlanningFileOperation
{
    Move,
    Copy
}
