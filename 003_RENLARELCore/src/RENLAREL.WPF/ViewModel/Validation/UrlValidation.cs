/*
 * Validates the hostname, port and certificate chosen for the service URL. The active TCP
 * listeners are captured once in the constructor, so the port-in-use check reflects the machine at
 * that moment, not at each validation. The port must be non-empty, unused at the chosen address,
 * and a number from 1 to 49151. The HTTPS protocol also requires a selected certificate. Dispose
 * clears the listener list and the message resource.
 */
using FluentValidation;
using FluentValidation.Results;
using RENLAREL.Core;
using RENLAREL.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace RENLAREL.WPF.ViewModel.Validation
{
    public class UrlValidation : AbstractValidator<UrlViewModel>, IValidate, IDisposable
    {
        private Resource r;
        private List<IPEndPoint> endPoints;

        public UrlValidation(II18n i18n)
        {
            r = i18n.GetDeserializeJson<Resource>("UrlValidation");
            var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            endPoints = ipGlobalProperties.GetActiveTcpListeners().ToList();

            RuleFor(x => x.Hostname).NotEmpty().WithMessage(r.HostNameNotEmptyMessage);
            // Custom resolves to the two-argument BeFreePortNumber overload. Non-numeric input
            // skips that check and fails BeValidPortNumber instead. For example, "50000" is
            // rejected by the range check even if it is free.
            RuleFor(x => x.Port).NotEmpty().WithMessage(r.PortNotEmptyMessage).Custom(BeFreePortNumber).Must(BeValidPortNumber).WithMessage(r.PortNotValidMessage);
            When(x => x.Protocol == Core.Enums.ProtocolType.Https, () => {
                RuleFor(x => x.SelectedCertificate).Custom(NotSelected);
            });
        }

        public ValidationResult GenericValidate(object data)
        {
            return Validate((UrlViewModel)data);
        }

        private void NotSelected(UrlViewModel.Certificate certificate, ValidationContext<UrlViewModel> context)
        {
            // The failure is added under SelectedCertificate so the certificate field shows it.
            if ((context.InstanceToValidate.Protocol == Core.Enums.ProtocolType.Https) && (context.InstanceToValidate.SelectedCertificate == null))
                context.AddFailure("SelectedCertificate", r.SelectedCertificateNotEmptyMessage);
        }

        private void BeFreePortNumber(string port, ValidationContext<UrlViewModel> context)
        {
            int portAsInt = -1;
            if (Int32.TryParse(port, out portAsInt))
            {
                string addr = context.InstanceToValidate.Hostname;
                var adapterSelected = context.InstanceToValidate.SelectedNetAdapter;
                // With no hostname, the selected adapter's IP address is used. With neither, the
                // port is not checked at all.
                if (string.IsNullOrEmpty(addr))
                {
                    if (adapterSelected == null)
                    {
                        return;
                    }
                    else
                        addr = adapterSelected.IpAddress;
                }

                var hostname = IPGlobalProperties.GetIPGlobalProperties().HostName;
                // When the address equals this machine's host name (a case-sensitive match), a
                // listener on the port at any address counts as a conflict.
                if (addr.Equals(hostname))
                {
                    if (!endPoints.All(ep => ep.Port != portAsInt))
                        context.AddFailure("Port", r.PortNotFreeMessage);
                }
                else
                {
                    string selectedIpAddress = addr;
                    var by = endPoints.Where(ep => ep.Address.ToString().Equals(selectedIpAddress) || ep.Address.Equals(IPAddress.Any) || ep.Address.Equals(IPAddress.IPv6Any));
                    if (!by.All(ep => ep.Port != portAsInt))
                        context.AddFailure("Port", r.PortNotFreeMessage);
                }
            }
        }

        private bool BeValidPortNumber(string port)
        {
            int portAsInt = -1;
            if (Int32.TryParse(port, out portAsInt))
            {
                // 49151 is the top of the registered port range, so 0 and the dynamic ports
                // 49152-65535 are refused.
                return portAsInt >= 1 && portAsInt <= 49151;
            }
            return false;
        }

        /// <summary>
        /// This variant ignores the address: it is true only for a numeric port that no captured
        /// listener uses, and false for non-numeric input.
        /// </summary>
        private bool BeFreePortNumber(string port)
        {
            int portAsInt = -1;
            if (Int32.TryParse(port, out portAsInt))
            {
                return endPoints.All(ep => ep.Port != portAsInt);
            }
            return false;
        }

        public void Dispose()
        {
            r = null;

            if (endPoints != null)
                endPoints.Clear();
            endPoints = null;
        }

        public class Resource
        {
            public string HostNameNotEmptyMessage { get; set; }
            public string PortNotEmptyMessage { get; set; }
            public string PortNotValidMessage { get; set; }
            public string PortNotFreeMessage { get; set; }
            public string SelectedCertificateNotEmptyMessage { get; set; }
        }
    }
}
