namespace RENLAREL.Models.Parameters;

/// <summary>
/// The SQL a procedure step runs, as text.
/// </summary>
public class ResultingCommand
{
    public string Code { get; set; }
}
