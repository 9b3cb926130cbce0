using Newtonsoft.Json;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Validators;

namespace RENLAREL.Models.Integration.Pipelines;

/// <summary>
/// A step of a pipeline (system.spGET_PipelineSteps / spPOST_PipelineStep).
/// </summary>
public class PipelineStep
{
    public string PipelineID { get; set; }
    public string StepID { get; set; }
    public string StepName { get; set; }
    public string StepDescription { get; set; }
    public string StepDataSourceID { get; set; }
    public string ModuleID { get; set; }
    public string HandleID { get; set; }
    public string RunCondition { get; set; }
    public string RunConditionCODE { get; set; }
    public int OrderOfExecution { get; set; }
    public int? TimeExecutionLimit { get; set; }
    public bool Active { get; set; }
    public bool isSupported { get; set; } = true;
    public ValidationState ValidationState { get; set; }

    /// <summary>
    /// Companies the step runs for.
    /// </summary>
    public string[] StepCompanyIDs { get; set; } = Array.Empty<string>();

    /// <summary>
    /// <see cref="StepCompanyIDs"/> as stored in the database (JSON array).
    /// </summary>
    public string StepCompanyIDsJSON
    {
        get => JsonConvert.SerializeObject(this.StepCompanyIDs ?? Array.Empty<string>());
        set => this.StepCompanyIDs = string.IsNullOrEmpty(value) ? Array.Empty<string>() : JsonConvert.DeserializeObject<string[]>(value);
    }

    /// <summary>
    /// The details of the step; their type follows <see cref="IStepDetails.StepTypeCode"/>.
    /// </summary>
    [JsonConverter(typeof(StepDetailsJsonConverter))]
    public IStepDetails StepDetails { get; set; }

    /// <summary>
    /// <see cref="StepDetails"/> as stored in the database (JSON).
    /// </summary>
    public string StepDetailsJSON
    {
        get => this.StepDetails != null ? JsonConvert.SerializeObject(this.StepDetails) : null;
        set
        {
            if (!string.IsNullOrEmpty(value))
            {
                this.StepDetails = StepDetailsJsonConverter.Deserialize(value);
            }
        }
    }

    /// <summary>
    /// Prepares the details for writing: they go through their stored JSON form (<see cref="StepDetailsJSON"/>),
    /// so that what is written is exactly what is read back. The details hold no secrets of their own to encrypt.
    /// </summary>
    public void EncryptStepDetails()
    {
        this.StepDetailsJSON = this.StepDetails != null ? JsonConvert.SerializeObject(this.StepDetails) : null;
    }

    /// <summary>
    /// Completes the details after the step was read (they are parsed when <see cref="StepDetailsJSON"/> is set):
    /// a step stored without details gets <see cref="NotSupportedStepDetails"/>, so that it can be validated.
    /// </summary>
    public void DecryptStepDetails()
    {
        this.StepDetails ??= new NotSupportedStepDetails();
    }
}
