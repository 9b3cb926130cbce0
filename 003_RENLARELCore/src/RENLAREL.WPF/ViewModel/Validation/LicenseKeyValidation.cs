/*
 * Checks that the licence source chosen in LicenseKeyViewModel has its value filled in. The rule
 * that runs depends on LicenseFetchType. A key must be entered when fetching by key, and a file
 * path when fetching from a file. For any other fetch type, no rule runs.
 */
using FluentValidation;
using FluentValidation.Results;
using RENLAREL.Core;
using RENLAREL.Core.Enums;
using RENLAREL.Core.Extensions;
using System;

namespace RENLAREL.WPF.ViewModel.Validation
{
    public class LicenseKeyValidation : AbstractValidator<LicenseKeyViewModel>, IValidate, IDisposable
    {
        private Resource r;

        public LicenseKeyValidation(II18n i18n)
        {
            r = i18n.GetDeserializeJson<Resource>("LicenseKeyValidation");

            // The conditions are evaluated on each validation, so switching the fetch type changes
            // which field is checked.
            When(x => x.LicenseFetchType == LicenseFetchType.LicenseKey, () => {
                RuleFor(x => x.LicenseKey).NotEmpty().WithMessage(r.LicenseKeyNotEmptyMessage);
            });

            When(x => x.LicenseFetchType == LicenseFetchType.LicenseFile, () => {
                RuleFor(x => x.LicenseFilePath).NotEmpty().WithMessage(r.LicenseFilePathNotEmptyMessage);
            });
        }

        public ValidationResult GenericValidate(object data)
        {
            return Validate((LicenseKeyViewModel)data);
        }

        public void Dispose()
        {
            r = null;
        }

        public class Resource
        {
            public string LicenseKeyNotEmptyMessage { get; set; }
            public string LicenseFilePathNotEmptyMessage { get; set; }
        }
    }
}
