/*
 * Runs the file import details rules on a pipeline step. The as-cast gives null for other detail
 * types, and FluentValidation skips a child validator on a null value.
 */
using System.Linq.Expressions;
using FluentValidation;
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.FileImportStepDetails;
namespace RENLAREL.Validators.Integration.StepDetails;

public class FileImportStepValidator : AbstractValidator<PipelineStep> {
  public FileImportStepValidator(ValidationPayload payload) {
    this.RuleFor<FileImportStepDetails>(step => step.StepDetails as FileImportStepDetails).SetValidator(new FileImportStepDetailsValidator(payload));
  }
}
