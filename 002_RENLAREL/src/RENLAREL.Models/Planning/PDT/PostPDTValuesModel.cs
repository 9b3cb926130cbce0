using RENLAREL.Models.Planning;
using RENLAREL.Models.Planning.Enum;

namespace RENLAREL.Models.Planning.PDT;

/// <summary>
/// Values to write into a product data table.
/// </summary>
public class PostPDTValuesModel
{
    public PlanningContext Context { get; set; }
    public List<ValueModel> Values { get; set; } = new();
    public PostPDTValuesStrategy Strategy { get; set; }
}
