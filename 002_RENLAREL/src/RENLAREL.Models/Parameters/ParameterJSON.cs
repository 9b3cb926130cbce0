namespace RENLAREL.Models.Parameters;

/// <summary>
/// Active values of parameters by parameter ID.
/// </summary>
public class ParameterJSON : Dictionary<string, object[]>
{
}
