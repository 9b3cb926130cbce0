namespace RENLAREL.Models.Integration.StepDetails;

/// <summary>
/// Planning Object Import step details
/// </summary>
public class PlanningObjectImportStepDetails : IStepDetails
{
    /// <summary>
    /// The step type code is fixed here and must stay equal to the key used when registering this
    /// step's processor and deserializer.
    /// </summary>
    public PlanningObjectImportStepDetails()
    {
        StepTypeCode = "PlanningObjectImport";
    }

    /// <summary>
    /// This value should contains a unique Key, which will be further used by
    /// the <see cref="StepProcessorHelper.RegisterStepProcessor"/> and <see cref="StepProcessorHelper.RegisterPackageDetailsDeserializer"/>
    /// </summary>
    public string StepTypeCode { get; set; }

    /// <summary>
    /// Path to the JSON file with <see cref="Originator"/> postings.
    /// </summary>
    public string FilePath { get; set; }

    /// <summary>
    /// Cluster name associated with a list of postings to be send during this step.
    /// </summary>
    public string Cluster { get; set; }

    /// <summary>
    /// Factory name to use in place of a possibly 'missing' factory
    /// </summary>
    public string Factory { get; set; }

    /// <summary>
    /// Product line name to use in place of a possibly 'missing' product line
    /// </summary>
    public string ProductLine { get; set; }

    /// <summary>
    /// Product name to use in place of a possibly 'missing' product
    /// </summary>
    public string Product { get; set; }
}
