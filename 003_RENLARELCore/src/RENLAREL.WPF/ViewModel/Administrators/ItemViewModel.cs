/*
 * Represents one account entry in an administrators list, holding its name, account type and
 * selection state, and raising property-change notifications for binding. Selecting or removing
 * the entry goes through the parent AdministratorsViewModel first and then sets IsSelected. The
 * type label also reads its localized text from that parent, so an item built without a parent can
 * carry a name but cannot be labelled or selected. Equality uses the name and account type
 * together.
 */
using RENLAREL.Core;
using RENLAREL.Core.Security;
using RENLAREL.WPF.Commands;
using System;

namespace RENLAREL.WPF.ViewModel.Administrators
{
    /// <summary>
    /// View Item
    /// </summary>
    public class ItemViewModel : ViewModelBase, IEquatable<ItemViewModel>
    {
        /// <summary>
        /// These are the two kinds of account an entry can be. The ToString name of each value is
        /// what AccountTypeLabel compares against.
        /// </summary>
        public enum AccountType
        {
            Local,
            ActiveDirectory
        }

        /// <summary>
        /// This is the owner whose resources and selection methods the item uses. It is cleared on
        /// Dispose.
        /// </summary>
        private AdministratorsViewModel parentVM;
        private AccountType? accountType;
        private string accountTypeLabel;
        private bool isSelected = false;
        private string name = string.Empty;

        public ItemViewModel()
        {
            Initialize(null);
        }

        public ItemViewModel(AdministratorsViewModel administratorsViewModel)
        {
            Initialize(administratorsViewModel);
        }

        public string Name
        {
            get => name;
            set
            {
                name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Null is allowed here: a null value's ToString gives an empty string, so AccountTypeLabel
        /// becomes empty.
        /// </summary>
        public AccountType? CurrentAccountType
        {
            get => accountType;
            set
            {
                accountType = value;
                AccountTypeLabel = value.ToString();
                OnPropertyChanged("CurrentAccountType");
            }
        }

        public string AccountTypeLabel
        {
            get => accountTypeLabel;
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    accountTypeLabel = "";
                    return;
                }

                // Any other non-empty text gets the Active Directory label. For example,
                // "ActiveDirectory" becomes "(" + ADAccountsLabel + ")".
                if (value == AccountType.Local.ToString())
                    accountTypeLabel = "(" + parentVM.R.LocalAccountsLabel + ")";
                else
                    accountTypeLabel = "(" + parentVM.R.ADAccountsLabel + ")";
            }
        }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public void SelectAsAdministrator()
        {
            // The parent is told first and then the flag is set, so the parent handles the item
            // before its IsSelected changes.
            parentVM.SelectAsAdministrator(this);
            IsSelected = true;
        }

        public void RemoveFromAdministrators()
        {
            parentVM.RemoveFromAdministrators(this);
            IsSelected = false;
        }

        public override void Dispose()
        {
            parentVM = null;
            base.Dispose();
        }

        /// <summary>
        /// The name comparison is ordinal and case-sensitive, and two null account types count as
        /// equal.
        /// </summary>
        public bool Equals(ItemViewModel other)
        {
            if (other == null)
                return false;
            return this.Name.Equals(other.Name) && CurrentAccountType.Equals(other.CurrentAccountType);
        }

        private void Initialize(AdministratorsViewModel administratorsViewModel)
        {
            parentVM = administratorsViewModel;
            // Only at design time does the item get a placeholder name: "Name-" followed by 32 hex
            // digits, so designer rows differ.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(new System.Windows.DependencyObject()))
                Name = "Name-" + Guid.NewGuid().ToString().Replace("-", "");
        }
    }
}
