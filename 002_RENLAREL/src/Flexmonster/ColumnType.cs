namespace RENLAREL.Flexmonster;

/// <summary>
/// Type of a pivot data column, written as Flexmonster names it (see <see cref="JsonConverters.ColumnTypeJsonConverter"/>).
/// </summary>
public enum ColumnType
{
    String,
    Number,
    Date,
    DateTime,
    Time
}
