namespace RENLAREL.Models.Parameters;

/// <summary>
/// A global parameter and its values, of which the active ones are used.
/// </summary>
public class Parameter
{
    public string ParameterID { get; set; }
    public List<ParameterValue> Values { get; set; } = new();
}
