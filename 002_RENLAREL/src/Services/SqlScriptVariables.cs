namespace RENLAREL.Services;

/// <summary>
/// The variables that a connector query may contain, with their values for one run;
/// <see cref="IMsSqlService.ApplyVariablesToSqlScript"/> replaces each key by its value.
/// </summary>
public class SqlScriptVariables : Dictionary<string, string>
{
    public const string Company = "#COMPANY#";
    public const string DataSourceId = "#DATASOURCEID#";
    public const string ExecutionId = "#EXECUTIONID#";
    public const string PeriodYearStart = "#PERIODYEARSTART#";
    public const string PeriodMonthStart = "#PERIODMONTHSTART#";
    public const string PeriodYearEnd = "#PERIODYEAREND#";
    public const string PeriodMonthEnd = "#PERIODMONTHEND#";

    public SqlScriptVariables(string company, string dataSourceId, long executionId,
        string periodYearStart, string periodMonthStart, string periodYearEnd, string periodMonthEnd)
        : base(StringComparer.Ordinal)
    {
        this[Company] = company ?? string.Empty;
        this[DataSourceId] = dataSourceId ?? string.Empty;
        this[ExecutionId] = executionId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        this[PeriodYearStart] = periodYearStart ?? string.Empty;
        this[PeriodMonthStart] = periodMonthStart ?? string.Empty;
        this[PeriodYearEnd] = periodYearEnd ?? string.Empty;
        this[PeriodMonthEnd] = periodMonthEnd ?? string.Empty;
    }
}
