using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.ValraRio.Services
{
    /// <summary>
    /// Hands the source rows on as the result type without building new objects (each row already is one).
    /// </summary>
    public class DirectConversionDataSelector<TSource, TResult> : IQueryableDataSelector<TSource, TResult>
    {
        public IEnumerable<TResult> Select(IEnumerable<TSource> source, int startIndex)
        {
            return source.Cast<object>().Cast<TResult>();
        }
    }
}
