/*
 * Validates a pipeline step whose details describe a DATEV import, choosing the required fields
 * from the DatevSourceType string. The step-level validator casts StepDetails and hands it to the
 * details validator. The details validator receives the ValidationPayload so that the data source
 * can be checked against known IDs. Companies are checked every time the details validator runs,
 * and the other fields are checked only for their matching source type.
 */
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.DatevImportStepDetails;
using FluentValidation;

namespace RENLAREL.Validators.Integration.StepDetails
{
    public class DatevImportStepValidator : AbstractValidator<PipelineStep>
    {
        public DatevImportStepValidator(ValidationPayload payload)
        {
            // If StepDetails is some other type, the cast yields null. FluentValidation does not
            // run a child validator on a null property, so such steps pass this rule.
            RuleFor(step => step.StepDetails as DatevImportStepDetails).SetValidator(new DatevImportStepDetailsValidator(payload));
        }
    }

    public class DatevImportStepDetailsValidator : AbstractValidator<DatevImportStepDetails>
    {
        public DatevImportStepDetailsValidator(ValidationPayload payload)
        {
            RuleFor(details => details.SelectedCompanies)
                .NotEmpty()
                .WithName("Companies list");

            // Source types are compared case-sensitively. A value that matches none of the three
            // names leaves only the companies rule active.
            RuleFor(details => details.PathToFiles)
                .NotEmpty()
                .When(details => details.DatevSourceType == "LocaleFileSystem")
                .WithName("Path to files");

            RuleFor(details => details.StagingFolderPath)
                .NotEmpty()
                .When(details => details.DatevSourceType == "DatevDirect")
                .WithName("Staging folder path");

            RuleFor(details => details.KrExportPath)
                .NotEmpty()
                .When(details => details.DatevSourceType == "DatevDirect")
                .WithName("Path to KrExport");

            // The When applies to both NotEmpty and Must. A data source is therefore required, and
            // looked up in payload.DataSourceIds, only for AzureStorage when connection details
            // are present.
            RuleFor(details => details.DataSourceID)
                .NotEmpty()
                .Must(dataSourceId => payload.DataSourceIds.Contains(dataSourceId))
                .When(details => details.DatevSourceType == "AzureStorage" && details.AzureStorageConnectionDetails != null)
                .WithName("Data Source");

            RuleFor(details => details.AzureStorageConnectionDetails.AccessKey)
                .NotEmpty()
                .When(details => details.DatevSourceType == "AzureStorage" && details.AzureStorageConnectionDetails != null)
                .WithName("Azure Storage Access Key");

            RuleFor(details => details.AzureStorageConnectionDetails.StorageAccountName)
                .NotEmpty()
                .When(details => details.DatevSourceType == "AzureStorage" && details.AzureStorageConnectionDetails != null)
                .WithName("Storage Account Name");

            // With no WithName, errors from the container and share rules use FluentValidation's
            // default display name for the property.
            RuleFor(details => details.AzureStorageConnectionDetails.ContainerName)
                .NotEmpty()
                .When(details => details.DatevSourceType == "AzureStorage" && details.AzureStorageConnectionDetails != null && details.AzureStorageConnectionDetails.AzureStorageType == "BlobStorage");

            RuleFor(details => details.AzureStorageConnectionDetails.ShareName)
                .NotEmpty()
                .When(details => details.DatevSourceType == "AzureStorage" && details.AzureStorageConnectionDetails != null && details.AzureStorageConnectionDetails.AzureStorageType == "FileStorage");
        }
    }
}
