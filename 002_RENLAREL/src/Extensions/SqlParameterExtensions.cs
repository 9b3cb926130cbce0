using Microsoft.Data.SqlClient;
using System.Data;

namespace RENLAREL.Extensions;

/// <summary>
/// <see cref="SqlParameterExtensions"/> is a extension class for <see cref="SqlParameter"/> objects.
/// It provides methods for working with SQL parameters, such as obtaining the SQL parameter value string.
/// </summary>
public static class SqlParameterExtensions
{
    /// <summary>
    /// Gets the SQL parameter string representing a parameter value.
    /// </summary>
    /// <param name="sqlParameter">The SQL parameter.</param>
    /// <returns>The SQL parameter string.</returns>
    public static string ParameterValueForSql(this SqlParameter sqlParameter)
    {
        // Pure output parameters are rendered as null. InputOutput and ReturnValue become the
        // parameter name followed by OUTPUT.
        if (sqlParameter.Direction == ParameterDirection.Output)
        {
            return "null";
        }

        if (sqlParameter.Direction != ParameterDirection.Input)
        {
            return sqlParameter.ParameterName + " OUTPUT";
        }

        // Single quotes are doubled inside literals: O'Brien as NVarChar gives N'O''Brien'. Bit
        // maps to 1 or 0 through ToBoolOrDefault.
        return sqlParameter.SqlDbType switch
        {
            SqlDbType.NVarChar => "N'" + sqlParameter.Value.ToString().Replace("'", "''") + "'",

            SqlDbType.Char
            or SqlDbType.DateTime
            or SqlDbType.NChar
            or SqlDbType.NText
            or SqlDbType.Text
            or SqlDbType.VarChar
            or SqlDbType.Xml
            or SqlDbType.Date
            or SqlDbType.Time
            or SqlDbType.DateTime2
            or SqlDbType.UniqueIdentifier
            or SqlDbType.DateTimeOffset => "'" + sqlParameter.Value.ToString().Replace("'", "''") + "'",

            SqlDbType.Bit => sqlParameter.Value.ToBoolOrDefault(false) ? "1" : "0",

            _ => sqlParameter.Value.ToString().Replace("'", "''"),
        };
    }
}
