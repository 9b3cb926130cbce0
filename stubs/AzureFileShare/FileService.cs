// Stand-in for the Azure Files service: the File REST operations the Azure SDK sends for the web app's calls, done on a folder
// (each first-level folder is a share): list a directory (restype=directory&comp=list, with prefix), get a file's properties (HEAD),
// download it whole or by range (GET), delete it (DELETE). Errors answer as Azure Storage does (status, x-ms-error-code, XML body).
using System.Globalization;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace AzureFileShareStandIn;

public sealed class FileService(string root, string account, byte[] key)
{
    public async Task Handle(HttpContext context)
    {
        var request = context.Request;
        var response = context.Response;
        response.Headers["x-ms-request-id"] = Guid.NewGuid().ToString();
        response.Headers["x-ms-version"] = request.Headers["x-ms-version"];
        response.Headers["x-ms-client-request-id"] = request.Headers["x-ms-client-request-id"];

        var rawPath = context.Features.Get<IHttpRequestFeature>()!.RawTarget.Split('?')[0];
        if (!SharedKey.IsSigned(request, rawPath, account, key))
        {
            await Error(response, 403, "AuthenticationFailed", "Server failed to authenticate the request. Make sure the value of the Authorization header is formed correctly including the signature.");
            return;
        }

        var segments = rawPath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (segments.Length < 2 || segments[0] != account)
        {
            await Error(response, 400, "InvalidUri", "The requested URI does not represent any resource on the server.");
            return;
        }

        var share = Path.Combine(root, segments[1]);
        var path = Path.GetFullPath(Path.Combine(new[] { share }.Concat(segments.Skip(2)).ToArray()));
        if (!Directory.Exists(share) || !path.StartsWith(share, StringComparison.Ordinal))
        {
            await Error(response, 404, "ShareNotFound", "The specified share does not exist.");
            return;
        }

        if (request.Query["restype"] == "directory" && request.Query["comp"] == "list" && request.Method == "GET")
        {
            await List(context, segments, path);
        }
        else if (!File.Exists(path))
        {
            await Error(response, 404, "ResourceNotFound", "The specified resource does not exist.");
        }
        else if (request.Method == "DELETE")
        {
            File.Delete(path);
            response.StatusCode = 202;
        }
        else if (request.Method == "HEAD" || request.Method == "GET")
        {
            await Read(context, path);
        }
        else
        {
            await Error(response, 400, "UnsupportedHttpVerb", "The resource doesn't support the specified HTTP verb.");
        }
    }

    private static async Task List(HttpContext context, string[] segments, string directory)
    {
        if (!Directory.Exists(directory))
        {
            await Error(context.Response, 404, "ResourceNotFound", "The specified resource does not exist.");
            return;
        }

        var prefix = context.Request.Query["prefix"].ToString();
        var entries = new DirectoryInfo(directory).EnumerateFileSystemInfos()
            .Where(entry => entry.Name.StartsWith(prefix, StringComparison.Ordinal))
            .OrderBy(entry => entry.Name, StringComparer.Ordinal)
            .Select(entry => entry is FileInfo file
                ? new XElement("File", new XElement("Name", file.Name), new XElement("Properties", new XElement("Content-Length", file.Length)))
                : new XElement("Directory", new XElement("Name", entry.Name), new XElement("Properties")));
        var request = context.Request;
        var result = new XElement("EnumerationResults",
            new XAttribute("ServiceEndpoint", $"{request.Scheme}://{request.Host}/{segments[0]}/"),
            new XAttribute("ShareName", segments[1]),
            new XAttribute("DirectoryPath", string.Join("/", segments.Skip(2))),
            new XElement("Prefix", prefix),
            new XElement("Entries", entries),
            new XElement("NextMarker"));
        context.Response.ContentType = "application/xml";
        await context.Response.WriteAsync(new XDeclaration("1.0", "utf-8", null) + result.ToString(SaveOptions.DisableFormatting));
    }

    private static async Task Read(HttpContext context, string path)
    {
        var file = new FileInfo(path);
        var response = context.Response;
        response.Headers["x-ms-type"] = "File";
        response.Headers.LastModified = file.LastWriteTimeUtc.ToString("R", CultureInfo.InvariantCulture);
        response.Headers.ETag = $"\"0x{file.LastWriteTimeUtc.Ticks:X}\"";
        response.ContentType = "application/octet-stream";

        long start = 0, end = file.Length - 1;
        var range = context.Request.Headers["x-ms-range"].FirstOrDefault() ?? context.Request.Headers.Range.FirstOrDefault();
        if (!string.IsNullOrEmpty(range))
        {
            var bounds = range["bytes=".Length..].Split('-');
            start = long.Parse(bounds[0], CultureInfo.InvariantCulture);
            end = bounds[1].Length == 0 ? end : Math.Min(end, long.Parse(bounds[1], CultureInfo.InvariantCulture));
            if (start >= file.Length)
            {
                await Error(response, 416, "InvalidRange", "The range specified is invalid for the current size of the resource.");
                return;
            }
            response.StatusCode = 206;
            response.Headers.ContentRange = $"bytes {start}-{end}/{file.Length}";
        }

        response.ContentLength = end - start + 1;
        if (context.Request.Method == "GET")
        {
            await response.SendFileAsync(path, start, end - start + 1);
        }
    }

    private static async Task Error(HttpResponse response, int status, string code, string message)
    {
        response.StatusCode = status;
        response.Headers["x-ms-error-code"] = code;
        response.ContentType = "application/xml";
        await response.WriteAsync(new XDeclaration("1.0", "utf-8", null) + new XElement("Error", new XElement("Code", code), new XElement("Message", message)).ToString());
    }
}
