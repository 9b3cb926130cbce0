/*
 * Validates an ETL SQL pipeline step. The step must list companies, and its details must name a
 * data source and a connector that both exist in the ValidationPayload, plus start and end periods
 * in fixed formats. Null checks and existence checks are separate rules, so the existence lambdas
 * never receive null.
 */
using RENLAREL.Models.Integration.Pipelines;
using RENLAREL.Models.Integration.StepDetails.Etl;
using FluentValidation;
using System.Linq;

namespace RENLAREL.Validators.Integration.StepDetails
{
    public class EtlSqlStepValidator : AbstractValidator<PipelineStep>
    {
        public EtlSqlStepValidator(ValidationPayload payload)
        {
            RuleFor(step => step.StepDetails as EtlSqlStepDetails).SetValidator(new EtlSqlStepDetailsValidator(payload));

            RuleFor(step => step.StepCompanyIDs)
                .NotEmpty()
                .WithName("Companies list");
        }
    }

    public class EtlSqlStepDetailsValidator : AbstractValidator<EtlSqlStepDetails>
    {
        public EtlSqlStepDetailsValidator(ValidationPayload payload)
        {
            RuleFor(details => details.DataSourceID)
                .NotEmpty()
                .WithName("Data source");

            RuleFor(details => details.Connector)
                .NotNull();

            // A connector exists only when a single payload connector matches on SourceSystemID,
            // SourceSystemType and ModuleID together. The When keeps a null connector, already
            // reported above, out of the lambda.
            RuleFor(details => details.Connector)
                .Must(connector => payload.Connectors.Any(c =>
                        c.SourceSystemID == connector.SourceSystemID &&
                        c.SourceSystemType == connector.SourceSystemType &&
                        c.ModuleID == connector.ModuleID))
                .WithName("Connector")
                .WithMessage("'{PropertyName}' does not exist")
                .When(details => details.Connector != null);

            RuleFor(details => details.DataSourceID)
                .Must(dataSourceId => payload.DataSourceIds.Contains(dataSourceId))
                .When(details => !string.IsNullOrEmpty(details.DataSourceID))
                .WithName("Data source")
                .WithMessage("'{PropertyName}' does not exist");

            // PeriodEnd must be exactly six digits: for example, "202403" passes and "20243"
            // fails.
            RuleFor(details => details.PeriodEnd)
                .NotEmpty()
                .Matches(@"^[0-9]{6}$")
                .WithName("End year and period");

            // PeriodStart also accepts one of four keywords, a slash and two digits, such as
            // "LastYear/03".
            RuleFor(details => details.PeriodStart)
                .NotEmpty()
                .Matches(@"(^[0-9]{6}$)|(^(CurrentYear|LastYear|TwoYearsAgo|ThreeYearsAgo)[/][0-9]{2}$)")
                .WithName("Start year and period");
        }
    }
}
