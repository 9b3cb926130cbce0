using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using RENLAREL.Exceptions;
using RENLAREL.Models;
using RENLAREL.Models.AppConfiguration;

namespace RENLAREL.Services;

/// <summary>
/// Reads module and connector lists and packages from the Content Server (<see cref="CoreSettings.ContentServerUrl"/>)
/// over the application's HTTP client (which goes through the configured proxy).
/// </summary>
public class ContentServerService : IContentServerService
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IAppInfoService _appInfoService;
    private readonly string _contentServerUrl;

    public ContentServerService(IHttpClientFactory httpClientFactory, IAppInfoService appInfoService, IOptionsSnapshot<CoreSettings> coreSettings)
    {
        _httpClientFactory = httpClientFactory;
        _appInfoService = appInfoService;
        _contentServerUrl = coreSettings.Value.ContentServerUrl?.TrimEnd('/');
    }

    public async Task<T?> FetchFromContentServer<T>(string fetchApiRoute, string lang, string renlarelVersion)
    {
        return await GetFromContentServer<T>(fetchApiRoute, lang, renlarelVersion);
    }

    /// <summary>
    /// Downloads the package of every item (by its key) and hands each one to the import callback, in order.
    /// </summary>
    public async Task ImportFromContentServer<T, U>(
        ConnectionCredentials connectionCredentials,
        string downloadApiRoute,
        string lang,
        IEnumerable<T> items,
        Func<T, long> keySelector,
        Func<ConnectionCredentials, U, Task> importCallback)
    {
        var renlarelVersion = _appInfoService.GetAppVersion();

        foreach (var item in items ?? Enumerable.Empty<T>())
        {
            var package = await GetFromContentServer<U>($"{downloadApiRoute}/{keySelector(item)}", lang, renlarelVersion);
            if (package == null)
            {
                throw new RenlarelException($"The Content Server sent no package for {downloadApiRoute}/{keySelector(item)}.");
            }

            await importCallback(connectionCredentials, package);
        }
    }

    private async Task<T?> GetFromContentServer<T>(string apiRoute, string lang, string renlarelVersion)
    {
        var url = $"{_contentServerUrl}/{apiRoute.TrimStart('/')}?lang={Uri.EscapeDataString(lang ?? string.Empty)}&version={Uri.EscapeDataString(renlarelVersion ?? string.Empty)}";

        try
        {
            using var httpClient = _httpClientFactory.CreateClient("HttpClient");
            httpClient.Timeout = Timeout;

            using var response = await httpClient.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new RenlarelException($"The Content Server answered {(int)response.StatusCode}: {body}");
            }

            return JsonConvert.DeserializeObject<T>(body);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            throw new RenlarelException(
                $"Could not access {_contentServerUrl}. Please check your internet connection and your firewall settings.", exception);
        }
    }
}
