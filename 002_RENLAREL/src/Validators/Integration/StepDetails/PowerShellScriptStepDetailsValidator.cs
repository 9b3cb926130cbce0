/*
 * Requires the script field that matches the chosen source: a file path for ServerFileSystem and
 * non-empty content for Editor. Any other source value requires neither field.
 */
using FluentValidation;
using RENLAREL.Models.Integration.StepDetails;
namespace RENLAREL.Validators.Integration.StepDetails;

public class PowerShellScriptStepDetailsValidator : AbstractValidator<PowerShellScriptStepDetails>
{
    public PowerShellScriptStepDetailsValidator(ValidationPayload payload)
    {
        this.RuleFor(details => details.PathOfScriptFile).NotEmpty().When(details => details.PowershellScriptSource == PowershellScriptSource.ServerFileSystem).WithName("File path");
        this.RuleFor(details => details.PowershellScriptContent).NotEmpty().When(details => details.PowershellScriptSource == PowershellScriptSource.Editor).WithName("Editor");
    }
}
