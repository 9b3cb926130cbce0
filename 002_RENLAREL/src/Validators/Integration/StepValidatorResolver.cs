/*
 * Chooses the validator for a pipeline step from the type code carried by its details. It returns
 * the validator as a non-generic FluentValidation validator, so callers can validate without
 * knowing the concrete type.
 */
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Validators.Integration.StepDetails;

namespace RENLAREL.Validators.Integration
{
    public static class StepValidatorResolver
    {
        public static FluentValidation.IValidator ResolveStepValidator(
            IStepDetails stepDetails,
            ValidationPayload payload)
        {
            // Null details throw at once. The payload is passed to the chosen validator as is,
            // without a null check.
            ArgumentNullException.ThrowIfNull(stepDetails, nameof(stepDetails));

            // Codes are matched exactly and case-sensitively, so a code such as "agent" falls
            // through to the not-supported validator. The SQL execution validator is built without
            // the payload.
            return stepDetails.StepTypeCode switch
            {
                "EtlSql" =>
                    new EtlSqlStepValidator(payload),

                "SqlDataTransfer" =>
                    new SqlDataTransferStepValidator(payload),

                "FileImport" =>
                    new FileImportStepValidator(payload),

                "DatevImport" =>
                    new DatevImportStepValidator(payload),

                "Sap" =>
                    new SapStepValidator(payload),

                "Agent" =>
                    new AgentStepValidator(payload),

                "SqlExecution" =>
                    new SqlExecutionStepValidator(),

                "Powerload" =>
                    new PowerloadStepValidator(payload),

                "PentahoJob" =>
                    new PentahoJobStepValidator(payload),

                "PowerShellScript" =>
                    new PowerShellScriptStepValidator(payload),

                "Email" =>
                    new EmailStepValidator(payload),

                "Container" =>
                    new ContainerStepValidator(payload),

                _ => new NotSupportedStepValidator(payload)
            };
        }
    }
}
