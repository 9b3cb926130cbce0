/*
 * Drives the installer page where the user picks the protocol, host and port of the service URL
 * and, for HTTPS, a certificate from the personal certificate stores. Initialize loads the page
 * texts and validator, fetches certificates behind the application's busy overlay, and lists host
 * names and IPv4 addresses. It then either picks defaults or restores the first URL already in
 * application.MsiProperty. Changing Protocol moves the port and host selection between HTTP and
 * HTTPS defaults through GetFreePort and ChooseIPAddress. NextCmd writes the choice back to
 * MsiProperty through UpdateMsiProperty before showing the administrators page, and BackCmd
 * returns to the license key page.
 */
using FluentValidation;
using FluentValidation.Results;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using RENLAREL.Core.Enums;
using RENLAREL.Core.Extensions;
using RENLAREL.WPF.Commands;
using RENLAREL.WPF.Helpers;
using RENLAREL.WPF.View;
using RENLAREL.WPF.ViewModel.Validation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace RENLAREL.WPF.ViewModel
{
    /// <summary>
    /// Validation comes from ValidationViewModelBase with the UrlValidation validator set in
    /// Initialize, and NextCmd stays disabled while IsValid is false.
    /// </summary>
    public class UrlViewModel : ValidationViewModelBase
    {
        /// <summary>
        /// Default ports for each protocol: GetFreePort tries the one for the current protocol
        /// first, and the Protocol setter replaces a port equal to the other protocol's default.
        /// </summary>
        private int defaultHttpPort = 80;
        private int defaultHttpsPort = 443;
        /// <summary>
        /// Adapter selected when Initialize finishes; while it is still selected, switching to
        /// HTTPS lets ChooseIPAddress pick an IP address instead.
        /// </summary>
        private NetworkInterfaceInfo defaultHttpHost;
        /// <summary>
        /// Adapter ChooseIPAddress picked on the first switch to HTTPS; switching back to HTTP
        /// while it is still selected restores defaultHttpHost. NetAdapterInfo comparisons use
        /// Equals, which NetworkInterfaceInfo does not override, so only the same instance matches.
        /// </summary>
        private NetworkInterfaceInfo defaultHttpsHost;
        /// <summary>
        /// Cleared by the first ChooseIPAddress call that gets past its early return, so
        /// defaultHttpsHost is recorded once.
        /// </summary>
        private bool firstSwitchToHttpsProtocol = true;

        /// <summary>
        /// Captures everything after a CN key in one comma-separated part of a certificate subject,
        /// with either letter case for the key and optional spaces around the equals sign.
        /// </summary>
        private Regex cnValueRegex = new Regex(@"[Cc][Nn]\s*=\s*(?<value>.*)");

        private ProtocolType protocol;
        private string hostname;
        private string port;
        private Resource r;
        private IApplication application;
        private ILogger logger;
        private List<Certificate> certificates;
        private List<NetworkInterfaceInfo> netAdapters;
        /// <summary>
        /// Hidden until Protocol becomes HTTPS.
        /// </summary>
        private Visibility certificatesVisible = Visibility.Hidden;

        private NetworkInterfaceInfo selectedNetAdapter;
        private Certificate selectedCertificate;

        /// <summary>
        /// Runs against a DummyApplication and a logger that discards output. As in the other
        /// constructor, Initialize is started through an async lambda that is not awaited, so the
        /// constructor returns once Initialize reaches its first unfinished await (the certificate
        /// fetch) and the rest of the setup finishes later.
        /// </summary>
        public UrlViewModel()
        {
            Action task = async () => await Initialize(new DummyApplication(), Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
            task.Invoke();
        }
        /// <summary>
        /// Same as the parameterless constructor, but with the caller's application and logger,
        /// which Initialize stores for the commands and page navigation.
        /// </summary>
        public UrlViewModel(IApplication application, ILogger logger)
        {
            Action task = async () => await Initialize(application, logger);
            task.Invoke();
        }

        public ProtocolType Protocol
        {
            get { return protocol; }
            set
            {
                // The field is assigned before the switch so that GetFreePort, which reads
                // Protocol, picks a port for the new protocol.
                protocol = value;

                switch (value)
                {
                    // Back to HTTP: hide the certificate list, undo the host ChooseIPAddress
                    // picked on the first HTTPS switch if it is still selected, and drop the HTTPS
                    // default port. Example: Https on port 443 switched to Http makes GetFreePort
                    // try 80 first.
                    case ProtocolType.Http:
                        CertificatesVisible = Visibility.Hidden; 
                        if (SelectedNetAdapter != null && SelectedNetAdapter.Equals(defaultHttpsHost))
                            SelectedNetAdapter = defaultHttpHost; ;
                        // Port must already hold a value here; Initialize assigns it before its
                        // first Protocol assignment in both branches.
                        if (Port.Equals(defaultHttpsPort.ToString())) 
                            Port = GetFreePort();
                        break;

                    // To HTTPS: show the certificates, move off the initial host if it is still
                    // selected, and replace port 80. Example: Http on 80 switched to Https gives
                    // 443 if nothing listens on it, otherwise the first free port in GetFreePort's
                    // list.
                    case ProtocolType.Https:
                        CertificatesVisible = Visibility.Visible;
                        if (SelectedNetAdapter != null && SelectedNetAdapter.Equals(defaultHttpHost)) 
                            ChooseIPAddress();
                        if (Port.Equals(defaultHttpPort.ToString()))
                            Port = GetFreePort();
                        break;
                }

                OnPropertyChanged(nameof(Protocol));
            }
        }

        /// <summary>
        /// Free text for the host; UpdateMsiProperty replaces it with the selected entry's
        /// IpAddress when it equals that entry's display name.
        /// </summary>
        public string Hostname
        {
            get { return hostname; }
            set
            {
                hostname = value;
                OnPropertyChanged(nameof(Hostname));
            }
        }

        /// <summary>
        /// Kept as text and inserted unchanged into the URL built by UpdateMsiProperty.
        /// </summary>
        public string Port
        {
            get { return port; }
            set
            {
                port = value;
                OnPropertyChanged(nameof(Port));
            }
        }

        public Certificate SelectedCertificate
        {
            get { return selectedCertificate; }
            set
            {
                selectedCertificate = value; 
                OnPropertyChanged(nameof(SelectedCertificate));
            }
        }

        /// <summary>
        /// Every certificate found in the personal stores, valid or not; invalid ones carry a
        /// warning prefix in their Name.
        /// </summary>
        public List<Certificate> Certificates
        {
            get { return certificates; }
            set 
            {
                certificates = value; 
                OnPropertyChanged(nameof(Certificates));
            }
        }

        public Visibility CertificatesVisible
        {
            get { return certificatesVisible; }
            set
            {
                certificatesVisible = value;
                OnPropertyChanged(nameof(CertificatesVisible));
            }
        }

        /// <summary>
        /// Host choices: the host name, the FQDN when it differs, then each IPv4 address.
        /// Initialize may append an entry for a saved host that matches none of them.
        /// </summary>
        public List<NetworkInterfaceInfo> NetAdapters
        {
            get { return netAdapters; }
            set 
            {
                netAdapters = value;
                OnPropertyChanged(nameof(NetAdapters));
            }
        }

        public NetworkInterfaceInfo SelectedNetAdapter
        {
            get { return selectedNetAdapter; }
            set 
            {
                selectedNetAdapter = value;
                OnPropertyChanged(nameof(SelectedNetAdapter));
            }
        }

        /// <summary>
        /// Each getter returns a new RelayCommand; cancelling is delegated to the application's own
        /// CancelCmd.
        /// </summary>
        public ICommand CancelCmd
        {
            get
            {
                return new RelayCommand(o =>
                {
                    application.CancelCmd.Execute(null);
                });
            }
        }

        /// <summary>
        /// Shows the license key page with a fresh view model; nothing entered on this page is
        /// written to MsiProperty.
        /// </summary>
        public ICommand BackCmd
        {
            get
            {
                return new RelayCommand(o =>
                {
                    LicenseKeyViewModel viewModel = new LicenseKeyViewModel(application, logger);
                    LicenseKeyView licenseKeyView = new LicenseKeyView() { DataContext = viewModel };
                    
                    application.Content = licenseKeyView;
                 });
            }
        }

        /// <summary>
        /// Enabled only while IsValid is true. The selection is saved to MsiProperty before the
        /// administrators page is built, and default focus is set after the view becomes the
        /// application content.
        /// </summary>
        public ICommand NextCmd
        {
            get
            {
                return new RelayCommand(o =>
                {
                    UpdateMsiProperty();

                    AdministratorsViewModel viewModel = new AdministratorsViewModel(application, logger);
                    var administratorsView = new AdministratorsView() { DataContext = viewModel };

                    application.Content = administratorsView;
                    administratorsView.SetDefaultFocus();

                }, o => IsValid);   
            }
        }

        /// <summary>
        /// Localized texts for the page, loaded by Initialize and also read for the busy and
        /// warning messages while certificates are fetched.
        /// </summary>
        public Resource R
        {
            get { return r; }
            set
            {
                r = value;
                OnPropertyChanged(nameof(R));
            }
        }

        /// <summary>
        /// Drops references and empties the certificate list, then lets the base class dispose the
        /// validator.
        /// </summary>
        public override void Dispose()
        {
            r = null;
            application = null;
            logger = null;

            if (certificates != null)
                certificates.Clear();
            selectedCertificate = null;
            certificates = null;

            cnValueRegex = null;

            base.Dispose();
        }

        /// <summary>
        /// Order matters. R must be loaded before GetAllCertificates, which shows R's messages, and
        /// NetAdapters must exist before a host is chosen. Port is assigned before Protocol in both
        /// branches because the Protocol setter reads Port.
        /// </summary>
        private async Task Initialize(IApplication application, ILogger logger)
        {
            this.application = application;
            this.logger = logger;

            R = application.Language.GetDeserializeJson<Resource>("UrlViewModel");

            Validator = new UrlValidation(application.Language);

            application.Title = R.Title;
            application.Subtitle = R.Subtitle;

            // The busy overlay stays open while this is awaited and can cancel the fetch, which
            // yields an empty list.
            Certificates = await GetAllCertificates();

            // Preselects the first certificate that passed Verify, or null when none did.
            SelectedCertificate = Certificates.Where(cert => cert.IsValid).FirstOrDefault();

            NetAdapters = GetNetworkInterfaces();

            // No saved URL: use the first entry, which GetNetworkInterfaces always makes the
            // machine host name, along with a free port and HTTP.
            if (application.MsiProperty.Urls.Count == 0)
            {
                SelectedNetAdapter = NetAdapters.First();
                Hostname = SelectedNetAdapter.IpAddress;
                Port = GetFreePort();
                Protocol = ProtocolType.Http;
            }
            else
            {
                // UpdateMsiProperty sets only single value
                Uri uri = application.MsiProperty.Urls.First();

                Port = uri.Port.ToString();
                Protocol = (ProtocolType)(uri.Scheme.Equals("https") ? 1 : 0);

                if (Protocol == ProtocolType.Https)
                {
                    // The saved thumbprint is restored only when it belongs to a certificate that
                    // passed Verify; otherwise the selection becomes null.
                    string thumbprint = application.MsiProperty.CertificateThumbprint;
                    SelectedCertificate = Certificates.Where(cert => cert.Thumbprint.Equals(thumbprint) && cert.IsValid).FirstOrDefault();
                }

                // The saved host is matched against entry addresses without regard to case, and
                // the first match wins.
                string ipAddress = uri.Host;
                foreach (NetworkInterfaceInfo netAdapter in NetAdapters)
                {
                    if (netAdapter.IpAddress.Equals(ipAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        SelectedNetAdapter = netAdapter;
                        break;
                    }
                }

                // A host that is not in the list, such as a name typed by hand, is added as its
                // own entry so it stays selectable.
                if (SelectedNetAdapter == null)
                {
                    NetworkInterfaceInfo savedNetAdapter = new NetworkInterfaceInfo { Name = ipAddress, IpAddress = ipAddress };
                    NetAdapters.Add(savedNetAdapter);
                    SelectedNetAdapter = savedNetAdapter;
                }

                Hostname = ipAddress;
            }

            // Whatever is selected here becomes the HTTP default host that the Protocol setter
            // compares against. Validate then sets IsValid for the loaded values.
            defaultHttpHost = SelectedNetAdapter;
            Validate();
        }
        
        /// <summary>
        /// Returns the first candidate port that no local TCP listener uses. If the current
        /// protocol's default is free, it is returned at once. Otherwise the fixed 5000-range list
        /// is scanned, then 21001–21023, then 21027–21098, in that order. When every candidate is
        /// busy, the default is returned anyway. Example: with Https, and with 443 and 5000 both
        /// listening, the result is 5001 if it is free.
        /// </summary>
        private string GetFreePort()
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            // Snapshot of the listening TCP endpoints on every local address; only their port
            // numbers are compared.
            List<IPEndPoint> listeners = ipGlobalProperties.GetActiveTcpListeners().ToList();

            List<int> usefulPorts = new List<int>();

            switch (Protocol)
            {
                case ProtocolType.Http:
                    usefulPorts.Add(defaultHttpPort);
                    break;
                case ProtocolType.Https:
                    usefulPorts.Add(defaultHttpsPort);
                    break;
            }

            usefulPorts.AddRange(new int[] { 5000, 5001, 5002, 5006, 5007, 5008, 5009, 5012, 5013, 5014, 5015, 5016, 5017, 5018, 5019, 5020, 5021, 5022, 5023, 5024 });

            // With a protocol the switch matched, this is that protocol's default; otherwise it is
            // 5000.
            int port = usefulPorts.First();

            if (listeners.Any(ep => ep.Port == port))
            {
                // The busy default port is checked again as the first element, followed by the
                // fixed list in order.
                foreach (int freePort in usefulPorts)
                {
                    if (listeners.Any(ep => ep.Port == freePort))
                    {
                        continue;
                    }

                    return freePort.ToString();
                }

                // [21001, 21023]
                for (int i = 21001, j = 1; j < 24; i++, j++)
                {
                    if (listeners.Any(ep => ep.Port == i))
                    {
                        continue;
                    }

                    return i.ToString();
                }

                // [21027, 21098]
                for (int i = 21027, j = 1; j < 73; i++, j++)
                {
                    if (listeners.Any(ep => ep.Port == i))
                    {
                        continue;
                    }

                    return i.ToString();
                }
            }

            // Reached when the default port is free, or when every candidate was busy.
            return port.ToString();
        }

        private List<NetworkInterfaceInfo> GetNetworkInterfaces()
        {
            List<NetworkInterfaceInfo> ips = new List<NetworkInterfaceInfo>();

            string hostname = Dns.GetHostName();
            ips.Add(new NetworkInterfaceInfo { Name = hostname, IpAddress = hostname });

            string fqdn = GetFQDN(hostname);
            // The FQDN entry is added only when GetFQDN appended a domain suffix.
            if (!fqdn.Equals(hostname))
            {
                ips.Add(new NetworkInterfaceInfo { Name = fqdn, IpAddress = fqdn });
            }

            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();

                foreach (UnicastIPAddressInformation ip in properties.UnicastAddresses)
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        ips.Add(new NetworkInterfaceInfo { Name = $"{adapter.Name}, IP:{ip.Address}", IpAddress = ip.Address.ToString() });
            }

            return ips;
        }

        /// <summary>
        /// Appends the domain reported by ActiveDirectoryUtils unless the host already ends with
        /// it; with no domain, the host name comes back unchanged. Example: host pc1 and domain
        /// corp.local give pc1.corp.local.
        /// </summary>
        private string GetFQDN(string hostName)
        {
            string domainName = ActiveDirectoryUtils.GetDomainName();

            if (!String.IsNullOrEmpty(domainName))
            {
                domainName = "." + domainName;

                if (!hostName.EndsWith(domainName))
                {
                    hostName += domainName;
                }
            }

            return hostName;
        }

        /// <summary>
        /// Fetches certificates on a worker thread while the busy overlay is shown with a cancel
        /// command. The result is the union of the machine and current-user personal stores,
        /// deduplicated by thumbprint with the machine store's entry kept. Cancellation or any
        /// exception gives an empty list, the latter with a warning box, and the overlay is closed
        /// in every case.
        /// </summary>
        private async Task<List<Certificate>> GetAllCertificates()
        {
            CancellationTokenSource cancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            List<Certificate> certificates = new List<Certificate>();

            try
            {
                // The cancel command empties Certificates, signals the token that the worker and
                // GetCertificates poll, and closes the overlay right away.
                OpenBusyViewModel(R.FetchingCertificatesMessage, new RelayCommand((obj) =>
                {
                    Certificates = new List<Certificate>();
                    cancellation.Cancel();
                    CloseBusyViewModel();
                }));

                await Task.Run(() =>
                {
                    if (token.IsCancellationRequested)
                        return;

                    List<Certificate> allCerts = new List<Certificate>();
                    List<Certificate> machineCerts = GetCertificates(StoreName.My, StoreLocation.LocalMachine, token);
                    List<Certificate> userCerts = GetCertificates(StoreName.My, StoreLocation.CurrentUser, token);
                    allCerts.AddRange(machineCerts);
                    allCerts.AddRange(userCerts);

                    // GroupBy keeps the first occurrence of each thumbprint, and machine
                    // certificates were added first.
                    var distinctCerts = allCerts.GroupBy(cert => cert.Thumbprint)
                                                .Select(cert => cert.First()).ToList();

                    // Assigned on the worker thread and read only after the await completes.
                    certificates = distinctCerts;
                }, token);
            }
            catch (Exception ex)
            {
                certificates = new List<Certificate>();

                string exceptionMessage = $"{R.FetchingCertificatesExceptionMessage}\n\n{ex.Message}";
                MessageBox.Show(exceptionMessage, R.FetchingCertificatesMessage, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                
            }

            // A cancel that arrives after the worker has finished still discards the list.
            if (token.IsCancellationRequested)
            {
                certificates = new List<Certificate>();
            }

            CloseBusyViewModel(); 
            return certificates;
        }

        /// <summary>
        /// Reads one store read-only and turns each certificate into a display entry, stopping
        /// early when the token is cancelled. The name prefers the CN-based FQDN and falls back to
        /// the simple name; certificates with neither are skipped. Validity is the result of
        /// X509Certificate2.Verify, a chain check, and an invalid certificate's name gets the
        /// localized warning prefix.
        /// </summary>
        private List<Certificate> GetCertificates(StoreName storeName, StoreLocation storeLocation, CancellationToken token)
        {
            List<Certificate> certificates = new List<Certificate>();

            if (token.IsCancellationRequested)
            {
                return certificates;
            }

            using (X509Store store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    string fqdn = GetFQDNFromCertificate(cert);
                    string nameInfo = cert.GetNameInfo(X509NameType.SimpleName, false);

                    string certificateName = !string.IsNullOrEmpty(fqdn) ? fqdn : nameInfo;

                    bool isValid = cert.Verify();
                    if (!string.IsNullOrEmpty(certificateName))
                    {
                        string name = $"{certificateName}, valid to: {cert.NotAfter.ToLongDateString()}, thumbprint: {cert.Thumbprint}";

                        if (!isValid)
                        {
                            name = $"{R.InvalidCertificateMessage} | {name}";
                        }

                        certificates.Add(new Certificate { Name = name, Thumbprint = cert.Thumbprint, IsValid = isValid });
                    }
                }
                store.Close();
                return certificates;
            }
        }

        /// <summary>
        /// Joins the values of the subject's CN parts with dots, in subject order, and stops at the
        /// first empty CN. Example: subject "CN=web, CN=corp, O=Org" gives "web.corp". A subject
        /// without any CN, or any exception, gives an empty string, so the caller uses the simple
        /// name instead.
        /// </summary>
        private string GetFQDNFromCertificate(X509Certificate2 cert)
        {
            try
            {
                List<string> values = new List<string>();
                foreach (var subjectArgument in cert.Subject.Split(","))
                {
                    Match matchResult = cnValueRegex.Match(subjectArgument);
                    if (matchResult.Success)
                    {
                        string value = matchResult.Groups["value"].Value.Trim();
                        if(string.IsNullOrEmpty(value))
                        {
                            break;
                        }
                        else
                        {
                            values.Add(value);
                        }
                    }
                }
                string fqdn = string.Join(".", values);
                return fqdn;
            }
            catch
            {
                return string.Empty;
            }
        }
        
        private void UpdateMsiProperty()
        {
            application.MsiProperty.Urls.Clear();

            // In the event of not selecting the entered host name during the edit, it is changed to the IP address.
            if (SelectedNetAdapter != null && Hostname.Equals(SelectedNetAdapter.Name))
            {
                Hostname = SelectedNetAdapter.IpAddress;
            }

            application.MsiProperty.Urls.Add(new Uri($"{Protocol}://{Hostname}:{port}/"));

            switch (Protocol)
            {
                case ProtocolType.Http:
                    break;
                case ProtocolType.Https:
                    if(SelectedCertificate != null)
                        application.MsiProperty.CertificateThumbprint = SelectedCertificate!.Thumbprint;
                    break;
            }
        }

        /// <summary>
        /// Keeps the current host when it already is an IP address, either directly or through the
        /// selected entry's display name. Otherwise it selects an entry whose IpAddress parses as
        /// an IP address: the last non-loopback one in list order, else the loopback entry, else
        /// the first entry. Host name and FQDN entries never qualify. Hostname itself is not
        /// changed here.
        /// </summary>
        private void ChooseIPAddress()
        {
            if (!String.IsNullOrEmpty(Hostname))
            {
                string ip = Hostname;
                if (SelectedNetAdapter != null && Hostname.Equals(SelectedNetAdapter.Name))
                {
                    ip = SelectedNetAdapter.IpAddress;
                }

                if (IPAddress.TryParse(ip, out IPAddress saved))
                {
                    return;
                }
            }

            NetworkInterfaceInfo loopbackNetAdapter = null;
            // Cleared first so that the null check below can tell whether any non-loopback address
            // was found.
            SelectedNetAdapter = null;

            foreach (var netAdapter in NetAdapters)
            {
                if (IPAddress.TryParse(netAdapter.IpAddress, out IPAddress ipAddress))
                {
                    if (netAdapter.Name.Contains("127.0.0.1"))
                    {
                        loopbackNetAdapter = netAdapter;
                    }
                    else
                    {
                        // There is no break, so a later address overwrites an earlier one.
                        SelectedNetAdapter = netAdapter;
                    }
                }
            }

            if (SelectedNetAdapter == null)
            {
                NetworkInterfaceInfo localhost = loopbackNetAdapter ?? NetAdapters.FirstOrDefault();
                SelectedNetAdapter = localhost;
            }

            if (firstSwitchToHttpsProtocol)
            {
                firstSwitchToHttpsProtocol = false;
                defaultHttpsHost = SelectedNetAdapter;
            }
        }

        /// <summary>
        /// Shows the application's shared busy overlay. CloseBusyViewModel clears the message and
        /// hides the overlay but leaves this cancel command set.
        /// </summary>
        private void OpenBusyViewModel(string message, ICommand cancelCmd)
        {
            application.BusyViewModel.Message = message;
            application.BusyViewModel.CancelCmd = cancelCmd;
            application.BusyViewModel.IsBusy = true;
        }

        private void CloseBusyViewModel() 
        {
            application.BusyViewModel.Message = string.Empty;
            application.BusyViewModel.IsBusy = false;
        }

        /// <summary>
        /// Localized page texts, filled by Initialize from the language data under the key
        /// UrlViewModel.
        /// </summary>
        public class Resource
        {
            public string Title { get; set; }
            public string Subtitle { get; set; }
            public string ProtocolLabel { get; set; }
            public string HostnameLabel { get; set; }
            public string PortLabel { get; set; } 
            public string CertificateLabel { get; set; }

            public string FetchingCertificatesMessage { get; set; }
            public string FetchingCertificatesExceptionMessage { get; set; } 
            
            public string InvalidCertificateMessage { get; set; }

            public string Help { get; set; }
            public string BackLabel { get; set; }
            public string NextLabel { get; set; }
            public string CancelLabel { get; set; }
        }

        /// <summary>
        /// One host choice: Name is what the list shows, and IpAddress is the host text saved in
        /// the URL, either a name or an IPv4 address.
        /// </summary>
        public class NetworkInterfaceInfo
        {
            public string Name { get; set; }
            public string IpAddress { get; set; }
        }

        /// <summary>
        /// Thumbprint is the key for deduplication and is what UpdateMsiProperty saves; IsValid is
        /// the result of Verify.
        /// </summary>
        public class Certificate
        {
            public string Name { get; set; }
            public string Thumbprint { get; set; }

            public bool IsValid { get; set; }
        }
    }
}
