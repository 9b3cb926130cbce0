// Stand-in for the Azure Files service: checks a request's SharedKey signature (Authorization: SharedKey account:signature)
// against the account key, as Azure Storage does (string to sign: verb, standard headers, x-ms-* headers, resource and query).
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace AzureFileShareStandIn;

public static class SharedKey
{
    public static bool IsSigned(HttpRequest request, string rawPath, string account, byte[] key)
    {
        var authorization = request.Headers.Authorization.ToString();
        var prefix = $"SharedKey {account}:";
        if (!authorization.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        string Header(string name) => request.Headers[name].ToString();
        var contentLength = Header("Content-Length") == "0" ? "" : Header("Content-Length");
        var headers = request.Headers
            .Where(header => header.Key.StartsWith("x-ms-", StringComparison.OrdinalIgnoreCase))
            .OrderBy(header => header.Key.ToLowerInvariant(), StringComparer.Ordinal)
            .Select(header => $"{header.Key.ToLowerInvariant()}:{header.Value}\n");
        var query = request.Query
            .OrderBy(parameter => parameter.Key.ToLowerInvariant(), StringComparer.Ordinal)
            .Select(parameter => $"\n{parameter.Key.ToLowerInvariant()}:{string.Join(",", parameter.Value.Order(StringComparer.Ordinal))}");
        var stringToSign = string.Join("\n", request.Method, Header("Content-Encoding"), Header("Content-Language"), contentLength, Header("Content-MD5"),
            Header("Content-Type"), Header("Date"), Header("If-Modified-Since"), Header("If-Match"), Header("If-None-Match"), Header("If-Unmodified-Since"),
            Header("Range")) + "\n" + string.Concat(headers) + $"/{account}{rawPath}" + string.Concat(query);

        var signature = Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(stringToSign)));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(authorization[prefix.Length..]), Encoding.ASCII.GetBytes(signature));
    }
}
