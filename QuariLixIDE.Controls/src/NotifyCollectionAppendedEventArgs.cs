/*
 * A Reset collection change with no item lists, recognizable by its own type.
 */
using System.Collections.Specialized;

namespace JaldeMex.ValraRio.Controls
{
    public class NotifyCollectionAppendedEventArgs : NotifyCollectionChangedEventArgs
    {
        public NotifyCollectionAppendedEventArgs() : base(NotifyCollectionChangedAction.Reset) { }
    }
}
