namespace RENLAREL.Models.AppConfiguration;

/// <summary>
/// Whether a database is offered to users.
/// </summary>
public enum DatabaseVisibility
{
    Visible,
    Invisible,
    Static
}
