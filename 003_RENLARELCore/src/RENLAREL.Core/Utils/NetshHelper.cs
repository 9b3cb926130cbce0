using System;
using System.Text.RegularExpressions;
using RENLAREL.Core.Data;

namespace RENLAREL.Core.Utils
{
    public static class NetshHelper
    {
        private const string HTTPSScheme = "https";

        public static System.Threading.Tasks.Task SetURLReservations(Uri renlarelUrl, string username, string sslCertificateThumbprint)
        {
            renlarelUrl = Utils.ParseRENLARELAppUrl(renlarelUrl);

            //Delete First
            DeleteURLReservations(renlarelUrl);

            // A new GUID on each call serves as the appid of the certificate binding.
            Guid uid = Guid.NewGuid();
            // Quotes and percent signs are removed from the user name, because on the cmd line
            // they would end the quoted value or start variable expansion.
            Utils.ExecuteCmdCommand($"call netsh http add urlacl url=\"{GetCompleteUrlString(renlarelUrl)}\" user=\"{EscapeUserName(username)}\"");

            //See https://blogs.msdn.microsoft.com/helloworld/2010/12/06/couldnt-register-url-http-80-your-process-does-not-have-access-rights-to-this-namespace-how-to-fix/
            if (renlarelUrl.Scheme == HTTPSScheme)
            {
                // IP hosts are bound by ipport and named hosts by hostnameport, so a host named
                // srv on port 8443 gives hostnameport=srv:8443; only the hex digits of the
                // thumbprint are kept.
                if (Utils.IsIPAddress(renlarelUrl))
                    Utils.ExecuteCmdCommand($"call netsh http add sslcert ipport={renlarelUrl.Host}:{renlarelUrl.Port} certhash={EscapeThumbprint(sslCertificateThumbprint)} appid={{{uid}}} certstore=my");
                else
                    Utils.ExecuteCmdCommand($"call netsh http add sslcert hostnameport={renlarelUrl.Host}:{renlarelUrl.Port} certhash={EscapeThumbprint(sslCertificateThumbprint)} appid={{{uid}}} certstore=my");
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Removes the sslcert binding whatever the scheme; ExecuteCmdCommand returns no result, so
        /// a missing reservation or binding does not stop the call.
        /// </summary>
        public static void DeleteURLReservations(Uri renlarelUrl)
        {
            renlarelUrl = Utils.ParseRENLARELAppUrl(renlarelUrl);

            //Delete First
            Utils.ExecuteCmdCommand("call netsh http delete urlacl url=\"" + GetCompleteUrlString(renlarelUrl) + "\"");

            //See https://blogs.msdn.microsoft.com/helloworld/2010/12/06/couldnt-register-url-http-80-your-process-does-not-have-access-rights-to-this-namespace-how-to-fix/
            if (Utils.IsIPAddress(renlarelUrl))
                Utils.ExecuteCmdCommand($"call netsh http delete sslcert ipport={renlarelUrl.Host}:{renlarelUrl.Port}");
            else
                Utils.ExecuteCmdCommand($"call netsh http delete sslcert hostnameport={renlarelUrl.Host}:{renlarelUrl.Port}");
        }

        /// <summary>
        /// Returns complete url string with trailing slash
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static string GetCompleteUrlString(Uri uri)
        {
            // Path and query are dropped, and the port is always written, so a default port such
            // as 443 still appears explicitly.
            return $"{uri.Scheme}://{uri.Host}:{uri.Port}/";
        }

        private static string EscapeUserName(string username)
        {
            return (username ?? string.Empty).Replace("\"", string.Empty).Replace("%", string.Empty);
        }

        private static string EscapeThumbprint(string thumbprint)
        {
            return Regex.Replace(thumbprint ?? string.Empty, "[^0-9A-Fa-f]", string.Empty);
        }
    }
}
