/*
 * Reads, uploads and deletes icons through stored procedures on a cluster connection, and builds
 * API URLs that point at each icon. GetIcons maps raw rows to DTOs whose IconPath comes from
 * GetIconPath. ConvertIconToFile turns a raw row's bytes into a file response whose MIME type
 * follows its extension. HostName is set once in the constructor and prefixes every path built.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using RENLAREL.Extensions;
using RENLAREL.Models;
using System.Drawing;
using System.Web;

namespace RENLAREL.Services
{
    public class IconService : IIconService
    {
        private const string IconControllerApiRoutePrefix = "/api/Icon";
        private const string CacheParamName = "cache";
        private readonly IAppInfoService _appInfoService;
        private readonly IClusterConnector _clusterConnector;
        /// <summary>
        /// Stays empty outside development, so built paths are relative, such as
        /// "/api/Icon/srv/main/home".
        /// </summary>
        private readonly string HostName = string.Empty;

        public IconService(IWebHostEnvironment hostingEnvm, IAppInfoService appInfoService, IClusterConnector clusterConnector)
        {
            _appInfoService = appInfoService;
            _clusterConnector = clusterConnector;

            // Only in development is the app's host name prepended to icon URLs; a null host name
            // falls back to empty.
            if (hostingEnvm.IsDevelopment())
            {
                HostName = _appInfoService.GetAppHostName() ?? string.Empty;
            }
        }

        public async Task<List<DTOs.Icon>> GetIcons(ConnectionCredentials connectionCredentials)
        {
            // Passing an empty parameter object asks the same procedure that GetIcon calls for
            // every icon, not one filtered by name.
            var collection = await _clusterConnector.GetCollection<DTOs.IconRaw>(connectionCredentials, "system.spGET_Icons", new { }).ToData();

            // Each row's path uses the default cache setting, so no cache query parameter is
            // added.
            var icons = collection.Select((ird) =>
            {
                return new DTOs.Icon()
                {
                    IconName = ird.IconName,
                    IconNameWithExtension = ird.IconNameWithExtension,
                    FileExtension = ird.FileExtension,
                    IconPath = GetIconPath(connectionCredentials, ird.IconName)
                };
            }).ToList();

            return icons;
        }

        public async Task<DTOs.IconRaw?> GetIcon(ConnectionCredentials connectionCredentials, string iconName)
        {
            var icon = await _clusterConnector.Get<DTOs.IconRaw>(connectionCredentials, "system.spGET_Icons", new { IconName = iconName }).ToData();

            return icon;
        }

        public async Task<FileContentResult?> ConvertIconToFile(DTOs.IconRaw icon)
        {
            var arr = icon.FileBody;

            // The MIME type depends only on the stored extension, not on the bytes themselves.
            var contentType = GetIconType(icon.FileExtension);

            // The stream wraps the same array, so the write only overwrites identical bytes, and
            // ToArray returns a copy of them.
            using (var ms = new MemoryStream(arr))
            {
                await ms.WriteAsync(arr, 0, arr.Length);
                ms.Position = 0;

                return new FileContentResult(ms.ToArray(), contentType);
            }
        }

        public async Task<ExecuteSqlCommandResult> UploadIcon(ConnectionCredentials connectionCredentials, UploadIconModel model)
        {
            using (var stream = new MemoryStream())
            {
                await model.IconFile.CopyToAsync(stream);
                var arr = stream.ToArray();
                // Only the text after the last dot is kept, so "logo.min.svg" gives "svg" and a
                // name with no dot gives an empty string.
                var modelsSplit = model.IconFile.FileName.Split('.');
                var iconName = model.IconName;
                var iconNameWithExtension = modelsSplit.Length > 1 ? modelsSplit[modelsSplit.Length - 1] : "";

                // IconName comes from the model, not from the uploaded file name.
                ExecuteSqlCommandResult result = await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spPOST_Icon", new
                {
                    IconName = iconName,
                    IconNameWithExtension = iconNameWithExtension,
                    FileBody = arr
                });

                return result;
            }
        }

        public async Task<ExecuteSqlCommandResult> DeleteIcon(ConnectionCredentials connectionCredentials, string iconName)
        {
            ExecuteSqlCommandResult result = await _clusterConnector.ExecuteAsync(connectionCredentials, "system.spDELETE_Icon", new { IconName = iconName });

            return result;
        }

        public string GetIconPath(ConnectionCredentials connectionCredentials, string iconName, bool cache = true)
        {
            var serverName = connectionCredentials.ServerName;
            var clusterName = connectionCredentials.ClusterName;
            // With HostName empty, server "srv", cluster "main" and icon "home", this yields
            // "/api/Icon/srv/main/home".
            var urlBase = $"{HostName}{IconControllerApiRoutePrefix}/{serverName}/{clusterName}/{iconName}";

            // AddQueryString appends "?cache=false", or "&cache=false" if the URL already has a
            // query.
            if (cache == false)
                urlBase = QueryHelpers.AddQueryString(urlBase, CacheParamName, "false");

            return urlBase;
        }

        private string GetIconType(string iconExtension = "svg")
        {
            // Matching is case-sensitive, so "PNG", null or any unlisted extension falls to the
            // SVG default.
            var extension = iconExtension switch
            {
                "svg" => "image/svg+xml",
                "png" => "image/png",
                "jpg" => "image/jpeg",
                "jpeg" => "image/jpeg",
                _ => "image/svg+xml",
            };
            return extension;
        }
    }
}
