namespace RENLAREL.Models.Integration;

/// <summary>
/// Constant columns added in front of the columns of a data reader: name, type and value.
/// </summary>
public class CustomColumns : Dictionary<string, (Type, object)>
{
    /// <summary>
    /// Name of the column at the given position.
    /// </summary>
    public string GetKey(int index)
    {
        return this.Keys.ElementAt(index);
    }
}
