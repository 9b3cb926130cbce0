using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using FluentValidation.Results;
using Microsoft.Extensions.Logging.Abstractions;
using RENLAREL.Core;
using RENLAREL.Core.Enums;
using RENLAREL.Core.Security;
using RENLAREL.WPF.ViewModel;
using RENLAREL.WPF.ViewModel.Administrators;
using RENLAREL.WPF.ViewModel.Validation;
using Xunit;

namespace RENLAREL.WPF.Tests
{
    /// <summary>
    /// Each page's rules: a good value passes, a bad one is refused with the page's message (from Cultures.i18n.json).
    /// </summary>
    public class ValidationTests
    {
        private readonly II18n i18n = new I18n(new CultureInfo("en"), NullLogger.Instance);

        private static string OnlyError(ValidationResult result)
        {
            Assert.False(result.IsValid);
            return Assert.Single(result.Errors).ErrorMessage;
        }

        [Fact]
        public void InstallPath_GoodPathsPass_SamePathsAreRefused()
        {
            var validation = new InstallPathValidation(i18n);
            string root = Path.GetTempPath();
            var vm = new InstallPathViewModel { AgreedToDeletePreviousFolder = true, InstallPath = Path.Combine(root, "app"), ProgramDataPath = Path.Combine(root, "data") };
            Assert.True(validation.Validate(vm).IsValid);

            vm.ProgramDataPath = vm.InstallPath;
            ValidationResult result = validation.Validate(vm);
            Assert.False(result.IsValid);
            Assert.All(result.Errors, e => Assert.Equal("The install path and the settings data path must differ.", e.ErrorMessage));
        }

        [Fact]
        public void LicenseKey_KeyPasses_FileTypeWithoutPathIsRefused()
        {
            var validation = new LicenseKeyValidation(i18n);
            Assert.True(validation.Validate(new LicenseKeyViewModel { LicenseFetchType = LicenseFetchType.LicenseKey, LicenseKey = "ABCD-1234" }).IsValid);

            var vm = new LicenseKeyViewModel { LicenseFetchType = LicenseFetchType.LicenseFile, LicenseKey = "ABCD-1234", LicenseFilePath = "" };
            Assert.Equal("The licence file path must not be empty.", OnlyError(validation.Validate(vm)));
        }

        [Fact]
        public void Url_FreePortPasses_PortOutOfRangeIsRefused()
        {
            var used = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(ep => ep.Port).ToHashSet();
            int freePort = Enumerable.Range(21001, 1000).First(p => !used.Contains(p));
            var validation = new UrlValidation(i18n);
            var vm = new UrlViewModel { Protocol = ProtocolType.Http, Hostname = "127.0.0.1", Port = freePort.ToString() };
            Assert.True(validation.Validate(vm).IsValid);

            vm.Port = "70000";
            Assert.Equal("The port must be a number from 1 to 49151.", OnlyError(validation.Validate(vm)));
        }

        [Fact]
        public void Url_PortTakenOnAllAddressesIsRefusedForOneAddress()
        {
            var used = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(ep => ep.Port).ToHashSet();
            int port = Enumerable.Range(22001, 1000).First(p => !used.Contains(p));
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Any, port);
            listener.Start();
            try
            {
                var validation = new UrlValidation(i18n);
                var vm = new UrlViewModel { Protocol = ProtocolType.Http, Hostname = "127.0.0.1", Port = port.ToString() };
                Assert.Equal("The port is already in use.", OnlyError(validation.Validate(vm)));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ServiceAccount_LocalUserPasses_UsernameWithAtIsRefused()
        {
            var validation = new ServiceAccountValidation(i18n);
            var vm = new ServiceAccountViewModel
            {
                SelectedAccountType = new AccountTypeInfo { Type = AccountType.LocalUser },
                HostName = "host",
                Username = "svc",
                Password = "secret"
            };
            Assert.True(validation.Validate(vm).IsValid);

            vm.Username = "svc@corp";
            Assert.Equal("The user name holds characters that are not allowed (@)", OnlyError(validation.Validate(vm)));
        }

        [Fact]
        public void Administrators_OnePasses_NoneIsRefused()
        {
            var validation = new AdministratorsValidation(i18n);
            var vm = new AdministratorsViewModel();
            Assert.Equal("At least one administrator is required.", OnlyError(validation.Validate(vm)));

            vm.SelectedAccounts.Add(new ItemViewModel { Name = "HOST\\admin" });
            Assert.True(validation.Validate(vm).IsValid);
        }
    }
}
