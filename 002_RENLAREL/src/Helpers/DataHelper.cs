/*
 * Fills each null or DBNull field of the first row, in place, with the first non-null value any
 * row holds for that key, then returns that same row.
 */
namespace RENLAREL.Helpers;

public static class DataHelper
{
    public static IDictionary<string, object> GetFirstNonNullValueForEachFieldInDataSet(List<IDictionary<string, object>> data)
    {
        var result = data[0];
        var keys = result.Keys.ToList();

        try
        {
            var nullValues = result.Values.Any(value => IsNullOrDBNull(value));

            if (nullValues)
            {
                foreach (var key in keys)
                {
                    if (IsNullOrDBNull(result[key]))
                    {
                        // Rows are scanned in order, the first included; for example, rows {a:
                        // null} and {a: 5} give a = 5, and a field null in every row stays null.
                        var nonNullValue = data
                            .Select(d => d[key])
                            .FirstOrDefault(x => !IsNullOrDBNull(x));

                        result[key] = nonNullValue;
                    }
                }
            }
        }
        catch
        {
            result = data[0];
        }

        return result;
    }

    internal static bool IsNullOrDBNull(object value)
    {
        return value is DBNull || value == null;
    }
}
