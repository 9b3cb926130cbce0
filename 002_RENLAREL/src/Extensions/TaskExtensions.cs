using RENLAREL.Models;

namespace RENLAREL.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// Extension-Method wird für die Ausführung von parallele Methoden eingesetzt
    /// </summary>
    public static async Task<TSource> ToData<TSource>(this Task<GetStoredProcedureResult<TSource>> task)
    {
        // Because the method is async, these argument exceptions surface when the returned task is
        // awaited, not at the call.
        if (task == null)
        {
            throw new ArgumentNullException(nameof(task));
        }

        var result = await task.ConfigureAwait(false);

        // Unwraps Data only; the status code and message of the result are discarded.
        return result.Data;
    }

    /// <summary>
    /// Gibt das erste Element einer generischen Aufgabe zurück, was an sich von der Task selbst kommt.
    /// </summary>
    /// <typeparam name="TSource">IReadOnlyCollection</typeparam>
    /// <param name="task"></param>
    public static async Task<TSource> FirstOrDefault<TSource>(this Task<GetStoredProcedureResult<IReadOnlyCollection<TSource>>> task)
    {
        if (task == null)
        {
            throw new ArgumentNullException(nameof(task));
        }

        var result = await task.ConfigureAwait(false);

        // An empty Data collection yields default(TSource).
        return result.Data.FirstOrDefault();
    }

    /// <summary>
    /// Gibt das erste Element einer generischen Aufgabe zurück, die auf einem Prädikatausdruck basiert.
    /// </summary>
    public static async Task<TSource> FirstOrDefault<TSource>(this Task<GetStoredProcedureResult<IReadOnlyCollection<TSource>>> task, Func<TSource, bool> predicate)
    {
        if (task == null)
        {
            throw new ArgumentNullException(nameof(task));
        }

        if (predicate == null)
        {
            throw new ArgumentNullException(nameof(predicate));
        }

        var result = await task.ConfigureAwait(false);

        return result.Data.FirstOrDefault(predicate);
    }

    /// <summary>
    /// Filtert ein Systemobjekt basierend auf der angegebenen Prädikatbedingung.
    /// </summary>
    public static async Task<GetStoredProcedureResult<IReadOnlyCollection<TSource>>> Where<TSource>(this Task<GetStoredProcedureResult<IReadOnlyCollection<TSource>>> task, Func<TSource, bool> predicate)
    {
        if (task == null)
        {
            throw new ArgumentNullException(nameof(task));
        }

        if (predicate == null)
        {
            throw new ArgumentNullException(nameof(predicate));
        }

        var result = await task.ConfigureAwait(false);
        // Where and OrderBy replace Data on the same result object through SetData and return it,
        // so the status code, operation and message are kept.
        result.SetData(result.Data.Where(predicate).ToList());

        return result;
    }

    /// <summary>
    /// Order By support
    /// </summary>
    /// <typeparam name="TSource">Object to sort</typeparam>
    /// <typeparam name="TKey">Return type of predicate</typeparam>
    /// <param name="task">Task wait to execute</param>
    /// <param name="predicate">Selector function for Order By case property</param>
    public static async Task<GetStoredProcedureResult<IReadOnlyCollection<TSource>>> OrderBy<TSource, TKey>(this Task<GetStoredProcedureResult<IReadOnlyCollection<TSource>>> task, Func<TSource, TKey> predicate)
    {
        if (task == null)
        {
            throw new ArgumentNullException(nameof(task));
        }

        if (predicate == null)
        {
            throw new ArgumentNullException(nameof(predicate));
        }

        var result = await task.ConfigureAwait(false);
        // OrderBy is stable: items with equal keys keep their stored-procedure order.
        result.SetData(result.Data.OrderBy(predicate).ToList());

        return result;
    }

    public static async Task<GetStoredProcedureResult<IReadOnlyCollection<TResult>>> SelectAwait<TSource, TResult>(this Task<GetStoredProcedureResult<IReadOnlyCollection<TSource>>> task, Func<TSource, Task<TResult>> selector)
    {
        if (task == null)
        {
            throw new ArgumentNullException(nameof(task));
        }

        if (selector == null)
        {
            throw new ArgumentNullException(nameof(selector));
        }

        // originalData: sind die DTO-Daten aus der Stored-Procedure
        var result = await task.ConfigureAwait(false);

        // newData: Diese Daaten sind die normalisierten Daten
        // Hier passiert der eigentliche Mapping von SQL-Data zu normalisierten Daten
        var newData = await Task.WhenAll(result.Data.Select(async s => await selector(s)));

        // The selector runs for all items at once through Task.WhenAll. Results keep the source
        // order, and any failing selector faults the whole call. The status code, operation and
        // message are copied into the new result.
        return new GetStoredProcedureResult<IReadOnlyCollection<TResult>>(result.StatusCode, result.Operation, result.Message, newData);
    }
}
