namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// Level of a pipeline step log message (LogLevelCODE).
/// </summary>
public enum PipelineStepLogLevel
{
    PRINT,
    DEBUG,
    INFO,
    WARNING,
    ERROR,
    SKIPPED
}
