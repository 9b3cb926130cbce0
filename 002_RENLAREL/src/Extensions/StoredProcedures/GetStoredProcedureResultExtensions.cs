/*
 * Provides LINQ-style operators over stored procedure results that hold a read-only collection, so
 * queries can be chained without losing the status code, operation and messages. Where, OrderBy,
 * OrderByDescending and ToList build a new list and write it back into the same result with
 * SetData, then return that same instance. Select builds a new result instead, because the element
 * type changes. Any only reads the data. Each operator throws ArgumentNullException for a null
 * source or delegate.
 */
using RENLAREL.Models;

namespace RENLAREL.Extensions.StoredProcedures;
public static class GetStoredProcedureResultExtensions
{
    public static GetStoredProcedureResult<IReadOnlyCollection<TSource>> Where<TSource>(this GetStoredProcedureResult<IReadOnlyCollection<TSource>> source, Func<TSource, bool> predicate)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        if (predicate == null)
            throw new ArgumentNullException(nameof(predicate));

        // Example: data [1,2,3,4] with x => x % 2 == 0 leaves [2,4] in the source object itself,
        // so every existing reference to it sees the filtered data.
        var filteredCollection = source.Data.Where(predicate).ToList();
        source.SetData(filteredCollection);
        return source;
    }

    public static bool Any<TSource>(this GetStoredProcedureResult<IReadOnlyCollection<TSource>> source, Func<TSource, bool> predicate)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        if (predicate == null)
            throw new ArgumentNullException(nameof(predicate));

        return source.Data.Any(predicate);
    }

    public static GetStoredProcedureResult<IReadOnlyCollection<TResult>> Select<TSource, TResult>(this GetStoredProcedureResult<IReadOnlyCollection<TSource>> source, Func<TSource, TResult> selector)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        if (selector == null)
            throw new ArgumentNullException(nameof(selector));

        // The status code, operation and messages are carried into the new result, and the source
        // keeps its own data.
        return new GetStoredProcedureResult<IReadOnlyCollection<TResult>>(source.StatusCode, source.Operation, source.Message, source.Data.Select(selector).ToList());
    }        

    public static GetStoredProcedureResult<IReadOnlyCollection<TSource>> OrderBy<TSource, TKey>(this GetStoredProcedureResult<IReadOnlyCollection<TSource>> source, Func<TSource, TKey> predicate)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        if (predicate == null)
            throw new ArgumentNullException(nameof(predicate));

        // Example: keys [3,1,2] become [1,2,3], and elements with equal keys keep their earlier
        // order because LINQ OrderBy is stable.
        var result = source.Data.OrderBy(predicate).ToList();

        source.SetData(result);

        return source;
    }

    public static GetStoredProcedureResult<IReadOnlyCollection<TSource>> OrderByDescending<TSource, TKey>(this GetStoredProcedureResult<IReadOnlyCollection<TSource>> source, Func<TSource, TKey> predicate)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        if (predicate == null)
            throw new ArgumentNullException(nameof(predicate));

        List<TSource> result = source.Data.OrderByDescending(predicate).ToList();

        source.SetData(result);

        return source;
    } 

    public static GetStoredProcedureResult<IReadOnlyCollection<TSource>> ToList<TSource>(this GetStoredProcedureResult<IReadOnlyCollection<TSource>> source)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        // Copies the data into a new list and stores that list back on the same result.
        var result = source.Data.ToList();
        source.SetData(result);

        return source;
    }           
}
