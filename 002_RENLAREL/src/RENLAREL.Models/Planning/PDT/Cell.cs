using Newtonsoft.Json;

namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// A cell of a sheet: value, formula and appearance (unset values are not sent).
/// </summary>
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class Cell
{
    public dynamic Value { get; set; }
    public string Formula { get; set; }
    public string Comment { get; set; }
    public string Format { get; set; }
    public string Color { get; set; }
    public string Background { get; set; }
    public string TextAlign { get; set; }
    public string VerticalAlign { get; set; }
    public string Link { get; set; }
    public string Command { get; set; }
    public string Editor { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    public bool? Enable { get; set; }
    public int? Scale { get; set; }
    public CellValidation Validation { get; set; }
    public CellBorder BorderTop { get; set; }
    public CellBorder BorderBottom { get; set; }
    public CellBorder BorderLeft { get; set; }
    public CellBorder BorderRight { get; set; }
}
