using System;
using System.Linq;
using System.Threading.Tasks;

namespace RENLAREL.Core.Utils
{
    public static class NetshHelper
    {
        const string HTTPSScheme = "https";

        /// <summary>
        /// Runs synchronously and returns a completed Task. Command failures are not reported to
        /// the caller, because ExecuteCmdCommand returns nothing.
        /// </summary>
        public static Task SetURLReservations(Uri renlarelUrl, string username, string sslCertificateThumbprint)
        {
            //ensure url is in correct form
            renlarelUrl = Utils.ParseRENLARELAppUrl(renlarelUrl);

            //try to delete possibly existing url reservations
            DeleteURLReservations(renlarelUrl);

            //create new GUID for each renlarel application
            var appGuid = Guid.NewGuid();

            // Strips double quote, &, |, <, >, ^ and % before these values are pasted into the
            // cmd.exe line.
            username = RemoveShellMetaCharacters(username);
            sslCertificateThumbprint = RemoveShellMetaCharacters(sslCertificateThumbprint);

            Utils.ExecuteCmdCommand($@"call netsh http add urlacl url=""{GetCompleteUrlString(renlarelUrl)}"" user=""{username}""");
            if (renlarelUrl.Scheme == HTTPSScheme)
            {
                if (Utils.IsIPAddress(renlarelUrl))
                    Utils.ExecuteCmdCommand($"call netsh http add sslcert ipport={renlarelUrl.Host}:{renlarelUrl.Port} certhash={sslCertificateThumbprint} appid={{{appGuid}}} certstore=my");
                else
                    Utils.ExecuteCmdCommand($"call netsh http add sslcert hostnameport={renlarelUrl.Host}:{renlarelUrl.Port} certhash={sslCertificateThumbprint} appid={{{appGuid}}} certstore=my");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes the urlacl and tries both sslcert forms by host type, whatever the scheme; a
        /// delete of a binding that does not exist only fails inside netsh.
        /// </summary>
        public static void DeleteURLReservations(Uri renlarelUrl)
        {
            //ensure url is in correct form
            renlarelUrl = Utils.ParseRENLARELAppUrl(renlarelUrl);

            // remove host reservation
            Utils.ExecuteCmdCommand($@"call netsh http delete urlacl url=""{GetCompleteUrlString(renlarelUrl)}""");

            // remove ssl certificate binding
            if (Utils.IsIPAddress(renlarelUrl))
                Utils.ExecuteCmdCommand($"call netsh http delete sslcert ipport={renlarelUrl.Host}:{renlarelUrl.Port}");
            else
                Utils.ExecuteCmdCommand($"call netsh http delete sslcert hostnameport={renlarelUrl.Host}:{renlarelUrl.Port}");
        }

        public static string GetCompleteUrlString(Uri uri)
        {
            return $"{uri.Scheme}://{uri.Host}:{uri.Port}/";
        }

        private static string RemoveShellMetaCharacters(string value)
        {
            if (value == null)
                return value;
            return new string(value.Where(c => "\"&|<>^%".IndexOf(c) < 0).ToArray());
        }
    }
}
