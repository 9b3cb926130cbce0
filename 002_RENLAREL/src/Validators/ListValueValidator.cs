/*
 * Requires a non-empty text value only for list values whose Datentyp is exactly "String"; values
 * of any other type get no rules.
 */
using FluentValidation;
using RENLAREL.Models.Planning.Lists;

namespace RENLAREL.Validators
{
    public class ListValueValidator : AbstractValidator<ListValue>
    {
        public ListValueValidator()
        {
            When(
                value => value.Datentyp == "String",
                () => RuleFor(value => value.ValueText).NotEmpty()
                );
        }
    }
}
