/*
 * Converts loosely typed values to booleans, and marks every writable DateTime and DateTime?
 * property of an object as UTC.
 */
namespace RENLAREL.Extensions;

public static class ObjectExtensions
{
    public static bool ToBoolOrDefault(this object obj, bool defaultValue)
    {
        try
        {
            if (obj != null)
            {
                // Matching is case-insensitive on the ToString text, so "Y" gives true and "No"
                // gives false. Any other text goes to bool.Parse; a parse failure or a null object
                // yields defaultValue through the empty catch.
                switch (obj.ToString()?.ToLower())
                {
                    case "yes":
                    case "true":
                    case "ok":
                    case "y":
                        return true;
                    case "no":
                    case "false":
                    case "n":
                        return false;
                    default:
                        return bool.Parse(obj.ToString()!);
                }
            }
        }
        catch
        {
            // do nothing
        }

        return defaultValue;
    }

    public static void SetDateTimeKindToUtc(this object obj)
    {
        var properties = obj.GetType().GetProperties()
            .Where(p => p.CanWrite);

        foreach (var prop in properties)
        {
            var type = prop.PropertyType;

            if (type == typeof(DateTime))
            {
                var value = (DateTime)prop.GetValue(obj, null);
                // SpecifyKind only relabels the kind without converting the clock value, so 10:00
                // Local stays 10:00 but is marked Utc.
                var date = DateTime.SpecifyKind(value, DateTimeKind.Utc);
                prop.SetValue(obj, date, null);
            }
            else if (type == typeof(DateTime?))
            {
                var value = (DateTime?)prop.GetValue(obj, null);
                // Null nullable dates are left untouched.
                if (value.HasValue)
                {
                    var date = DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
                    prop.SetValue(obj, date, null);
                }
            }
        }
    }
}
