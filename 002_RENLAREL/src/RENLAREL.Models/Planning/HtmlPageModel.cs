namespace RENLAREL.Models.Planning;

/// <summary>
/// An HTML page to store.
/// </summary>
public class HtmlPageModel
{
    public string content { get; set; }
}
