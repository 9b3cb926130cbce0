/*
 * Requires the licence agreement to be accepted: IsAgreed must equal true, or the localized
 * RequiredLicenceAgreeMessage is reported. The message text is loaded once in the constructor.
 * GenericValidate casts an untyped object to the view model before validating it.
 */
using FluentValidation;
using FluentValidation.Results;
using RENLAREL.Core;
using RENLAREL.Core.Extensions;
using System;

namespace RENLAREL.WPF.ViewModel.Validation
{
    public class LicenceAgreementValidation : AbstractValidator<LicenceAgreementViewModel>, IValidate, IDisposable
    {
        private Resource r;

        public LicenceAgreementValidation(II18n i18n)
        {
            r = i18n.GetDeserializeJson<Resource>("LinceAgreementValidation");
            RuleFor(x => x.IsAgreed).Equal(true).WithMessage(r.RequiredLicenceAgreeMessage);
        }

        public ValidationResult GenericValidate(object data)
        {
            return Validate((LicenceAgreementViewModel)data);
        }

        public void Dispose()
        {
            r = null;
        }

        public class Resource
        {
            public string RequiredLicenceAgreeMessage { get; set; }
        }
    }
}
