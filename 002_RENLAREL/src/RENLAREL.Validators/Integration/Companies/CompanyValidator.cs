/*
 * Range-checks a company's optional numeric settings and skips each rule when its value is null:
 * FinancialYearBegin must be 0 to 12, AccountLength 0 to 12, and MappingPriority 1 to 10,000.
 */
using FluentValidation;
using RENLAREL.Models.Integration.Companies;

namespace RENLAREL.Validators.Integration.Companies;

public class CompanyValidator : AbstractValidator<Company>
{
    private const int MaxFinancialYearBeginValue = 12;
    private const int MaxAccountLengthValue = 12;
    private const int MaxMappingPriorityValue = 10_000;

    public CompanyValidator()
    {
        RuleFor(company => company.FinancialYearBegin)
            .GreaterThanOrEqualTo(0)
            .LessThanOrEqualTo(MaxFinancialYearBeginValue)
            .When(company => company.FinancialYearBegin.HasValue);

        RuleFor(company => company.AccountLength)
            .GreaterThanOrEqualTo(0)
            .LessThanOrEqualTo(MaxAccountLengthValue)
            .When(company => company.AccountLength.HasValue);
        // Unlike the two rules above, zero is not allowed here: 0 fails GreaterThan(0), while 1
        // and 10000 pass.
        RuleFor(company => company.MappingPriority)
            .GreaterThan(0)
            .LessThanOrEqualTo(MaxMappingPriorityValue)
            .When(company => company.MappingPriority.HasValue);
    }
}
