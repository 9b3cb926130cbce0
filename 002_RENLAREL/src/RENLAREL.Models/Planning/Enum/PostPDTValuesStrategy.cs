namespace RENLAREL.Models.Planning.Enum;

/// <summary>
/// How posted values replace the stored ones (passed as int to sx_pf_POST_ProductDataTableValues).
/// </summary>
public enum PostPDTValuesStrategy
{
    NonIncremental,
    Incremental
}
