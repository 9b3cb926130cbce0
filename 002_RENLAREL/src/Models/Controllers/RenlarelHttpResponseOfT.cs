namespace RENLAREL.Models.Controllers;

/// <summary>
/// <see cref="RenlarelHttpResponse"/> that carries data.
/// </summary>
/// <typeparam name="T">Type of the data.</typeparam>
public class RenlarelHttpResponse<T> : RenlarelHttpResponse
{
    /// <summary>
    /// The data returned by the call.
    /// </summary>
    public T Data { get; init; }
}
