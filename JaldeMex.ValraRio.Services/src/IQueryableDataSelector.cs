/*
 * Projects TSource items to TResult, starting from a given index into the source.
 */
using System.Collections.Generic;

namespace JaldeMex.ValraRio.Services
{
    public interface IQueryableDataSelector<TSource, TResult>
    {
        IEnumerable<TResult> Select(IEnumerable<TSource> source, int startIndex);
    }
}
