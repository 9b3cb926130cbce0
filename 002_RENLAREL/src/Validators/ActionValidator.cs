/*
 * Validates an action: a name is required, plus at least one of its two SQL texts. Each SQL rule
 * runs only when the other text is null or whitespace.
 */
using FluentValidation;

namespace RENLAREL.Validators
{
    public class ActionValidator : AbstractValidator<Models.Action>
    {
        public ActionValidator()
        {
            RuleFor(action => action.Name).NotEmpty();

            // If both texts are blank, both rules fire, so the same message appears twice.
            RuleFor(action => action.ListSQL)
                .NotEmpty()
                .When(action => string.IsNullOrWhiteSpace(action.ActionSQL))
                .WithMessage("List SQL or Action SQL is required");

            RuleFor(action => action.ActionSQL)
                .NotEmpty()
                .When(action => string.IsNullOrWhiteSpace(action.ListSQL))
                .WithMessage("List SQL or Action SQL is required");
        }
    }
}
