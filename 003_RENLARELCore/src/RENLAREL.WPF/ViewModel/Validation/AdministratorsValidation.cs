/*
 * Requires at least one selected administrator account on the administrators page, with a
 * localized message loaded in the constructor; GenericValidate casts the untyped instance for the
 * shared base.
 */
using FluentValidation;
using FluentValidation.Results;
using RENLAREL.Core;
using RENLAREL.Core.Extensions;
using System;
using System.Windows;

namespace RENLAREL.WPF.ViewModel.Validation
{
    public class AdministratorsValidation : AbstractValidator<AdministratorsViewModel>, IValidate, IDisposable
    {
        private Resource r;

        public AdministratorsValidation(II18n i18n)
        {
            r = i18n.GetDeserializeJson<Resource>("AdministratorsValidation");

            // Fails when SelectedAccounts is empty; its message text is read once, here.
            RuleFor(x => x.SelectedAccounts).Must(x => x.Count > 0)
                .WithMessage(r.RequiredMinOneAdministratorMessage);
        }

        public ValidationResult GenericValidate(object data)
        {
            return Validate((AdministratorsViewModel)data);
        }

        public void Dispose()
        {
            r = null;
        }

        public class Resource
        {
            public string RequiredMinOneAdministratorMessage { get; set; }
        }
    }
}
