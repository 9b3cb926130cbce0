namespace RENLAREL.Helpers;

/// <summary>
/// Classifies the status codes that the stored procedures return (they follow the HTTP status codes).
/// </summary>
public static class HttpStatusCodeHelper
{
    /// <summary>
    /// Whether the code lies in the HTTP range 100-599.
    /// </summary>
    public static bool isValidHttpStatusCode(int statusCode)
    {
        return statusCode >= 100 && statusCode <= 599;
    }

    /// <summary>
    /// Whether the code is a success code (2xx).
    /// </summary>
    public static bool IsSuccessStatusCode(int statusCode)
    {
        return statusCode >= 200 && statusCode <= 299;
    }

    /// <summary>
    /// Whether the code is a client or server error code (4xx, 5xx).
    /// </summary>
    public static bool IsErrorStatusCode(int statusCode)
    {
        return statusCode >= 400 && statusCode <= 599;
    }
}
