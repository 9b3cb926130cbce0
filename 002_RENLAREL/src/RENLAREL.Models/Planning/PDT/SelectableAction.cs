namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// An action as offered in the action menu.
/// </summary>
public class SelectableAction
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Label { get; set; }
    public string Description { get; set; }
    public bool ReloadDetailsAfterAction { get; set; }
    public bool ReloadTreeAfterAction { get; set; }
    public bool SaveAfterAction { get; set; }
}
