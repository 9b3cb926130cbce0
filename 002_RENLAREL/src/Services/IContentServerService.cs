/*
 * Declares fetching typed data from content server routes by language and version, and importing
 * items through a caller-supplied callback.
 */
using RENLAREL.Models;

namespace RENLAREL.Services;

public interface IContentServerService
{
    Task<T?> FetchFromContentServer<T>(string fetchApiRoute, string lang, string renlarelVersion);
    
    /// <summary>
    /// keySelector gives a long key per item; importCallback takes the credentials and a U.
    /// </summary>
    Task ImportFromContentServer<T, U>(
        ConnectionCredentials connectionCredentials,
        string downloadApiRoute,
        string lang,
        IEnumerable<T> items,
        Func<T, long> keySelector,
        Func<ConnectionCredentials, U, Task> importCallback);
}
