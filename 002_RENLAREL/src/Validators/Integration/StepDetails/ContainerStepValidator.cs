/*
 * Validates container pipeline steps in two layers: the step validator casts the step's details to
 * container details and passes them to the details validator. That validator checks the nested
 * container configuration, authentication and target storage fields for presence, size ranges and
 * Azure naming rules, using the shared resource name checks and their error messages. It also
 * checks the storage data source against the IDs supplied in the payload.
 */
using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.ContainerStepDetails;
using RENLAREL.Validators.Azure;

namespace RENLAREL.Validators.Integration.StepDetails
{
    public class ContainerStepValidator : AbstractValidator<PipelineStep>
    {
        public ContainerStepValidator(ValidationPayload payload)
        {
            RuleFor(step => step.StepDetails as ContainerStepDetails)
                .SetValidator(new ContainerStepDetailsValidator(payload));
        }
    }

    public class ContainerStepDetailsValidator : AbstractValidator<ContainerStepDetails>
    {
        public ContainerStepDetailsValidator(ValidationPayload payload)
        {
            RuleFor(details => details.ResourceGroupName)
                .NotEmpty()
                .WithName("Resource Group Name");

            RuleFor(details => details.ContainerConfig.AzureContainerRegistryServer)
                .NotEmpty()
                .WithName("Azure Container Registry Server Url");

            RuleFor(details => details.ContainerConfig.ImageName)
                .NotEmpty()
                .WithName("Image Name");

            // WithName sets the display name for the whole rule, while WithMessage replaces only
            // the message of the naming check just before it.
            RuleFor(details => details.ContainerConfig.ContainerGroupName)
                .NotEmpty()
                .WithName("Container Group Name")
                .Must(AzureResourceNameValidator.IsValidContainerGroupName)
                .WithMessage(AzureResourceNameValidator.GetErrorMessage("Container Group Name"));

            RuleFor(details => details.ContainerConfig.ContainerName)
                .NotEmpty()
                .WithName("Container Name")
                .Must(AzureResourceNameValidator.IsValidContainerName)
                .WithMessage(AzureResourceNameValidator.GetErrorMessage("Container Name"));

            // Processors and memory both accept 1 to 4 inclusive. For example, 5 fails the upper
            // bound, and 0 fails NotEmpty, because it is the numeric default, as well as the lower
            // bound.
            RuleFor(details => details.ContainerConfig.NumberOfProcessors)
                .NotEmpty()
                .GreaterThanOrEqualTo(1)
                .LessThanOrEqualTo(4)
                .WithName("Number of Processors");

            RuleFor(details => details.ContainerConfig.MemoryInGB)
                .NotEmpty()
                .GreaterThanOrEqualTo(1)
                .LessThanOrEqualTo(4)
                .WithName("Memory in GB");

            RuleFor(details => details.ContainerConfig.StartupCommand)
                .NotEmpty()
                .WithName("Startup Command");

            RuleFor(details => details.Authentication.ManagedIdentityName)
                .NotEmpty()
                .WithName("Managed Identity Name");

            // The payload's list is read when validation runs. With its default empty ID list, any
            // non-empty data source ID fails the Must check.
            RuleFor(details => details.TargetStorage.AzureStorageDataSourceId)
                .NotEmpty()
                .Must(dataSourceId => payload.DataSourceIds.Contains(dataSourceId))
                .WithName("Azure Storage DataSourceID");

            RuleFor(details => details.TargetStorage.VolumeName)
                .NotEmpty()
                .WithName("Volume Name")
                .Must(AzureResourceNameValidator.IsValidVolumeName)
                .WithMessage(AzureResourceNameValidator.GetErrorMessage("Volume Name"));

            RuleFor(details => details.TargetStorage.ShareName)
                .NotEmpty()
                .WithName("Share Name")
                .Must(AzureResourceNameValidator.IsValidShareName)
                .WithMessage(AzureResourceNameValidator.GetErrorMessage("Share Name"));
        }
    }
}
