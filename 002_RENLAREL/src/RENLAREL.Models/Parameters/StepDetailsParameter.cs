namespace RENLAREL.Models.Parameters;

/// <summary>
/// A parameter of a pipeline step; a value starting with the global parameter prefix refers to a global parameter.
/// </summary>
public class StepDetailsParameter
{
    public string Name { get; set; }
    public string Value { get; set; }

    /// <summary>
    /// "numeric" or a text type.
    /// </summary>
    public string Type { get; set; }
}
