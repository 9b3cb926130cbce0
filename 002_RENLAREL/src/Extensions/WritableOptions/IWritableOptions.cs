using Microsoft.Extensions.Options;

namespace RENLAREL.Extensions.WritableOptions;

/// <summary>
/// Options of type <typeparamref name="T"/> that can also be written back to their settings file.
/// </summary>
public interface IWritableOptions<T> : IOptionsSnapshot<T>
    where T : class, new()
{
    /// <summary>
    /// Applies <paramref name="applyChanges"/> to the section and saves it to the settings file.
    /// </summary>
    void Update(Action<T> applyChanges);
}
