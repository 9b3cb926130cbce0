namespace RENLAREL.Models.Parameters;

/// <summary>
/// A value of a global parameter.
/// </summary>
public class ParameterValue
{
    public object Value { get; set; }
    public bool Active { get; set; }
}
