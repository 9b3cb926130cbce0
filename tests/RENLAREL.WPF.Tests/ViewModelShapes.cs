// Test doubles: the wizard's view models need WPF, which can't load here. These hold only the properties
// (same names and types as in 003) that the validators compiled into this assembly read.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RENLAREL.Core.Enums;
using RENLAREL.Core.Security;
using RENLAREL.WPF.ViewModel.Administrators;

namespace RENLAREL.WPF.ViewModel
{
    public class InstallPathViewModel
    {
        public bool AgreedToDeletePreviousFolder { get; set; }
        public string InstallPath { get; set; }
        public string ProgramDataPath { get; set; }
    }

    public class LicenseKeyViewModel
    {
        public LicenseFetchType LicenseFetchType { get; set; }
        public string LicenseKey { get; set; }
        public string LicenseFilePath { get; set; }
    }

    public class UrlViewModel
    {
        public ProtocolType Protocol { get; set; }
        public string Hostname { get; set; }
        public string Port { get; set; }
        public Certificate SelectedCertificate { get; set; }
        public NetworkInterfaceInfo SelectedNetAdapter { get; set; }

        public class NetworkInterfaceInfo
        {
            public string IpAddress { get; set; }
        }

        public class Certificate
        {
        }
    }

    public class ServiceAccountViewModel
    {
        public AccountTypeInfo SelectedAccountType { get; set; }
        public Account SelectedLocalUserAccount { get; set; }
        public List<Account> LocalUserAccounts { get; set; } = new List<Account>();
        public string HostName { get; set; } = string.Empty;
        public string DomainName { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string PasswordValidate { get; set; } = string.Empty;
    }

    public class AdministratorsViewModel
    {
        public ObservableCollection<ItemViewModel> SelectedAccounts { get; set; } = new ObservableCollection<ItemViewModel>();
    }
}

namespace RENLAREL.WPF.ViewModel.Administrators
{
    public class ItemViewModel
    {
        public string Name { get; set; }
    }
}
