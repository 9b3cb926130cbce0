using RENLAREL.Core.Data;
using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RENLAREL.Core.Utils
{
    public static class NetshHelper
    {
        private const string HTTPSScheme = "https";

        public static System.Threading.Tasks.Task SetURLReservations(Uri renlarelUrl, string username, string sslCertificateThumbprint)
        {
            renlarelUrl = Utils.ParseRENLARELAppUrl(renlarelUrl);

            DeleteURLReservations(renlarelUrl);
            // A new application id is generated on every call and written inside braces in the
            // sslcert command.
            var appId = Guid.NewGuid();
            // Removes quotes, %, ^, &, |, <, > and line breaks, which cmd would otherwise
            // interpret, so a value like DOMAIN\svc passes through unchanged.
            var safeUsername = SanitizeQuotedArgument(username);
            // Keeps only hex digits, so "AB CD:12" becomes "ABCD12", and a null value becomes
            // empty.
            var safeThumbprint = SanitizeThumbprint(sslCertificateThumbprint);

            // Add SSL Certificate to the selected port
            // Add the URL reservation so that the app can run without having Administrator priviledge, and bind the selected windows username to it.
            // Note: The commands only workes in non PowerShell command prompt
            Utils.ExecuteCmdCommand($"call netsh http add urlacl url=\"{GetCompleteUrlString(renlarelUrl)}\" user=\"{safeUsername}\"");

            // An http URL gets only the reservation and no certificate binding.
            if (renlarelUrl.Scheme == HTTPSScheme)
            {
                if (Utils.IsIPAddress(renlarelUrl))
                    Utils.ExecuteCmdCommand($"call netsh http add sslcert ipport={renlarelUrl.Host}:{renlarelUrl.Port} certhash={safeThumbprint} appid={{{appId}}} certstore=my");
                else
                    Utils.ExecuteCmdCommand($"call netsh http add sslcert hostnameport={renlarelUrl.Host}:{renlarelUrl.Port} certhash={safeThumbprint} appid={{{appId}}} certstore=my");
            }
            // Every command runs synchronously before this point, so the returned task is already
            // complete.
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public static void DeleteURLReservations(Uri renlarelUrl)
        {
            renlarelUrl = Utils.ParseRENLARELAppUrl(renlarelUrl);
            // Delete SSL Certificate from the selected port
            Utils.ExecuteCmdCommand("call netsh http delete urlacl url=\"" + GetCompleteUrlString(renlarelUrl) + "\"");

            // The certificate binding is deleted whatever the scheme. Netsh failures are not
            // reported, because ExecuteCmdCommand only prints exceptions.
            if (Utils.IsIPAddress(renlarelUrl))
                Utils.ExecuteCmdCommand($"call netsh http delete sslcert ipport={renlarelUrl.Host}:{renlarelUrl.Port}");
            else
                Utils.ExecuteCmdCommand($"call netsh http delete sslcert hostnameport={renlarelUrl.Host}:{renlarelUrl.Port}");

        }

        public static string GetCompleteUrlString(Uri uri)
        {
            return $"{uri.Scheme}://{uri.Host}:{uri.Port}/";
        }

        private static string SanitizeQuotedArgument(string value)
        {
            return Regex.Replace(value ?? string.Empty, "[\"%^&|<>\\r\\n]", string.Empty);
        }

        private static string SanitizeThumbprint(string value)
        {
            return Regex.Replace(value ?? string.Empty, "[^0-9A-Fa-f]", string.Empty);
        }
    }
}
