/*
 * Validates the administrator name typed into the Filter field of the administrators page. The
 * name must not be empty and must not match, ignoring case, any account in the filtered list or
 * the selected list. Messages come from localized texts loaded once in the constructor.
 * GenericValidate lets the shared view-model base run the rules on an untyped instance.
 */
using FluentValidation;
using FluentValidation.Results;
using RENLAREL.Core;
using RENLAREL.Core.Extensions;
using RENLAREL.WPF.ViewModel.Administrators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RENLAREL.WPF.ViewModel.Validation
{
    public class AdminNameValidation : AbstractValidator<AdministratorsViewModel>, IValidate, IDisposable
    {
        private Resource r;

        public AdminNameValidation(II18n i18n)
        {
            r = i18n.GetDeserializeJson<Resource>("AdminNameValidation");

            RuleFor(x => x.Filter).NotEmpty()
                .WithMessage(r.AdminNameEmptyError)
                .Custom(NotExist);
        }

        /// <summary>
        /// Adds a failure under Filter and also shows a warning box when the name is already
        /// listed. Both sources are copied into plain lists before searching, and FilteredAccounts
        /// items are cast to ItemViewModel.
        /// </summary>
        private void NotExist(string adminName, ValidationContext<AdministratorsViewModel> context)
        {
            AdministratorsViewModel viewModel = context.InstanceToValidate;

            List<ItemViewModel> adminCollection = viewModel.FilteredAccounts.Cast<ItemViewModel>().ToList();
            List<ItemViewModel> selectedAdminCollection = new List<ItemViewModel>(viewModel.SelectedAccounts);

            bool adminExistsInAdminCollection = AdminNameAlreadyExistsInAdminCollection(adminCollection, adminName);
            bool adminExistsInSelectedAdminCollection = AdminNameAlreadyExistsInAdminCollection(selectedAdminCollection, adminName);

            if (adminExistsInAdminCollection || adminExistsInSelectedAdminCollection)
            {
                const MessageBoxImage iconOfWarning = MessageBoxImage.Warning;
                context.AddFailure(nameof(viewModel.Filter), r.AdminAlreadyExistsError);
                
                MessageBox.Show(r.AdminAlreadyExistsError, string.Empty, MessageBoxButton.OK, iconOfWarning, MessageBoxResult.OK);
            }
        }

        /// <summary>
        /// Compares names culture-invariantly and ignoring case, so "Admin" and "ADMIN" count as
        /// the same.
        /// </summary>
        private bool AdminNameAlreadyExistsInAdminCollection(List<ItemViewModel> adminCollection, string adminName)
        {
            return adminCollection.Select(admin => admin.Name).Any(name => name.Equals(adminName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Throws InvalidCastException when given anything other than an AdministratorsViewModel.
        /// </summary>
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
            public string AdminNameEmptyError { get; set; }
            public string AdminAlreadyExistsError { get; set; }
        }
    }
}
